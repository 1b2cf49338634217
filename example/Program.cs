// The host's part, and no more: loads the plug-in, creates its factory and one cash register, starts it and runs
// one command.
// Example COMMAND [ARGS] [DeviceSetting=Value ...]
//   settings | info | open | sale ITEM... [cash=N] [card=N] [order=GUID] | refund ITEM... [...] | zreport | xreport
//   | payin N | payout N | status | directio NAME        ITEM = name;amount;price;vat%[;discount]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Example
{
    public static class Program
    {
        /// <summary>
        /// A fixed id, so each run passes the same device id to factory.Create.
        /// </summary>
        private static readonly Guid DeviceId = new Guid("6f1c2b8e-3d4a-4c5b-9e7f-0a1b2c3d4e5f");

        /// <summary>
        /// Exit codes: 2 for no arguments or bad arguments, 1 when the device raises a
        /// DeviceException, 0 otherwise. Any other exception is not caught here and leaves Main.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Example COMMAND [ARGS] [DeviceSetting=Value ...]: settings, info, open, sale, refund, zreport, "
                    + "xreport, payin N, payout N, status, directio NAME");
                return 2;
            }
            // The plug-in object spans the whole run and is disposed only after the finally block
            // below has stopped the cash register.
            using (new UzFiscalModuleSicNtPlugin())
            {
                var factory = new PluginFactory();
                var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
                // An argument after the command is a device setting when it starts with the name
                // of a default setting followed by '='. Every other argument is a command
                // argument. For example, "cash=5" stays a command argument unless some setting is
                // named cash. Except also drops repeated arguments, so two identical ITEM
                // arguments give a single sale line.
                var deviceSettings = args.Skip(1).Where(arg => settings.Settings.Any(setting => arg.StartsWith(setting.Name + "="))).ToList();
                var commandArgs = args.Skip(1).Except(deviceSettings).ToList();
                // This command lists the default settings and returns before any cash register is
                // created. Device setting arguments are not applied to what it prints.
                if (args[0] == "settings")
                {
                    Console.WriteLine($"Model: {factory.CodeName}");
                    // This relies on every entry of Settings being a DeviceStringSetting, because
                    // Cast throws on any other type. Font0Width and OfdProtocolVersion are printed
                    // separately below.
                    foreach (var setting in settings.Settings.Cast<DeviceStringSetting>())
                    {
                        Console.WriteLine($"{setting.Name} ({setting.Label}) = {setting.Value}");
                    }
                    Console.WriteLine($"{settings.Font0Width.Name} ({settings.Font0Width.Label}) = {settings.Font0Width.Value}");
                    // Single requires exactly one value marked IsDefault, and only that value's
                    // label is shown.
                    Console.WriteLine($"{settings.OfdProtocolVersion.Name} ({settings.OfdProtocolVersion.Label}) = "
                        + settings.OfdProtocolVersion.Values.Single(value => value.IsDefault).Label);
                    return 0;
                }

                // Create receives the settings object before the overrides are written into it.
                // The same object, now changed, then goes to Setup. The order is Create,
                // overrides, Setup, Start.
                var cashRegister = factory.Create(DeviceId, settings);
                foreach (var arg in deviceSettings)
                {
                    // Splitting into at most two parts keeps a value that itself contains '='
                    // whole. For example, "Name=a=b" gives the name "Name" and the value "a=b".
                    var nameValue = arg.Split(new[] { '=' }, 2);
                    // Only string settings can be set from the command line, and the value is
                    // stored as the raw text.
                    settings.Settings.OfType<DeviceStringSetting>().Single(setting => setting.Name == nameValue[0]).Value = nameValue[1];
                }
                cashRegister.Setup(settings);
                try
                {
                    // Start sits inside the try so that the finally block still calls Stop when
                    // Start itself throws.
                    cashRegister.Start();
                    Run(cashRegister, args[0], commandArgs);
                    return 0;
                }
                catch (DeviceException e)
                {
                    Console.WriteLine("Device error: " + e.Message);
                    return 1;
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("Wrong arguments: " + e.Message);
                    return 2;
                }
                finally
                {
                    cashRegister.Stop();
                }
            }
        }

        /// <summary>
        /// Maps one command to one ICashRegister call. The arguments here no longer include device
        /// settings. An unknown command throws ArgumentException, which Main turns into exit code
        /// 2.
        /// </summary>
        private static void Run(Devices.ICashRegister cashRegister, string command, List<string> args)
        {
            switch (command)
            {
                case "info":
                    var info = cashRegister.GetDeviceInfo();
                    Console.WriteLine($"Device: {cashRegister.DeviceName}, state {info.State}: {info.Comment}");
                    var parameters = cashRegister.GetCashRegisterDriverParameters();
                    Console.WriteLine($"Driver: Font0Width={parameters.Font0Width}, CanPrintQRCode={parameters.CanPrintQRCode}, "
                        + $"IsCancellationSupported={parameters.IsCancellationSupported}, ZeroCashOnClose={parameters.ZeroCashOnClose}");
                    foreach (var supported in cashRegister.GetQueryInfo().SupportedCommands)
                    {
                        Console.WriteLine($"Command {supported.Name}: {supported.Description}");
                    }
                    break;
                case "open":
                    // Every call in this switch uses the fixed cashier name "Cashier" where one is
                    // asked for, and passes null for the taxpayer id, the user and the view
                    // manager.
                    cashRegister.DoOpenSession("Cashier", null, null);
                    Print(cashRegister.GetCashRegisterData());
                    break;
                case "sale":
                case "refund":
                    // A refund is parsed exactly like a sale; only IsRefund differs.
                    Print(cashRegister.DoCheque(Cheque(command == "refund", args), null));
                    break;
                case "zreport":
                    // The false argument asks for no EKLZ report.
                    Print(cashRegister.DoZReport("Cashier", null, false, null));
                    break;
                case "xreport":
                    Print(cashRegister.DoXReport("Cashier", null, null));
                    break;
                case "payin":
                    // N is parsed with the invariant culture, so it is written like "12.50".
                    Print(cashRegister.DoPayIn(decimal.Parse(args[0], CultureInfo.InvariantCulture), null, null));
                    break;
                case "payout":
                    Print(cashRegister.DoPayOut(decimal.Parse(args[0], CultureInfo.InvariantCulture), null, null));
                    break;
                case "status":
                    // Only the Status field is requested. A SessionStatus of 1 counts as open, and
                    // any other value, null included, counts as not open.
                    var status = cashRegister.GetCashRegisterStatus(new[] { CashRegisterStatusField.Status });
                    Console.WriteLine("Session open: " + (status.SessionStatus == 1 ? "yes" : "no"));
                    Print(cashRegister.GetCashRegisterData());
                    break;
                case "directio":
                    // NAME is passed as is, and the lines of the returned document are printed one
                    // per line.
                    cashRegister.DirectIo(new CommandExecute(args[0])).Document.Lines.ForEach(Console.WriteLine);
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + command);
            }
        }

        private static ChequeTask Cheque(bool isRefund, List<string> args)
        {
            // Returns the text after "name=" for the last matching argument, or null when there is
            // none. For example, "cash=5 cash=7" gives "7".
            string Option(string name) => args.Where(arg => arg.StartsWith(name + "=")).Select(arg => arg.Substring(name.Length + 1)).LastOrDefault();
            // Without order=GUID a new order id is made. An order value that is not a GUID throws
            // FormatException, which Main reports as exit code 2.
            var cheque = new ChequeTask
            {
                OrderId = Option("order") == null ? Guid.NewGuid() : Guid.Parse(Option("order")),
                OperationTime = DateTime.Now,
                IsRefund = isRefund,
                Sales = args.Where(arg => !arg.Contains("=")).Select(item =>
                {
                    // name;amount;price;vat%[;discount]
                    var parts = item.Split(';');
                    // Any argument without '=' is an item, so a stray word with no ';' throws
                    // IndexOutOfRangeException at parts[1].
                    var amount = decimal.Parse(parts[1], CultureInfo.InvariantCulture);
                    // The discount is optional; with only four parts it is 0.
                    var discount = parts.Length > 4 ? decimal.Parse(parts[4], CultureInfo.InvariantCulture) : 0m;
                    // Sum is the amount times the price, minus the discount. For
                    // "Tea;2;1500;12;500" that gives Amount 2, Sum 2 × 1500 − 500 = 2500, Vat 12
                    // and DiscountSum 500.
                    return new ChequeSale
                    {
                        Name = parts[0],
                        Amount = amount,
                        Sum = amount * decimal.Parse(parts[2], CultureInfo.InvariantCulture) - discount,
                        Vat = decimal.Parse(parts[3], CultureInfo.InvariantCulture),
                        DiscountSum = discount
                    };
                }).ToList()
            };
            // The total is the sum of the discounted line sums. With no items it is 0.
            cheque.ResultSum = cheque.Sales.Sum(sale => sale.Sum.Value);
            // With card=N, one card payment of N is added.
            var card = Option("card");
            if (card != null)
            {
                cheque.CardPayments.Add(new ChequeCardPayment { Sum = decimal.Parse(card, CultureInfo.InvariantCulture) });
            }
            // cash=N sets the cash sum. With neither option the whole total is paid in cash, and
            // with card alone cash is 0. For example, a total of 2500 with card=1000 gives card
            // 1000 and cash 0, since the sums are taken as given.
            var cash = Option("cash");
            cheque.CashPayment = cash != null ? decimal.Parse(cash, CultureInfo.InvariantCulture)
                : card == null ? cheque.ResultSum : 0m;
            Console.WriteLine($"Order {cheque.OrderId}, total {cheque.ResultSum}");
            return cheque;
        }

        /// <summary>
        /// Prints only the session number and terminal id from the result. A null value prints as
        /// empty text.
        /// </summary>
        private static void Print(CashRegisterResult result)
        {
            Console.WriteLine($"Session number: {result.SessionNumber}, terminal: {result.PosId}");
        }
    }
}
