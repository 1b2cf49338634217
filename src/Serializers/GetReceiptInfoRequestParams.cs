/*
 * Parameters for the Api.GetReceiptInfo command, selecting a receipt by its Number.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [JsonToRpcCommand("Api.GetReceiptInfo")]
    [DataContract]
    public sealed class GetReceiptInfoRequestParams
    {
        [DataMember(Name = "Number")]
        public long Number;
    }
}
