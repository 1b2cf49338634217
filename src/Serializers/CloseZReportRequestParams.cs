/*
 * Request parameters for the Api.CloseZReport command, keeping a nullable close time and the
 * "Time" JSON string it is sent as in step, whichever side is set.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Brarovo.Front.Api.UzFiscalModuleSicNt.FrameworkHelpers;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    [JsonToRpcCommand("Api.CloseZReport")]
    public sealed class CloseZReportRequestParams
    {
        private string closeDateTimeAsString;

        private DateTime? closeDateTime;

        [DataMember(Name = "Time")]
        private string CloseDateTimeAsString
        {
            get => closeDateTimeAsString;
            set
            {
                closeDateTimeAsString = value;
                // The serializer calls this on deserialization. A null or empty string clears the
                // date, and any other text is parsed with the invariant culture, so malformed text
                // throws FormatException.
                closeDateTime = closeDateTimeAsString.IsNullOrEmpty()
                                    ? (DateTime?)null
                                    : DateTime.Parse(closeDateTimeAsString, CultureInfo.InvariantCulture);
            }
        }

        public DateTime? CloseDateTime
        {
            get => closeDateTime;
            set
            {
                closeDateTime = value;
                // The invariant culture keeps the text the same under any current culture, and
                // null is stored as an empty string.
                closeDateTimeAsString = closeDateTime?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
    }
}
