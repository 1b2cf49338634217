/*
 * Maps the JSON body that describes one receipt. It holds a sale flag, amounts and counts as
 * 64-bit integers, and terminal, sequence and time as strings.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.UzFiscalModuleSicNt.FrameworkHelpers;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class GetReceiptInfoResponseData
    {
        [DataMember(Name = "Sale")]
        public bool Sale;

        /// <summary>
        /// The transaction time stays as the raw string received, and no date parsing is done for
        /// it.
        /// </summary>
        [DataMember(Name = "TransactionTime")]
        public string TransactionTime;

        [DataMember(Name = "AppletVersion")]
        public string AppletVersion;

        [DataMember(Name = "Number")]
        public long Number;

        [DataMember(Name = "TotalVAT")]
        public long TotalVAT;

        [DataMember(Name = "ReceivedCard")]
        public long ReceivedCard;

        [DataMember(Name = "ReceivedCash")]
        public long ReceivedCash;

        /// <summary>
        /// The JSON key is TerminalID and differs in case from the field name, so the attribute,
        /// not the field, sets the wire name.
        /// </summary>
        [DataMember(Name = "TerminalID")]
        public string TerminalId;

        [DataMember(Name = "Count")]
        public long Count;

        [DataMember(Name = "ReceiptSeq")]
        public string ReceiptSeq;
    }
}
