/*
 * Maps one receipt line sent to the device, with amounts as longs and the price and VAT fields
 * named differently from their JSON keys.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class SaleItem
    {
        /// <summary>
        /// The JSON key Price maps to this field.
        /// </summary>
        [DataMember(Name = "Price")]
        public long SumWithoutDiscount;

        [DataMember(Name = "Barcode")]
        public string Barcode;

        [DataMember(Name = "Amount")]
        public long Amount;

        /// <summary>
        /// The JSON key VAT maps to this field.
        /// </summary>
        [DataMember(Name = "VAT")]
        public long VatSum;

        [DataMember(Name = "Name")]
        public string Name;

        [DataMember(Name = "Discount")]
        public long Discount;

        [DataMember(Name = "Other")]
        public long Other;
    }
}
