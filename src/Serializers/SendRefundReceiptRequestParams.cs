/*
 * Sends the same Receipt payload as a sale request, tagged for the Api.SendRefundReceipt command
 * instead.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    [JsonToRpcCommand("Api.SendRefundReceipt")]
    public sealed class SendRefundReceiptRequestParams : SendSaleReceiptRequestParams
    {
    }
}
