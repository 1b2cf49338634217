/*
 * Result of the Api.GetInfo command. Each field reads the JSON member of the same name from the
 * reply's result object. The fields hold counts of receipts and Z-reports with their maxima,
 * memory figures, and the applet version string.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class GetInfoResponseData
    {
        [DataMember(Name = "ZReportMaxCount")]
        public long ZReportMaxCount;

        [DataMember(Name = "AppletVersion")]
        public string AppletVersion;

        [DataMember(Name = "ReceiptCount")]
        public long ReceiptCount;

        [DataMember(Name = "AvailablePersistentMemory")]
        public long AvailablePersistentMemory;

        [DataMember(Name = "AvailableResetMemory")]
        public long AvailableResetMemory;

        [DataMember(Name = "ReceiptMaxCount")]
        public long ReceiptMaxCount;

        [DataMember(Name = "ZReportCount")]
        public long ZReportCount;

        [DataMember(Name = "AvailableDeselectMemory")]
        public long AvailableDeselectMemory;

    }
}
