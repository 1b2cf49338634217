/*
 * Connects the host's cash register interface to a fiscal module reached through FmDriver. Start
 * opens the driver and reads the terminal id; Stop and Setup tear it down or rebuild it. DoCheque
 * validates the order time against cached network time and checks how old the oldest stored
 * receipt is. It then sends or reuses a fiscal receipt, stores its result, prints through the
 * host's receipt printer, and deletes the stored record. Every device call runs under the shared
 * gate lock and shares a session cache that is reset before each open or close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.UzFiscalModuleSicNt.FrameworkHelpers;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Resources;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Storage;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt
{
    public sealed class UzCashRegister : MarshalByRefObject, ICashRegister
    {
        /// <summary>
        /// Holds the driver once Start has succeeded. Stop disposes it through this stack, and a
        /// failed Start disposes it as well.
        /// </summary>
        StackDisposable disposables;

        /// <summary>
        /// Read once in Start from the current session info and copied into every SaleReceipt that
        /// DoCheque builds.
        /// </summary>
        string terminalId;
        /// <summary>
        /// Session info kept for up to 100 seconds by GetOrUpdateCachedSession. It is set to null
        /// before each open or close, so the next read asks the device again.
        /// </summary>
        GetZReportInfoResponseData cachedSession;
        readonly Stopwatch cachedSessionTimer = new Stopwatch();

        readonly DataStorage storage;
        /// <summary>
        /// Network time taken once, paired with cachedNetworkTimer, which measures how long ago it
        /// was taken. Their sum gives the current time without a new network query.
        /// </summary>
        DateTime? cachedNetworkTime;
        readonly Stopwatch cachedNetworkTimer = new Stopwatch();
        readonly TimeSpan oneMinute = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Half-width of the accepted window around network time: an operation time up to 10
        /// minutes before or after it passes CheckCurrentDateTime.
        /// </summary>
        readonly TimeSpan rangeTime = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Guards the two network time fields apart from gate, so the background time query never
        /// waits on device calls.
        /// </summary>
        readonly object cachedTimeSyncObj = new object();

        FmDriver fmDriver;

        /// <summary>
        /// Builds a plain-text report of the current session, one resource-formatted line per
        /// value, for the GetInfo direct command. Nothing is sent to the printer.
        /// </summary>
        DirectIoResult GetInfoDirectIo()
        {
            var document = new Document(new List<string>());
            var result = new DirectIoResult(document, string.Empty);
            lock (gate)
            {
                var info = fmDriver.GetCurrentZReportInfo();
                document.Lines.Add(string.Format(PluginResources.AppletVersionInfo, info.AppletVersion));
                document.Lines.Add(string.Format(PluginResources.SerialNumberInfo, info.TerminalId));
                document.Lines.Add(PluginResources.LinesSeparator);
                document.Lines.Add(PluginResources.SessionInfo);
                document.Lines.Add(string.Format(PluginResources.SessionNumberInfo, info.Number));
                document.Lines.Add(string.Format(PluginResources.SessionOpenDateTimeInfo, info.OpenDateTime?.ToString(DateTimeFormat) ?? string.Empty));
                document.Lines.Add(string.Format(PluginResources.SessionCloseDateTimeInfo, info.CloseDateTime?.ToString(DateTimeFormat) ?? string.Empty));
                // The receipt sequence range is shown only if the session has at least one sale or
                // refund. An empty session prints counts alone.
                if (info.TotalSaleCount > 0 || info.TotalRefundCount > 0)
                {
                    document.Lines.Add(string.Format(PluginResources.FirstReceiptSeqInfo, info.FirstReceiptSeq));
                    document.Lines.Add(string.Format(PluginResources.LastReceiptSeqInfo, info.LastReceiptSeq));
                }
                document.Lines.Add(string.Format(PluginResources.TotalSaleCountInfo, info.TotalSaleCount));
                document.Lines.Add(string.Format(PluginResources.TotalRefundCountInfo, info.TotalRefundCount));
            }
            return result;
        }

        /// <summary>
        /// Opens a session on the device without the open-session check that DoOpenSession makes,
        /// so the call goes to the device even when a session is already open.
        /// </summary>
        DirectIoResult OpenSessionInFmDirectIo()
        {
            lock (gate)
            {
                var result = new DirectIoResult(new Document(new List<string>()), string.Empty);
                // The cache is cleared before the device call, so even if the call throws, later
                // reads fetch the new session state instead of the old one.
                ResetCachedSession();
                fmDriver.OpenZReport(new OpenZReportRequestParams
                {
                    OpenDateTime = DateTime.Now,
                });
                return result;
            }
        }

        DirectIoResult CloseSessionInFmDirectIo()
        {
            lock (gate)
            {
                var result = new DirectIoResult(new Document(new List<string>()), string.Empty);
                ResetCachedSession();
                fmDriver.CloseZReport(new CloseZReportRequestParams
                {
                    CloseDateTime = DateTime.Now,
                });
                return result;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null; // Lease lives for lifetime of AppDomain.
        }

        /// <summary>
        /// Written only through SetState, and checked by CheckStarted before device work. Starting
        /// and Stopping exist only inside Start and Stop, while gate is held.
        /// </summary>
        State state = State.Stopped;
        string statusMessage = "";

        /// <summary>
        /// The names here must match the strings tested in DirectIo. A command listed here without
        /// a branch there ends in ErrorUnknownDirectIoCommand.
        /// </summary>
        readonly List<SupportedCommand> supportedCommands = new List<SupportedCommand>
        {
            new SupportedCommand("GetInfo", PluginResources.GetInfoDirectIo),
            new SupportedCommand("OpenSessionInFm", PluginResources.OpenSessionDirectIo),
            new SupportedCommand("CloseSessionInFm", PluginResources.CloseSessionDirectIo),
        };

        /// <summary>
        /// Serialises device access and state changes. Monitor locks are re-entrant, so Setup can
        /// call Stop and Start while it already holds this lock.
        /// </summary>
        readonly object gate = new object();

        const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        #region ICashRegister props

        public Guid DeviceId { get; }
        
        public string DeviceName => PluginResources.CashRegisterName;

        Settings Settings { get; set; }

        #endregion

        /// <summary>
        /// Leaves the device stopped. It copies the settings and opens the data storage in the
        /// host's storage directory, and no device call is made until Start.
        /// </summary>
        public UzCashRegister(Guid deviceId, CashRegisterSettings settings)
        {
            SetState(State.Stopped);

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            DeviceId = deviceId;
            Settings = new Settings(settings);

            var directoryPath = PluginContext.Integration.GetDataStorageDirectoryPath();
            storage = new DataStorage(directoryPath);

            // The first network time query runs in the background with retries, so the constructor
            // does not wait for it.
            Task.Run(() => { TrySetCachedNetworkTime(true); });
        }

        /// <summary>
        /// An empty message makes GetDeviceInfo fall back to the default text for the state.
        /// </summary>
        void SetState(State newState, string message = "")
        {
            state = newState;
            statusMessage = message;
        }

        void CheckStarted()
        {
            if (state != State.Started)
            {
                throw new DeviceNotStartedException(PluginResources.ErrorDeviceNotStarted);
            }
        }

        #region ICashRegister state methods

        /// <summary>
        /// Uses a non-blank status message as the comment, otherwise the resource text for Stopped
        /// or Started. For any other state the comment stays empty.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            var message = "";

            switch (state)
            {
                case State.Stopped:
                    message = string.IsNullOrWhiteSpace(statusMessage) ? PluginResources.Info_DeviceStoppedState : statusMessage;
                    break;
                case State.Started:
                    message = string.IsNullOrWhiteSpace(statusMessage) ? PluginResources.Info_DeviceStartedState : statusMessage;
                    break;
            }

            return new DeviceInfo
            {
                State = state,
                Comment = message,
                Settings = Settings.CashRegisterSettings
            };
        }

        /// <summary>
        /// Does nothing if the device is already started. Otherwise it creates the driver from the
        /// configured URL, logs device and session info, and reads the terminal id before it
        /// reports Started.
        /// </summary>
        public void Start()
        {
            lock (gate)
            {
                if (state == State.Started)
                {
                    return;
                }

                PluginContext.Log.Info("Start");

                ResetCachedSession();
                // A new stack is made on each Start, because Stop disposes the previous one.
                disposables = new StackDisposable();
                SetState(State.Starting);

                try
                {
                    // Create FmDriver
                    fmDriver = new FmDriver(Settings.DeviceUrl.Value);
                    var fmInfo = fmDriver.GetInfo();
                    PluginContext.Log.Info($"Connected to device: " +
                        $"AppletVersion={fmInfo.AppletVersion}, " +
                        $"AvailableDeselectMemory={fmInfo.AvailableDeselectMemory}, " +
                        $"AvailablePersistentMemory={fmInfo.AvailablePersistentMemory}, " +
                        $"AvailableResetMemory={fmInfo.AvailableResetMemory}, " +
                        $"ReceiptCount={fmInfo.ReceiptCount}, " +
                        $"ReceiptMaxCount={fmInfo.ReceiptMaxCount}, " +
                        $"ZReportCount={fmInfo.ZReportCount}, " +
                        $"ZReportMaxCount={fmInfo.ZReportMaxCount}");
                    // Session number 0 is asked for here, and its TerminalId becomes the terminal
                    // id sent with every later receipt.
                    var fmSessionInfo = fmDriver.GetZReportInfo(new GetZReportInfoRequestParams
                    {
                        Number = 0
                    });
                    terminalId = fmSessionInfo.TerminalId;
                    PluginContext.Log.Info($"Current session info: " +
                        $"Number={fmSessionInfo.Number}, " +
                        $"TerminalID={fmSessionInfo.TerminalId}, " +
                        $"OpenDateTime={fmSessionInfo.OpenDateTime}, " +
                        $"CloseDateTime={fmSessionInfo.CloseDateTime}, " +
                        $"FirstReceiptSeq={fmSessionInfo.FirstReceiptSeq}, " +
                        $"LastReceiptSeq={fmSessionInfo.LastReceiptSeq}, " +
                        $"TotalSaleCash={fmSessionInfo.TotalSaleCash}, " +
                        $"TotalSaleCard={fmSessionInfo.TotalSaleCard}, " +
                        $"TotalSaleVAT={fmSessionInfo.TotalSaleVAT}, " +
                        $"TotalSaleCount={fmSessionInfo.TotalSaleCount}, " +
                        $"TotalRefundCash={fmSessionInfo.TotalRefundCash}, " +
                        $"TotalRefundCard={fmSessionInfo.TotalRefundCard}, " +
                        $"TotalRefundVAT={fmSessionInfo.TotalRefundVAT}, " +
                        $"TotalRefundCount={fmSessionInfo.TotalRefundCount}");
                    // The driver is pushed only after both queries succeed, so the catch below
                    // disposes a stack that does not yet hold it.
                    disposables.Push(fmDriver);
                    SetState(State.Started);
                }
                catch (DeviceException ex)
                {
                    // A DeviceException leaves the register Stopped with no driver, and the
                    // exception still reaches the caller.
                    disposables.Dispose();
                    fmDriver = null;
                    SetState(State.Stopped);
                    PluginContext.Log.Error($"Start failed with error: {ex.Message}");
                    throw;
                }
                PluginContext.Log.Info("Start - Ok");
            }
        }

        /// <summary>
        /// The session cache is cleared even when the device is already stopped, so a later Start
        /// always begins by reading the device.
        /// </summary>
        public void Stop()
        {
            lock (gate)
            {
                ResetCachedSession();

                if (state == State.Stopped)
                {
                    return;
                }

                PluginContext.Log.Info("Stop");
                SetState(State.Stopping);

                disposables?.Dispose();
                fmDriver = null;
                SetState(State.Stopped);

                PluginContext.Log.Info("Stop OK");
            }
        }

        /// <summary>
        /// Replaces the settings by stopping the device and building new Settings. Start runs again
        /// only if the device was running before, so a stopped register stays stopped.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            if (newSettings == null)
            {
                throw new ArgumentNullException(nameof(newSettings));
            }

            lock (gate)
            {
                var wasStarted = state == State.Started;

                PluginContext.Log.Info("Setup");
                // Stop takes gate again on this thread. This is allowed because the lock is
                // re-entrant.
                Stop();

                Settings = new Settings((CashRegisterSettings)newSettings);
                if (wasStarted)
                {
                    Start();
                }

                PluginContext.Log.Info("Setup OK");
            }
        }

        public void RemoveDevice()
        {
            PluginContext.Log.Info("Remove Device");

            Stop();
            PluginContext.Log.Info("Remove Device - Ok");
        }

        #endregion

        #region ICashRegister methods

        /// <summary>
        /// Fiscalises and prints one order. Time and 24-hour checks come first, then the receipt is
        /// built from the sales and payments. A stored result for the same order is reused or a new
        /// receipt is sent and stored, and the cheque is printed. The stored record is removed only
        /// after printing succeeds, so a retry after a print failure sends nothing twice.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException(nameof(chequeTask));
            }

            // Both checks run before gate is taken here. Check24hUnsendReceiptExceed takes gate
            // itself, and CheckCurrentDateTime uses its own lock.
            CheckCurrentDateTime(chequeTask.OrderId, chequeTask.OperationTime);
            Check24hUnsendReceiptExceed();

            lock (gate)
            {
                PluginContext.Log.Info("DoCheque");
                CheckStarted();

                // With no card payments the sum is 0, which skips Sum over an empty sequence.
                var cardSum = chequeTask.CardPayments.Any() ? chequeTask.CardPayments.Sum(cardPayment => cardPayment.Sum) : 0m;
                // Cash is capped at what the cards leave unpaid, which keeps change out of the
                // receipt. For example, a result of 100 with 30 by card and 100 cash handed over
                // gives Min(100, 70) = 70.
                var cashSumForReceipt = Math.Min(chequeTask.CashPayment, chequeTask.ResultSum - cardSum);

                var saleItems = chequeTask.Sales
                    .Select(chequeSale =>
                    {
                        // The discount is converted once and added back to get SumWithoutDiscount.
                        // A line with a sum of 90 and a discount of 10 therefore sends converted
                        // 90 plus converted 10, with the discount given separately.
                        var discountSum = MathUtils.MoneyToJson(chequeSale.DiscountSum ?? 0);
                        return new SaleItem
                        {
                            // Количество товара равно Amount
                            Amount = MathUtils.AmountToJson(chequeSale.Amount ?? 0),
                            // Штрихкод
                            Barcode = chequeSale.Code,
                            // Сумма скидки
                            Discount = discountSum,
                            // Наименование
                            Name = chequeSale.Name,
                            // Other зарезервировано
                            Other = 0,
                            // Сумма без учета скидок
                            SumWithoutDiscount = MathUtils.MoneyToJson(chequeSale.Sum ?? 0) + discountSum,
                            // Сумма налога на позицию
                            VatSum = MathUtils.MoneyToJson(MathUtils.GetVatSum(chequeSale))
                        };
                    }).ToArray();

                // ReceiptDateTime is the order's operation time, which CheckCurrentDateTime has
                // already checked against network time.
                var receipt = new SaleReceipt
                {
                    Item = saleItems,
                    ReceiptDateTime = chequeTask.OperationTime,
                    TerminalId = terminalId,
                    ReceivedCard = MathUtils.MoneyToJson(cardSum),
                    ReceivedCash = MathUtils.MoneyToJson(cashSumForReceipt),
                };

                try
                {
                    SendSaleReceiptResponseData receiptResponse;
                    // The lookup is keyed by order id, result sum and refund flag. A record found
                    // here means the receipt was already fiscalised on an earlier try, so the
                    // device is not asked again. The rebuilt response holds only version, terminal
                    // id and sequence, so no fiscal sign line is printed for it.
                    var fiscalizedOrder = storage.TryGetFiscalizedOrder(chequeTask.OrderId, chequeTask.ResultSum, chequeTask.IsRefund);
                    if (fiscalizedOrder != null)
                    {
                        receiptResponse = new SendSaleReceiptResponseData
                        {
                            AppletVersion = fiscalizedOrder.AppletVersion,
                            TerminalId = fiscalizedOrder.TerminalId,
                            ReceiptSeq = fiscalizedOrder.ReceiptSeq,
                        };
                    }
                    else
                    {
                        receiptResponse = SendReceipt(chequeTask, receipt);
                        // Stored right after the device answers and before printing, so a print
                        // failure below leaves this record for the retry to reuse.
                        storage.Insert(
                            chequeTask.OrderId,
                            chequeTask.ResultSum,
                            chequeTask.IsRefund,
                            receiptResponse.AppletVersion,
                            receiptResponse.TerminalId,
                            receiptResponse.ReceiptSeq);
                    }

                    // With an empty or missing QR format there is no link, and PrintCheque adds no
                    // qrcode element.
                    var link = !string.IsNullOrEmpty(Settings.QrCodeFormat?.Value)
                        ? FormatChequeData(Settings.QrCodeFormat.Value, chequeTask, receiptResponse)
                        : string.Empty;
                    PluginContext.Log.Info("Check receipt url: " + link);

                    // The verbatim pattern splits on the two characters backslash and n typed in
                    // the setting, not on real line breaks. Real breaks become spaces in
                    // FormatChequeData.
                    var additionalLines = !string.IsNullOrEmpty(Settings.TextAfterCheque?.Value)
                        ? Settings.TextAfterCheque.Value.Split(new[] { @"\n" }, StringSplitOptions.None)
                            .Select(line => FormatChequeData(line, chequeTask, receiptResponse)).ToArray()
                        : new string[0];

                    PrintCheque(chequeTask, link, additionalLines, receiptResponse);

                    // A prepayment deletes only the record matching its sum and refund flag. Any
                    // other cheque calls the overload keyed by order id alone.
                    if (chequeTask.PrepaymentId != null)
                    {
                        storage.Delete(chequeTask.OrderId, chequeTask.ResultSum, chequeTask.IsRefund);
                    }
                    else
                    {
                        storage.Delete(chequeTask.OrderId);
                    }
                }
                catch (DeviceException ex)
                {
                    PluginContext.Log.Error($"DoCheque failed with error: {ex.Message}");
                    throw;
                }
                PluginContext.Log.Info("DoCheque completed");
                // The returned data comes from the session cache, so it may be up to 100 seconds
                // old unless the cache was reset.
                return GetCashRegisterData();
            }
        }

        /// <summary>
        /// Chooses the refund or sale request by the task's refund flag. Both wrap the same
        /// SaleReceipt, and both responses are SendSaleReceiptResponseData.
        /// </summary>
        private SendSaleReceiptResponseData SendReceipt(ChequeTask chequeTask, SaleReceipt receipt)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException(nameof(chequeTask));
            }

            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }

            if (chequeTask.IsRefund)
            {
                // Создание чека возврата
                var requestParams = new SendRefundReceiptRequestParams
                {
                    Receipt = receipt
                };
                return fmDriver.SendRefundReceipt(requestParams);
            }
            else
            {
                // Создание чека оплаты
                var requestParams = new SendSaleReceiptRequestParams
                {
                    Receipt = receipt,
                };
                return fmDriver.SendSaleReceipt(requestParams);
            }
        }

        /// <summary>
        /// Only the session number and terminal id are filled. All sums and counts are null, and
        /// the number is cast from the device value to int.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            PluginContext.Log.Info("GetCashRegisterData");

            lock (gate)
            {
                CheckStarted();

                try
                {
                    var session = GetOrUpdateCachedSession();
                    PluginContext.Log.Info($"GetCashRegisterData - sessionNumber={session.Number}, " +
                                           $"TerminalId={session.TerminalId}");
                    return new CashRegisterResult(
                        daySum: null,
                        sessionNumber: (int) session.Number,
                        posId: session.TerminalId,
                        currentSessionSum: null,
                        totalSales: null,
                        totalReturns: null,
                        totalChecks: null);
                }
                catch (DeviceException ex)
                {
                    PluginContext.Log.Error($"GetCashRegisterData failed with error: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Closes the session only if it is open, and otherwise just logs that the close was
        /// skipped. Either way it returns fresh register data.
        /// </summary>
        public CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, IViewManager viewManager)
        {
            PluginContext.Log.Info("DoZReport");

            lock (gate)
            {
                CheckStarted();

                try
                {
                    if (GetIsSessionOpen())
                    {
                        var request = new CloseZReportRequestParams
                        {
                            CloseDateTime = DateTime.Now,
                        };

                        // Cleared before the close, so the GetCashRegisterData call after it reads
                        // the closed session from the device.
                        ResetCachedSession();
                        fmDriver.CloseZReport(request);
                    }
                    else
                    {
                        PluginContext.Log.Info("Skipping CloseZReport");
                    }
                }
                catch (DeviceException ex)
                {
                    PluginContext.Log.Error($"DoZReport failed with error: {ex.Message}");
                    throw;
                }
                PluginContext.Log.Info("DoZReport - Ok");
                return GetCashRegisterData();
            }
        }

        /// <summary>
        /// Only the Status field is answered: 1 for an open session, 0 otherwise. If the field is
        /// not asked for, the result keeps its defaults.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields)
        {
            lock (gate)
            {
                PluginContext.Log.Info("GetCashRegisterStatus");
                CheckStarted();

                var result = new CashRegisterStatus();
                foreach (var field in statusFields)
                {
                    if (field == CashRegisterStatusField.Status)
                    {
                        result.SessionStatus = GetIsSessionOpen() ? 1 : 0;
                        // The loop ends at the first Status field, so a repeated entry does not
                        // query the session twice.
                        break;
                    }
                }

                PluginContext.Log.Info("GetCashRegisterStatus - Ok");
                return result;
            }
        }

        /// <summary>
        /// Like DoPayIn, DoPayOut and OpenDrawer, this only logs. Variants that return data still
        /// throw through GetCashRegisterData if the device is not started.
        /// </summary>
        public CashRegisterResult DoXReport(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
        {
            PluginContext.Log.Info("DoXReport");

            PluginContext.Log.Info("DoXReport - Not supported");
            return GetCashRegisterData();
        }

        public void PrintText(string text)
        {
            PluginContext.Log.Info("PrintText");

            PluginContext.Log.Info("PrintText - Not supported");
        }

        public void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
        {
            PluginContext.Log.Info("DoOpenSession");

            lock (gate)
            {
                try
                {
                    CheckStarted();

                    if (GetIsSessionOpen())
                    {
                        PluginContext.Log.Info("Skipping OpenZReport");
                        return;
                    }
                    var request = new OpenZReportRequestParams
                    {
                        OpenDateTime = DateTime.Now,
                    };

                    ResetCachedSession();
                    fmDriver.OpenZReport(request);
                }
                catch (DeviceException ex)
                {
                    PluginContext.Log.Error($"DoOpenSession failed with error: {ex.Message}");
                    throw;
                }
            }
            PluginContext.Log.Info("DoOpenSession - Ok");
        }

        public CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.Info($"DoPayIn sum={sum}");

            PluginContext.Log.Info("DoPayIn -  Not supported");
            return GetCashRegisterData();
        }

        /// <summary>
        /// This calls CheckStarted before logging, outside gate. GetCashRegisterData then checks
        /// the state again under the lock.
        /// </summary>
        public CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager)
        {
            CheckStarted();

            PluginContext.Log.Info($"DoPayOut sum={sum}");

            PluginContext.Log.Info("DoPayOut -  Not supported");
            return GetCashRegisterData();
        }

        public void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
        {
            PluginContext.Log.Info("OpenDrawer");

            PluginContext.Log.Info("OpenDrawer - Not supported");
        }

        public bool IsDrawerOpened()
        {
            PluginContext.Log.Info("IsDrawerOpened");

            PluginContext.Log.Info("IsDrawerOpened - Not supported");
            return false;
        }

        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.Info("GetQueryInfo");

            var result = new QueryInfoResult();

            result.SupportedCommands = supportedCommands;
            result.CapQueryElectronicJournalByLastSession = false;

            PluginContext.Log.Info("GetQueryInfo - Ok");
            return result;
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive command name. Each handler takes gate again,
        /// which the re-entrant lock allows.
        /// </summary>
        public DirectIoResult DirectIo(CommandExecute execute)
        {
            lock (gate)
            {
                CheckStarted();

                if (execute.Name == "GetInfo")
                {
                    return GetInfoDirectIo();
                }
                if (execute.Name == "OpenSessionInFm")
                {
                    return OpenSessionInFmDirectIo();
                }
                if (execute.Name == "CloseSessionInFm")
                {
                    return CloseSessionInFmDirectIo();
                }
                throw new DeviceException(PluginResources.ErrorUnknownDirectIoCommand, execute.Name);
            }
        }

        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            PluginContext.Log.Error("DoBillCheque - not supported");
            throw new DeviceException(PluginResources.ErrorBillNotSupported);
        }

        public void DoCorrection(CorrectionTask task, IViewManager viewManager)
        {
            PluginContext.Log.Error("DoCorrection - not supported");
            throw new DeviceException(PluginResources.ErrorCorrectionNotSupported);
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            PluginContext.Log.Info("CustomerDisplayIdle not supported");
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            PluginContext.Log.Info("CustomerDisplayText not supported");
        }

        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            return new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintQRCode = true,
                CanUseFontSizes = true,
                Font0Width = 42,
                Font1Width = 21,
                Font2Width = 21,
                IsCancellationSupported = false,
                ZeroCashOnClose = true
            };
        }

        #endregion

        #region Private methods

        /// <summary>
        /// A session counts as open only when it has an open time and no close time. Both checks
        /// read the cached info, so the answer can lag the device by up to 100 seconds.
        /// </summary>
        bool GetIsSessionOpen()
        {
            var session = GetOrUpdateCachedSession();

            if (session.OpenDateTime == null)
            {
                PluginContext.Log.Info($"Session is not open");
                return false;
            }

            if (session.CloseDateTime != null)
            {
                PluginContext.Log.Info($"Session is closed");
                return false;
            }

            PluginContext.Log.Info($"Session is open");
            return true;
        }

        /// <summary>
        /// Calls the device when there is no cached info, when the timer has never started, or when
        /// more than 100000 ms (100 seconds) have passed. Otherwise it returns the cached object.
        /// Callers hold gate.
        /// </summary>
        GetZReportInfoResponseData GetOrUpdateCachedSession()
        {
            if (cachedSession == null || !cachedSessionTimer.IsRunning || cachedSessionTimer.ElapsedMilliseconds > 100000)
            {
                cachedSession = fmDriver.GetCurrentZReportInfo();
                cachedSessionTimer.Restart();
            }
            return cachedSession;
        }

        /// <summary>
        /// Only the object is dropped. The timer keeps running, and the null check alone forces the
        /// next read.
        /// </summary>
        void ResetCachedSession()
        {
            cachedSession = null;
        }

        /// <summary>
        /// Passes extra header and footer elements to the host's receipt markup and prints it. If
        /// no receipt printer is found or printing fails it throws, which makes DoCheque fail after
        /// the fiscal record is stored.
        /// </summary>
        void PrintCheque(ChequeTask chequeTask, string link, IEnumerable<string> additionalLines, SendSaleReceiptResponseData receiptResponse)
        {
            var headerLineXmls = new List<XElement>();
            if (!string.IsNullOrEmpty(link))
            {
                headerLineXmls.Add(new XElement("qrcode", link));
            }
            // The QR code, when present, comes before the extra text lines, each of which is
            // printed as an f0 element.
            headerLineXmls.AddRange(additionalLines.Select(line => new XElement("f0", line)));

            var additionalTextXmls = new List<XElement>();
            // Each footer pair is added only when its value is non-empty, so a missing sequence,
            // sign or version leaves out that line alone.
            if (!string.IsNullOrEmpty(receiptResponse.ReceiptSeq))
            {
                additionalTextXmls.Add(new XElement("pair",
                    new XAttribute("left", PluginResources.TemplateFiscalReceiptNumber),
                    new XAttribute("right", receiptResponse.ReceiptSeq)));
            }
            if (!string.IsNullOrEmpty(receiptResponse.FiscalSign))
            {
                additionalTextXmls.Add(new XElement("pair",
                    new XAttribute("left", PluginResources.TemplateFiscalSign),
                    new XAttribute("right", receiptResponse.FiscalSign)));
            }
            if (!string.IsNullOrEmpty(Settings.CashRegisterVersion.Value))
            {
                additionalTextXmls.Add(
                    new XElement("pair",
                        new XAttribute("left", PluginResources.TemplateCashRegisterVersion),
                        new XAttribute("right", Settings.CashRegisterVersion.Value)));
            }

            var chequeExtensions = new CashRegisterChequeExtensions(additionalTextXmls, headerLineXmls);
            var receiptChequeMarkup = PluginContext.Operations.GetReceiptMarkup(
                chequeTask, chequeExtensions, PluginContext.Operations.GetCashRegisterInfoById(DeviceId));
            var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);

            if (printer == null
                || !PluginContext.Operations.Print(printer, receiptChequeMarkup, checkCanPrint: true))
            {
                PluginContext.Log.InfoFormat("Receipt cheque wasn't printed for order Id = {0}", chequeTask.OrderId);
                throw new DeviceException(PluginResources.ErrorReceiptChequePrinterNotFound);
            }
        }

        /// <summary>
        /// Replaces every whitespace character with a space, then fills the placeholders. {code}
        /// becomes the operation time as 14 invariant digits, yyyyMMddHHmmss. Placeholders are
        /// case-sensitive, and unknown ones stay as typed.
        /// </summary>
        private static string FormatChequeData(string line, ChequeTask chequeTask, SendSaleReceiptResponseData saleResponse)
        {
            return new string(line.Select(c => char.IsWhiteSpace(c) ? ' ' : c).ToArray())
                .Replace("{terminalId}", saleResponse.TerminalId)
                .Replace("{receiptSeq}", saleResponse.ReceiptSeq)
                .Replace("{code}", chequeTask.OperationTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        }

        #endregion

        #region Специальные методы, которые нужны для реализации

        /// <summary>
        /// Blocks a new cheque if the oldest receipt held in the module is more than 24 hours old.
        /// When the device is not started the check is skipped.
        /// </summary>
        void Check24hUnsendReceiptExceed()
        {
            PluginContext.Log.Info("Check24hUnsendReceiptExceed start");

            if (fmDriver == null)
            {
                return;
            }

            lock (gate)
            {
                try
                {
                    // With a ReceiptCount of zero, no receipt is read and the check passes.
                    var fmInfo = fmDriver.GetInfo();
                    if (fmInfo.ReceiptCount > 0)
                    {
                        PluginContext.Log.Info($"Check24hUnsendReceiptExceed ReceiptCount={fmInfo.ReceiptCount}");

                        // Receipt number 1 is taken as the oldest held receipt, so its transaction
                        // time decides the 24-hour limit.
                        var firstReceiptInfo = fmDriver.GetReceiptInfo(new GetReceiptInfoRequestParams
                        {
                            Number = 1
                        });
                        PluginContext.Log.Info($"Check24hUnsendReceiptExceed firstReceiptInfo: " +
                            $"TransactionTime={firstReceiptInfo.TransactionTime}, " +
                            $"Number={firstReceiptInfo.Number}, " +
                            $"Count={firstReceiptInfo.Count}");

                        // The transaction time must match DateTimeFormat exactly. A parse failure
                        // lands in the general catch and is rethrown as the 24-hour error.
                        if (DateTime.Now.Subtract(DateTime.ParseExact(firstReceiptInfo.TransactionTime, DateTimeFormat, 
                            CultureInfo.InvariantCulture)).TotalHours > 24)
                        {
                            throw new DeviceException(PluginResources.Error24hReceiptExceed);
                        }
                    }
                }
                catch (DeviceException ex)
                {
                    if (ex.InternalErrorCode == 0x9006 || ex.InternalErrorCode == 0x9007)
                    {
                        // Skipping on error when no receipts are available
                        return;
                    }
                    // The 24-hour error thrown above also passes through this handler, where it is
                    // logged and rethrown unchanged.
                    PluginContext.Log.Error($"Get24hUnsendReceiptExceed failed with DeviceException: {ex.Message}");
                    throw;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Get24hUnsendReceiptExceed failed with Exception: {ex.Message}");
                    throw new DeviceException(PluginResources.Error24hReceiptExceed, ex);
                }
                PluginContext.Log.Info("Check24hUnsendReceiptExceed Ok");
            }
        }

        /// <summary>
        /// Rejects an order whose operation time lies outside the window around estimated network
        /// time. If no network time has been obtained yet, one synchronous query is made, and if
        /// that fails the cheque is refused.
        /// </summary>
        void CheckCurrentDateTime(Guid orderId, DateTime orderOperationTime)
        {
            lock (cachedTimeSyncObj)
            {
                if (!cachedNetworkTime.HasValue)
                {
                    // A single try with no retry, so a cheque does not wait for the background
                    // retry loop.
                    TrySetCachedNetworkTime(false);
                }

                if (!cachedNetworkTime.HasValue)
                {
                    PluginContext.Log.ErrorFormat("Failed to request network time.");
                    throw new DeviceException(string.Format(PluginResources.RequestNetworkTimeErrorFormat));
                }

                // Estimated now is the stored network time plus the time measured since it was
                // taken. For example, a time taken 3 minutes ago at 12:00 gives 12:03, and
                // operation times from 11:53 to 12:13 pass.
                var now = cachedNetworkTime + cachedNetworkTimer.Elapsed;
                if (orderOperationTime < now - rangeTime || orderOperationTime > now + rangeTime)
                {
                    PluginContext.Log.ErrorFormat("Incorrect close order time. OrderId = {0}", orderId);
                    throw new DeviceException(string.Format(PluginResources.IncorrectDateTimeErrorFormat, orderOperationTime, now));
                }
            }
        }

        /// <summary>
        /// Stores the first network time obtained and never replaces it. When no server answers and
        /// a repeat is asked for, it schedules itself again after one minute, and the rescheduled
        /// call uses the default, so the retries continue until one succeeds.
        /// </summary>
        void TrySetCachedNetworkTime(bool repeatIfRequired = true)
        {
            lock (cachedTimeSyncObj)
            {
                // Because of this check, a late background retry does nothing once
                // CheckCurrentDateTime has already set the time.
                if (cachedNetworkTime.HasValue)
                {
                    return;
                }

                var time = TryGetNetworkTime();
                if (time.HasValue)
                {
                    cachedNetworkTime = time;
                    cachedNetworkTimer.Restart();

                    return;
                }
            }

            if (repeatIfRequired)
            {
                // The delay is scheduled outside the lock, so other callers are not held for the
                // minute.
                Task.Delay(oneMinute).ContinueWith(_ => TrySetCachedNetworkTime());
            }
        }

        /// <summary>
        /// The environment variable NTP_SERVERS (comma-separated hosts), when set, replaces the built-in list.
        /// </summary>
        static readonly List<string> NtpServers = Environment.GetEnvironmentVariable("NTP_SERVERS")?.Split(',').ToList() ?? new List<string>
        {
            "94.158.54.52",
            "217.29.116.1",
            "217.29.116.2",
            "91.203.172.2"
        };

        /// <summary>
        /// Servers are tried in list order. Select is lazy and FirstOrDefault stops at the first
        /// non-null time, so later servers are not asked once one answers.
        /// </summary>
        static DateTime? TryGetNetworkTime()
        {
            return NtpServers.Select(TryGetNetworkTime).FirstOrDefault(now => now != null);
        }

        /// <summary>
        /// Sends one client request over UDP and converts the reply's transmit timestamp to local
        /// time. Any failure, including DNS, timeout or an address of the wrong family, is logged
        /// and gives null.
        /// </summary>
        static DateTime? TryGetNetworkTime(string ntpServer)
        {
            try
            {
                var ntpData = new byte[48];
                ntpData[0] = 0x1B; //LeapIndicator = 0 (no warning), VersionNum = 3, Mode = 3 (Client Mode)

                // The first resolved address is used, on the standard NTP port 123.
                var endPoint = new IPEndPoint(Dns.GetHostEntry(ntpServer).AddressList[0], 123);

                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(endPoint);
                    // Bounds the wait for each server at 3 seconds, which also caps how long
                    // CheckCurrentDateTime blocks per server.
                    socket.ReceiveTimeout = 3000;

                    socket.Send(ntpData);
                    socket.Receive(ntpData);
                    socket.Close();
                }

                ulong intPart = BitConverter.ToUInt32(ntpData, 40); //Offset to get TransmitTimestamp 
                ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

                // NTP fields are big-endian, while BitConverter reads in the machine's byte order,
                // so both halves are swapped.
                intPart = SwapEndianness(intPart);
                fractPart = SwapEndianness(fractPart);

                // Whole seconds become milliseconds, and the 32-bit fraction is scaled by 1000 /
                // 2^32. For example, a fraction of 0x80000000 adds 500 ms.
                var milliseconds = intPart * 1000 + fractPart * 1000 / 0x100000000L;
                var networkDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)milliseconds);

                // The NTP era starts at 1900 UTC. The result is converted to local time to compare
                // with order operation times.
                return networkDateTime.ToLocalTime();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Failed to request the Internet time from " + ntpServer + " : " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reverses the byte order of the low 32 bits, and higher bits are ignored. For example,
        /// 0x11223344 becomes 0x44332211.
        /// </summary>
        static uint SwapEndianness(ulong x)
        {
            return (uint) (((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }

        #endregion
    }
}
