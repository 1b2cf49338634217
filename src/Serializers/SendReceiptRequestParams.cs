/*
 * A parameter object with no fields, mapped to the Api.SendReceipt command.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    [JsonToRpcCommand("Api.SendReceipt")]
    public sealed class SendReceiptRequestParams
    {
    }
}
