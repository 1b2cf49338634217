/*
 * Wraps one SaleReceipt under the Receipt key for Api.SendSaleReceipt. It is not sealed, and the
 * refund request derives from it.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    [JsonToRpcCommand("Api.SendSaleReceipt")]
    public class SendSaleReceiptRequestParams
    {
        [DataMember(Name = "Receipt")]
        public SaleReceipt Receipt;
    }
}
