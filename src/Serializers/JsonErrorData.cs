/*
 * Error object of a JSON-RPC reply; FmDriver.Check copies its code and message into a
 * DeviceException.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    public sealed class JsonErrorData
    {
        [DataMember(Name = "code")]
        public long Code;

        [DataMember(Name = "message")]
        public string Message;
    }
}
