/*
 * Request parameters for the Api.SendZReport command, which name the Z report by its Number.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    [JsonToRpcCommand("Api.SendZReport")]
    public sealed class SendZReportRequestParams
    {
        [DataMember(Name = "Number")]
        public long Number;
    }
}
