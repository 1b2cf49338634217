// Stand-in of the Front host API: the device interfaces and the receipt printer device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Devices
{
    public interface ICashRegisterFactory
    {
        string CodeName { get; }

        DeviceSettings DefaultDeviceSettings { get; }

        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager);
        CashRegisterResult GetCashRegisterData();
        CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, IViewManager viewManager);
        CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields);
        CashRegisterResult DoXReport(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        void PrintText(string text);
        void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager);
        void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        bool IsDrawerOpened();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(CommandExecute execute);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        void DoCorrection(CorrectionTask task, IViewManager viewManager);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
    }

    /// <summary>
    /// Stand-in of the receipt printer device: writes each receipt as text lines to the console and keeps it.
    /// </summary>
    public sealed class ReceiptPrinter
    {
        private readonly List<IReadOnlyList<string>> receipts = new List<IReadOnlyList<string>>();

        /// <summary>
        /// Only a test switches the printer off.
        /// </summary>
        public bool IsOn { get; set; } = true;

        public IReadOnlyList<IReadOnlyList<string>> Receipts
        {
            get { lock (receipts) { return receipts.ToList(); } }
        }

        internal void Print(XElement markup)
        {
            var lines = markup.Elements().Select(element => element.Name == "pair"
                ? $"{element.Attribute("left")?.Value}: {element.Attribute("right")?.Value}"
                : element.Name == "qrcode" ? "[QR] " + element.Value : element.Value).ToList();
            lock (receipts)
            {
                receipts.Add(lines);
            }
            lines.ForEach(line => Console.WriteLine("| " + line));
        }
    }
}
