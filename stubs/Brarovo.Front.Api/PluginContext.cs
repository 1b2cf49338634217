// Stand-in of the Front point-of-sale host API: only the members the plug-in, the example and the tests call.
// It is not the host: it logs to the console, holds no licence and prints receipts as text lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static PluginLog Log { get; } = new PluginLog();

        public static OperationService Operations { get; } = new OperationService();

        public static IntegrationService Integration { get; } = new IntegrationService();
    }

    /// <summary>
    /// Writes each line with its level to the console and keeps it for the tests to read.
    /// </summary>
    public sealed class PluginLog
    {
        private readonly List<string> lines = new List<string>();

        public IReadOnlyList<string> Lines
        {
            get { lock (lines) { return lines.ToList(); } }
        }

        private void Write(string level, string message)
        {
            var line = level + " " + message;
            lock (lines)
            {
                lines.Add(line);
            }
            Console.WriteLine(line);
        }

        public void Info(string message) => Write("INFO ", message);

        public void Warn(string message) => Write("WARN ", message);

        public void Error(string message) => Write("ERROR", message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));

        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
    }

    public sealed class IntegrationService
    {
        /// <summary>
        /// A folder that lasts between runs; tests point it at a folder of their own.
        /// </summary>
        public string DataStorageDirectoryPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brarovo.Front", "UzFiscalModuleSicNt");

        public string GetDataStorageDirectoryPath() => DataStorageDirectoryPath;
    }

    public sealed class OperationService
    {
        private readonly ReceiptPrinter printer = new ReceiptPrinter();

        /// <summary>
        /// The stand-in host holds no licence, so every registration is refused.
        /// </summary>
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            throw new LicenseRestrictionException($"No licence for the cash register '{factory.CodeName}': registration refused.");
        }

        public CashRegisterInfo GetCashRegisterInfoById(Guid deviceId) => new CashRegisterInfo(deviceId);

        /// <summary>
        /// Plain receipt markup: header lines, one line per sale, total, payments, additional text.
        /// </summary>
        public XElement GetReceiptMarkup(ChequeTask cheque, CashRegisterChequeExtensions extensions, CashRegisterInfo info)
        {
            var payments = cheque.CardPayments.Select(payment => new XElement("pair",
                    new XAttribute("left", "Card"), new XAttribute("right", payment.Sum)));
            if (cheque.CashPayment != 0m)
            {
                payments = payments.Append(new XElement("pair", new XAttribute("left", "Cash"), new XAttribute("right", cheque.CashPayment)));
            }
            return new XElement("doc",
                extensions.HeaderLines,
                new XElement("f0", cheque.IsRefund ? "REFUND" : "SALE"),
                cheque.Sales.Select(sale => new XElement("pair",
                    new XAttribute("left", $"{sale.Name} x {sale.Amount}"), new XAttribute("right", sale.Sum))),
                new XElement("pair", new XAttribute("left", "Total"), new XAttribute("right", cheque.ResultSum)),
                payments,
                extensions.AdditionalText);
        }

        /// <summary>
        /// Null when a test switched the printer off.
        /// </summary>
        public ReceiptPrinter TryGetReceiptChequePrinter(bool receiptPrinter) => printer.IsOn ? printer : null;

        public ReceiptPrinter Printer => printer;

        public bool Print(ReceiptPrinter receiptPrinter, XElement markup, bool checkCanPrint)
        {
            receiptPrinter.Print(markup);
            return true;
        }
    }
}
