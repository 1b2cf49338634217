/*
 * Maps the JSON answer about a Z report. Counts and sale and refund totals arrive as longs, the
 * first and last receipt sequence values as strings, and the open and close times under OpenTime
 * and CloseTime. The times pass through private string properties that the serializer fills. Those
 * properties parse the text with the invariant culture into the public nullable DateTime fields.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Brarovo.Front.Api.UzFiscalModuleSicNt.FrameworkHelpers;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class GetZReportInfoResponseData
    {
        [DataMember(Name = "AppletVersion")]
        public string AppletVersion;

        [DataMember(Name = "TerminalID")]
        public string TerminalId;

        [DataMember(Name = "Number")]
        public long Number;

        [DataMember(Name = "Count")]
        public long Count;

        [DataMember(Name = "TotalSaleCount")]
        public long TotalSaleCount;

        [DataMember(Name = "TotalRefundCount")]
        public long TotalRefundCount;

        [DataMember(Name = "TotalSaleCash")]
        public long TotalSaleCash;

        [DataMember(Name = "TotalSaleCard")]
        public long TotalSaleCard;

        [DataMember(Name = "TotalRefundCash")]
        public long TotalRefundCash;

        [DataMember(Name = "TotalRefundCard")]
        public long TotalRefundCard;

        [DataMember(Name = "TotalSaleVAT")]
        public long TotalSaleVAT;

        [DataMember(Name = "TotalRefundVAT")]
        public long TotalRefundVAT;

        [DataMember(Name = "FirstReceiptSeq")]
        public string FirstReceiptSeq;

        [DataMember(Name = "LastReceiptSeq")]
        public string LastReceiptSeq;

        private string openDateTimeAsString;

        /// <summary>
        /// The serializer passes the OpenTime value here. Null or empty text leaves OpenDateTime
        /// null, and other text must parse or a FormatException ends deserialization.
        /// </summary>
        [DataMember(Name = "OpenTime")]
        private string OpenDateTimeAsString
        {
            get => openDateTimeAsString;
            set
            {
                openDateTimeAsString = value;
                OpenDateTime = openDateTimeAsString.IsNullOrEmpty()
                                   ? (DateTime?)null
                                   : DateTime.Parse(openDateTimeAsString, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// This field is filled only from OpenTime. Assigning it does not update the string, so a
        /// new value is not written on serialization.
        /// </summary>
        public DateTime? OpenDateTime;

        private string closeDateTimeAsString;

        /// <summary>
        /// Handles CloseTime in the same way as OpenTime and feeds CloseDateTime.
        /// </summary>
        [DataMember(Name = "CloseTime")]
        private string CloseDateTimeAsString
        {
            get => closeDateTimeAsString;
            set
            {
                closeDateTimeAsString = value;
                CloseDateTime = closeDateTimeAsString.IsNullOrEmpty()
                                    ? (DateTime?)null
                                    : DateTime.Parse(closeDateTimeAsString, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Null when CloseTime was missing or empty.
        /// </summary>
        public DateTime? CloseDateTime;
    }
}
