/*
 * Maps the receipt payload, which holds the terminal, cash and card amounts, and the line items.
 * Its time reaches JSON only as a formatted string.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class SaleReceipt
    {
        [DataMember(Name = "TerminalId")]
        public string TerminalId;

        [DataMember(Name = "ReceivedCash")]
        public long ReceivedCash;

        [DataMember(Name = "ReceivedCard")]
        public long ReceivedCard;

        /// <summary>
        /// The data member is this string field itself, and only the ReceiptDateTime setter writes
        /// it. If that setter is never called, the string stays null.
        /// </summary>
        [DataMember(Name = "Time")]
        private string receiptDateTimeAsString;

        private DateTime? receiptDateTime;

        [DataMember(Name = "Items")]
        public SaleItem[] Item;

        public DateTime? ReceiptDateTime
        {
            get => receiptDateTime;
            set
            {
                receiptDateTime = value;
                // Formats with the invariant culture, and a null time is stored as an empty
                // string.
                receiptDateTimeAsString = receiptDateTime?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
    }
}
