/*
 * Builds what each test drives: a FiscalModuleServer on a free loopback URL, and a UzCashRegister
 * that PluginFactory creates with settings pointing at that URL. The static constructor runs once
 * before the first Rig and sets NTP servers and a data-storage directory on static PluginContext
 * members, so every rig in the run shares them. A test creates a Rig, works through Register,
 * reads what the server received through Sent, then disposes the rig. Test parallelization is off
 * for the assembly because tests would otherwise share that static context at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using FiscalModule;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Tests
{
    /// <summary>
    /// One fiscal module stand-in and one started cash register made as the host makes it, both for one test only.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// An NTP_SERVERS value already set in the environment is kept, and only a missing one
        /// defaults to loopback.
        /// </summary>
        static Rig()
        {
            // Network time comes from this machine only (test.sh starts chrony).
            if (Environment.GetEnvironmentVariable("NTP_SERVERS") == null)
            {
                Environment.SetEnvironmentVariable("NTP_SERVERS", "127.0.0.1");
            }
            // This is set once per process, not per Rig.
            PluginContext.Integration.DataStorageDirectoryPath = Path.Combine(Path.GetTempPath(), "uzfiscal-tests-" + Guid.NewGuid());
        }

        public Rig(bool start = true)
        {
            Url = FreeUrl();
            Module = new FiscalModuleServer(Url);
            // With start false, Register is created but left unstarted.
            Register = (UzCashRegister)new PluginFactory().Create(Guid.NewGuid(), Settings(Url));
            // The printer is switched on for every rig, whatever state an earlier test left in the
            // shared context.
            PluginContext.Operations.Printer.IsOn = true;
            if (start)
            {
                Register.Start();
            }
        }

        public string Url { get; }

        public FiscalModuleServer Module { get; }

        public UzCashRegister Register { get; }

        public static string FreeUrl()
        {
            // Port 0 lets the operating system choose a free port, and the listener is stopped so
            // the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/rpc/api/";
        }

        /// <summary>
        /// A copy of the factory's default settings, so that no test changes another's defaults.
        /// </summary>
        public static CashRegisterSettings Settings(string url, string textAfterCheque = "")
        {
            var defaults = (CashRegisterSettings)new PluginFactory().DefaultDeviceSettings;
            // Only DeviceUrl and TextAfterCheque are overridden, and every other setting keeps its
            // default value.
            var values = new Dictionary<string, string> { ["DeviceUrl"] = url, ["TextAfterCheque"] = textAfterCheque };
            return new CashRegisterSettings
            {
                Code = defaults.Code,
                Settings = defaults.Settings.Cast<DeviceStringSetting>().Select(setting => (DeviceSetting)new DeviceStringSetting
                {
                    Name = setting.Name,
                    Label = setting.Label,
                    Value = values.TryGetValue(setting.Name, out var value) ? value : setting.Value
                }).ToList(),
                Font0Width = defaults.Font0Width,
                OfdProtocolVersion = defaults.OfdProtocolVersion,
                FiscalRegisterPaymentTypes = defaults.FiscalRegisterPaymentTypes,
                FiscalRegisterTaxItems = defaults.FiscalRegisterTaxItems
            };
        }

        /// <summary>
        /// A cheque of one item per sum, each at 12% VAT, paid in cash.
        /// </summary>
        public static ChequeTask Cheque(params decimal[] sums)
        {
            // For example, Cheque(10m, 5.5m) gives two sales named "Item 10" and "Item 5.5", with
            // ResultSum and CashPayment both 15.5.
            var cheque = new ChequeTask
            {
                OrderId = Guid.NewGuid(),
                OperationTime = DateTime.Now,
                Sales = sums.Select(sum => new ChequeSale { Name = "Item " + sum, Amount = 1, Sum = sum, Vat = 12 }).ToList(),
                ResultSum = sums.Sum()
            };
            // This is set after the initializer because ResultSum is known only then.
            cheque.CashPayment = cheque.ResultSum;
            return cheque;
        }

        public List<Dictionary<string, object>> Sent(string method)
        {
            // Results keep the order in which Module.Requests yields them, and repeated calls of
            // one method are all kept.
            return Module.Requests.Where(request => request.Key == method).Select(request => request.Value).ToList();
        }

        public void Dispose()
        {
            // The register stops first, while the server is still running.
            Register.Stop();
            Module.Dispose();
        }
    }
}
