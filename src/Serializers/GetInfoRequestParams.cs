/*
 * Parameter object for the Api.GetInfo command, which takes no parameters.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [JsonToRpcCommand("Api.GetInfo")]
    [DataContract]
    public sealed class GetInfoRequestParams
    {
    }
}
