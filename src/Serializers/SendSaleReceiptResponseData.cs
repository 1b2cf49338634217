/*
 * Maps the answer to a sent receipt, which holds the applet version, terminal ID, receipt sequence
 * and fiscal sign, all as strings.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class SendSaleReceiptResponseData
    {
        [DataMember(Name = "AppletVersion")]
        public string AppletVersion;

        [DataMember(Name = "TerminalID")]
        public string TerminalId;

        [DataMember(Name = "ReceiptSeq")]
        public string ReceiptSeq;

        [DataMember(Name = "FiscalSign")]
        public string FiscalSign;
    }
}
