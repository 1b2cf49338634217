/*
 * Request parameters for the Api.GetZReportInfo command, which name the Z report by its Number.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    [JsonToRpcCommand("Api.GetZReportInfo")]
    public sealed class GetZReportInfoRequestParams
    {
        [DataMember(Name = "Number")]
        public long Number;
    }
}
