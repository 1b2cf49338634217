/*
 * A LINQ to SQL row for the FiscalizedOrders table. Its key is the combination of order ID, refund
 * flag and sum, and it carries optional applet version, terminal ID and receipt sequence strings.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Storage
{
    [Table(Name = "FiscalizedOrders")]
    public sealed class FiscalizedOrder
    {
        [Column(IsPrimaryKey = true)]
        public Guid OrderId { get; set; }

        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public bool IsRefund { get; set; }

        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public decimal Sum { get; set; }

        /// <summary>
        /// These three text columns are mapped on public fields, not properties, and each allows
        /// null and up to 255 characters.
        /// </summary>
        [Column(DbType = "nvarchar(255)", CanBeNull = true)]
        public string? AppletVersion;

        [Column(DbType = "nvarchar(255)", CanBeNull = true)]
        public string? TerminalId;

        [Column(DbType = "nvarchar(255)", CanBeNull = true)]
        public string? ReceiptSeq;
    }
}
