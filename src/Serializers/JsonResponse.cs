/*
 * Generic JSON-RPC reply envelope. A non-null ErrorData makes FmDriver.Check throw; otherwise Data
 * is returned to the caller.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public class JsonResponse<TResponseData> where TResponseData : class
    {
        [DataMember(Name = "id")]
        public long Id;

        [DataMember(Name = "jsonrpc")]
        public string JsonRpc;

        [DataMember(Name = "result")]
        public TResponseData Data;

        [DataMember(Name = "error")]
        public JsonErrorData ErrorData;
    }
}
