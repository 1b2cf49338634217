/*
 * Turns JSON-RPC request envelopes into JSON text, and response text back into envelopes, using
 * DataContractJsonSerializer over a UTF-8 memory stream. The public generic methods only fix the
 * envelope types. The internal methods do the work and accept any reference type. Empty responses,
 * and responses that read back as null, are logged and raised as DeviceException.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    public static class Serializer
    {
        public static string Serialize<TRequestParams>(JsonRequest<TRequestParams> request)
            where TRequestParams : class
        {
            return SerializeInternal(request);
        }

        internal static string SerializeInternal<T>(T request)
            where T : class
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                serializer.WriteObject(stream, request);
                // Rewinds after writing so the reader starts at the first byte. Without this,
                // ReadToEnd would return an empty string.
                stream.Position = 0;

                return reader.ReadToEnd();
            }
        }

        public static JsonResponse<TResponseData> Deserialize<TResponseData>(string data)
            where TResponseData : class
        {
            return DeserializeInternal<JsonResponse<TResponseData>>(data);
        }

        internal static T DeserializeInternal<T>(string data)
            where T : class
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // An empty response is reported as a device error instead of being passed to the
            // serializer.
            if (data.Length == 0)
            {
                PluginContext.Log.Info("Error: response is empty");
                throw new DeviceException(PluginResources.ErrorEmptyResponse);
            }

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            {
                var result = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                // A JSON null literal reads back as null and is reported as a wrong response.
                if (result == null)
                {
                    PluginContext.Log.Info("Failed to deserialize response");
                    throw new DeviceException(PluginResources.ErrorWrongResponse);
                }

                return result;
            }
        }
    }
}
