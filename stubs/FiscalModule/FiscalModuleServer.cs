// Stand-in of the fiscal module device: a small JSON-RPC 2.0 server over HTTP POST. It keeps the terminal's state
// while it runs (the current Z report, its counts and totals, the receipts it holds) and computes every answer from
// the requests it got. Errors come back as HTTP 200 with a JSON-RPC error object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FiscalModule
{
    public sealed class FiscalModuleServer : IDisposable
    {
        public const int NotFoundCode = 0x9006;
        public const int ZReportOpenCode = 0x9101;
        public const int ZReportNotOpenCode = 0x9102;
        public const string TerminalId = "UZ000000000001";
        private const string AppletVersion = "0300";
        private const int ReceiptMaxCount = 1000;
        private const int ZReportMaxCount = 2000;

        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly object gate = new object();
        private readonly List<Dictionary<string, object>> zReports = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> receipts = new List<Dictionary<string, object>>();
        private readonly List<KeyValuePair<string, Dictionary<string, object>>> requests =
            new List<KeyValuePair<string, Dictionary<string, object>>>();
        private long lastReceiptSeq;

        /// <param name="prefix">For example http://127.0.0.1:3448/rpc/api/</param>
        public FiscalModuleServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// The requests answered so far, as method and params, for a reader to check what the module was sent.
        /// </summary>
        public List<KeyValuePair<string, Dictionary<string, object>>> Requests
        {
            get { lock (gate) { return requests.ToList(); } }
        }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var answer = Encoding.UTF8.GetBytes(Answer(body));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private string Answer(string body)
        {
            object id = null;
            try
            {
                var request = json.Deserialize<Dictionary<string, object>>(body);
                id = request.TryGetValue("id", out var value) ? value : null;
                var method = request.TryGetValue("method", out value) ? value as string : null;
                var parameters = request.TryGetValue("params", out value) && value is Dictionary<string, object> given
                    ? given
                    : new Dictionary<string, object>();
                lock (gate)
                {
                    requests.Add(new KeyValuePair<string, Dictionary<string, object>>(method, parameters));
                    return json.Serialize(new Dictionary<string, object>
                    {
                        ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = Call(method, parameters)
                    });
                }
            }
            catch (RpcException e)
            {
                return Error(id, e.Code, e.Message);
            }
            catch (Exception e)
            {
                return Error(id, -32603, "Internal error: " + e.Message);
            }
        }

        private string Error(object id, int code, string message) => json.Serialize(new Dictionary<string, object>
        {
            ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message }
        });

        private object Call(string method, Dictionary<string, object> parameters)
        {
            switch (method)
            {
                case "Api.GetInfo":
                    return new Dictionary<string, object>
                    {
                        ["AppletVersion"] = AppletVersion,
                        ["ReceiptCount"] = receipts.Count,
                        ["ReceiptMaxCount"] = ReceiptMaxCount,
                        ["ZReportCount"] = zReports.Count,
                        ["ZReportMaxCount"] = ZReportMaxCount
                    };
                case "Api.GetZReportInfo":
                    return GetZReport(Number(parameters));
                case "Api.OpenZReport":
                    return OpenZReport(Text(parameters, "Time"));
                case "Api.CloseZReport":
                    OpenZReportOrThrow()["CloseTime"] = Text(parameters, "Time");
                    return new Dictionary<string, object> { ["AppletVersion"] = AppletVersion };
                case "Api.SendSaleReceipt":
                    return SendReceipt(parameters, true);
                case "Api.SendRefundReceipt":
                    return SendReceipt(parameters, false);
                case "Api.GetReceiptInfo":
                    var number = Number(parameters);
                    if (number < 1 || number > receipts.Count)
                    {
                        throw new RpcException(NotFoundCode, $"No receipt number {number}");
                    }
                    return new Dictionary<string, object>(receipts[(int)number - 1]) { ["Number"] = number };
                default:
                    throw new RpcException(-32601, "Method not found: " + method);
            }
        }

        private static long Number(Dictionary<string, object> parameters) =>
            parameters.TryGetValue("Number", out var number) ? Convert.ToInt64(number) : 0;

        private static string Text(Dictionary<string, object> parameters, string name) =>
            parameters.TryGetValue(name, out var text) ? text as string ?? "" : "";

        /// <summary>
        /// Number 0 is the current Z report: the open one, else the last one closed.
        /// </summary>
        private Dictionary<string, object> GetZReport(long number)
        {
            if (number == 0 && zReports.Count == 0)
            {
                return ZReport(0, "");
            }
            var report = number == 0 ? zReports.Last() : zReports.FirstOrDefault(z => (long)z["Number"] == number);
            return report ?? throw new RpcException(NotFoundCode, $"No Z report number {number}");
        }

        private Dictionary<string, object> ZReport(long number, string openTime) => new Dictionary<string, object>
        {
            ["AppletVersion"] = AppletVersion, ["TerminalID"] = TerminalId, ["Number"] = number, ["Count"] = 0L,
            ["OpenTime"] = openTime, ["CloseTime"] = "", ["FirstReceiptSeq"] = "", ["LastReceiptSeq"] = "",
            ["TotalSaleCount"] = 0L, ["TotalSaleCash"] = 0L, ["TotalSaleCard"] = 0L, ["TotalSaleVAT"] = 0L,
            ["TotalRefundCount"] = 0L, ["TotalRefundCash"] = 0L, ["TotalRefundCard"] = 0L, ["TotalRefundVAT"] = 0L
        };

        private Dictionary<string, object> OpenZReport(string time)
        {
            if (zReports.Count > 0 && (string)zReports.Last()["CloseTime"] == "")
            {
                throw new RpcException(ZReportOpenCode, "Z report is already open");
            }
            zReports.Add(ZReport(zReports.Count + 1, time));
            return new Dictionary<string, object> { ["AppletVersion"] = AppletVersion };
        }

        private Dictionary<string, object> OpenZReportOrThrow()
        {
            if (zReports.Count == 0 || (string)zReports.Last()["CloseTime"] != "")
            {
                throw new RpcException(ZReportNotOpenCode, "Z report is not open");
            }
            return zReports.Last();
        }

        private Dictionary<string, object> SendReceipt(Dictionary<string, object> parameters, bool sale)
        {
            var report = OpenZReportOrThrow();
            var receipt = parameters.TryGetValue("Receipt", out var value) ? value as Dictionary<string, object> : null;
            if (receipt == null)
            {
                throw new RpcException(-32602, "Receipt is missing");
            }
            long Sum(string name) => receipt.TryGetValue(name, out var sum) ? Convert.ToInt64(sum) : 0;
            var items = receipt.TryGetValue("Items", out value) && value is IEnumerable list ? list.Cast<object>().ToArray() : new object[0];
            var vat = items.OfType<Dictionary<string, object>>().Sum(item => item.TryGetValue("VAT", out var v) ? Convert.ToInt64(v) : 0);
            var kind = sale ? "Sale" : "Refund";
            var seq = (++lastReceiptSeq).ToString();
            report["Count"] = (long)report["Count"] + 1;
            report[$"Total{kind}Count"] = (long)report[$"Total{kind}Count"] + 1;
            report[$"Total{kind}Cash"] = (long)report[$"Total{kind}Cash"] + Sum("ReceivedCash");
            report[$"Total{kind}Card"] = (long)report[$"Total{kind}Card"] + Sum("ReceivedCard");
            report[$"Total{kind}VAT"] = (long)report[$"Total{kind}VAT"] + vat;
            if ((string)report["FirstReceiptSeq"] == "")
            {
                report["FirstReceiptSeq"] = seq;
            }
            report["LastReceiptSeq"] = seq;
            receipts.Add(new Dictionary<string, object>
            {
                ["Sale"] = sale, ["TransactionTime"] = Text(receipt, "Time"), ["AppletVersion"] = AppletVersion,
                ["TotalVAT"] = vat, ["ReceivedCard"] = Sum("ReceivedCard"), ["ReceivedCash"] = Sum("ReceivedCash"),
                ["TerminalID"] = TerminalId, ["Count"] = items.Length, ["ReceiptSeq"] = seq
            });
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(TerminalId + seq + json.Serialize(receipt)));
                var fiscalSign = BitConverter.ToUInt64(hash, 0) % 1000000000000UL;
                return new Dictionary<string, object>
                {
                    ["AppletVersion"] = AppletVersion, ["TerminalID"] = TerminalId, ["ReceiptSeq"] = seq,
                    ["FiscalSign"] = fiscalSign.ToString("D12")
                };
            }
        }

        private sealed class RpcException : Exception
        {
            public RpcException(int code, string message) : base(message)
            {
                Code = code;
            }

            public int Code { get; }
        }
    }
}
