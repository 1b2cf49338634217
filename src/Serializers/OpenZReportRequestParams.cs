/*
 * Request parameters for the Api.OpenZReport command, keeping a nullable open time and the "Time"
 * JSON string it is sent as in step, whichever side is set.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Brarovo.Front.Api.UzFiscalModuleSicNt.FrameworkHelpers;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    [DataContract]
    [JsonToRpcCommand("Api.OpenZReport")]
    public sealed class OpenZReportRequestParams
    {
        private string openDateTimeAsString;

        private DateTime? openDateTime;

        [DataMember(Name = "Time")]
        private string OpenDateTimeAsString
        {
            get => openDateTimeAsString;
            set
            {
                openDateTimeAsString = value;
                // Runs on deserialization. Null or empty text clears the date, and anything else
                // is parsed with the invariant culture, so malformed text throws FormatException.
                openDateTime = openDateTimeAsString.IsNullOrEmpty()
                                   ? (DateTime?)null
                                   : DateTime.Parse(openDateTimeAsString, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Callers fill the request through this property, while the serializer writes the private
        /// string behind it.
        /// </summary>
        public DateTime? OpenDateTime
        {
            get => openDateTime;
            set
            {
                openDateTime = value;
                // Formatted with the invariant culture, so it parses back whatever the current
                // culture. Null becomes an empty string rather than an omitted key.
                openDateTimeAsString = openDateTime?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
    }
}
