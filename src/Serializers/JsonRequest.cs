/*
 * Generic JSON-RPC request envelope. The constructor takes the method name from the
 * JsonToRpcCommand attribute on the parameter type, so GetInfoRequestParams yields "Api.GetInfo".
 * Any parameter class without that attribute makes construction throw an ArgumentException.
 */
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public class JsonRequest<TRequestParams> where TRequestParams : class
    {
        [DataMember(Name = "method")]
        internal readonly string ApiMethodName;

        [DataMember(Name = "id")]
        public long RequestId;

        [DataMember(Name = "params")]
        public TRequestParams RequestParams;

        /// <summary>
        /// FmDriver sets this to "2.0" for every request.
        /// </summary>
        [DataMember(Name = "jsonrpc")]
        public string JsonRpc;

        public JsonRequest()
        {
            var jsonToRpcCommandAttribute =
                (JsonToRpcCommandAttribute)
                Attribute.GetCustomAttribute(typeof(TRequestParams), typeof(JsonToRpcCommandAttribute));

            if (jsonToRpcCommandAttribute == null)
            {
                throw new ArgumentException("TRequestParams");
            }

            ApiMethodName = jsonToRpcCommandAttribute.CommandName;
        }
    }
}
