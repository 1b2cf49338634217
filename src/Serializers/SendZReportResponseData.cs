/*
 * Maps a JSON response object holding one AppletVersion string.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class SendZReportResponseData
    {
        [DataMember(Name = "AppletVersion")]
        public string AppletVersion;
    }
}
