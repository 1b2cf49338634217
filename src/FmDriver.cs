/*
 * Sends each fiscal-module command to a server as a JSON-RPC 2.0 call over HTTP POST and returns
 * the parsed result. The constructor checks and stores the endpoint URL. Each public command
 * method passes its parameter object to SendRequest, which wraps it in a JsonRequest envelope,
 * writes it, reads the reply and hands it to Check. Check turns a server error object into a
 * DeviceException. Transport and setup exceptions picked out by IsNetworkException are rethrown as
 * DeviceException, and all other exceptions pass through unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Security;

using Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Resources;

using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt
{
    /// <summary>
    /// Драйвер, через который осуществляется взаимодействие с фискализатором, работающем в режиме удаленной работы.
    /// Драйвер отсылает серверу JSON-RPC команды в HTTP-запросах и передаёт полученные ответы кассовому плагину.
    /// </summary>
    public sealed class FmDriver : IDisposable
    {
        /// <summary>
        /// Shared by every driver instance and post-incremented per request, so the first request
        /// sent after loading carries id 0, the next 1, and so on.
        /// </summary>
        private static int lastId;

        /// <summary>
        /// Absolute endpoint that the constructor has already checked; every request is posted to
        /// it.
        /// </summary>
        private readonly string url;

        public FmDriver(string url)
        {
            try
            {
                // Only absolute URIs pass, so a relative path such as "rpc/api" is rejected here
                // before any request is made.
                if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    throw new DeviceException(PluginResources.UrlErrorFormat, url);
                }

                this.url = url;
            }
            catch (Exception e)
            {
                // Exceptions of the kinds listed in IsNetworkException become a DeviceException
                // that carries the URL and the original message; any other exception is rethrown
                // unchanged.
                if (IsNetworkException(e))
                {
                    throw new DeviceException(PluginResources.UrlErrorFormat, url, e.Message);
                }

                throw;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Lists the exception types that the constructor and SendRequest both turn into
        /// DeviceException.
        /// </summary>
        private static bool IsNetworkException(Exception e)
        {
            return e is ProtocolViolationException || 
                   e is InvalidOperationException ||
                   e is UriFormatException ||
                   e is ArgumentException ||
                   e is SecurityException;
        }

        private TResponseData SendRequest<TRequestParams, TResponseData>(TRequestParams requestData) 
            where TRequestParams : class 
            where TResponseData : class
        {
            try
            {
                // A new HttpWebRequest is built for each call, so no connection state is kept
                // between commands.
                var request = (HttpWebRequest)WebRequest.Create(url);

                request.ContentType = "application/json";
                request.Method = "POST";
                // The method name is not set here: the JsonRequest constructor reads it from the
                // JsonToRpcCommand attribute on TRequestParams.
                var data = new JsonRequest<TRequestParams>
                {
                    RequestId = lastId++,
                    JsonRpc = "2.0",
                    RequestParams = requestData
                };

                // The body must be written and the request stream closed before GetResponse is
                // called; leaving the using block closes the stream.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    var content = Serializer.Serialize(data);
                    PluginContext.Log.Info("request: " + content);
                    streamWriter.Write(content);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // WebException is not in IsNetworkException's list, so HTTP and connection
                // failures raised here reach the caller unwrapped.
                var httpResponse = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream() ?? throw new InvalidOperationException()))
                {
                    var content = streamReader.ReadToEnd();
                    PluginContext.Log.Info("response: " + content);
                    var response = Serializer.Deserialize<TResponseData>(content);
                    // The result is returned only after Check has found no error object in the
                    // reply.
                    Check(response);
                    return response.Data;
                }
            }
            catch (Exception e)
            {
                if (IsNetworkException(e))
                {
                    throw new DeviceException(PluginResources.WebRequestErrorFormat, e.Message);
                }

                throw;
            }
        }

        /// <summary>
        /// Logs the server's error code and message, then throws a DeviceException with the code
        /// cast to int; a reply without an error object passes through untouched.
        /// </summary>
        private static void Check<TResponseData>(JsonResponse<TResponseData> response) where TResponseData : class
        {
            if (response.ErrorData != null)
            {
                PluginContext.Log.Error(string.Format("Server returned error ({0}) {1}", response.ErrorData.Code, response.ErrorData.Message));
                throw new DeviceException((int)response.ErrorData.Code, 
                    PluginResources.ErrorFmInstructionMessageFormat,
                    response.ErrorData.Code,
                    response.ErrorData.Message);
            }
        }

        public GetInfoResponseData GetInfo()
        {
            return SendRequest<GetInfoRequestParams, GetInfoResponseData>(new GetInfoRequestParams());
        }

        public GetReceiptInfoResponseData GetReceiptInfo(GetReceiptInfoRequestParams requestParams)
        {
            return SendRequest<GetReceiptInfoRequestParams, GetReceiptInfoResponseData>(requestParams);
        }

        public GetZReportInfoResponseData GetZReportInfo(GetZReportInfoRequestParams requestParams)
        {
            return SendRequest<GetZReportInfoRequestParams, GetZReportInfoResponseData>(requestParams);
        }

        public GetZReportInfoResponseData GetCurrentZReportInfo()
        {
            // Asks for the Z-report with Number 0 through the same GetZReportInfo path.
            return GetZReportInfo(new GetZReportInfoRequestParams { Number = 0 });
        }

        public OpenZReportResponseData OpenZReport(OpenZReportRequestParams requestParams)
        {
            return SendRequest<OpenZReportRequestParams, OpenZReportResponseData>(requestParams);
        }

        public CloseZReportResponseData CloseZReport(CloseZReportRequestParams requestParams)
        {
            return SendRequest<CloseZReportRequestParams, CloseZReportResponseData>(requestParams);
        }

        public SendSaleReceiptResponseData SendSaleReceipt(SendSaleReceiptRequestParams requestParams)
        {
            return SendRequest<SendSaleReceiptRequestParams, SendSaleReceiptResponseData>(requestParams);
        }

        public SendSaleReceiptResponseData SendRefundReceipt(SendRefundReceiptRequestParams requestParams)
        {
            // The refund reply is parsed into the same data type as a sale reply.
            return SendRequest<SendRefundReceiptRequestParams, SendSaleReceiptResponseData>(requestParams);
        }
    }
}
