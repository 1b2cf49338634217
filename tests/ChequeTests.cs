/*
 * Drives whole cheques through a started register and checks three things: the requests the fiscal
 * module recorded, read back by method name through rig.Sent; the lines the printer received; and
 * the order records left in DataStorage. Most tests get a shift through OpenShift and dispose the
 * Rig at the end. The first test builds its own Rig so that its settings, with a custom
 * after-cheque text, are applied before Start. The last two tests also call FmDriver directly, one
 * to put an old receipt into the module and one against a bare HttpListener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Resources;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Storage;
using Xunit;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Tests
{
    public class ChequeTests
    {
        /// <summary>
        /// Builds a new DataStorage over the plugin's storage directory on each call, so each check
        /// reads the records the register left there.
        /// </summary>
        private static DataStorage Storage() => new DataStorage(PluginContext.Integration.GetDataStorageDirectoryPath());

        /// <summary>
        /// The last printed receipt as a list of lines; the assertions expect the QR line first and
        /// the fiscal sign, when there is one, last.
        /// </summary>
        private static IReadOnlyList<string> LastReceipt() => PluginContext.Operations.Printer.Receipts.Last();

        /// <summary>
        /// Returns a started register with an open shift; the caller owns the rig and disposes it.
        /// </summary>
        private static Rig OpenShift()
        {
            var rig = new Rig();
            rig.Register.DoOpenSession("Cashier", null, null);
            return rig;
        }

        [Fact]
        public void Sale_SendsItemsAndPayments_PrintsQrLinkTextAndSign_RemovesRecord()
        {
            using (var rig = new Rig(start: false))
            {
                // The verbatim string holds a backslash and an n, not a line break, yet the
                // receipt must show two lines, and {receiptSeq} must become 1 for the first sale.
                rig.Register.Setup(Rig.Settings(rig.Url, @"Thank you\nSeq {receiptSeq}"));
                rig.Register.Start();
                rig.Register.DoOpenSession("Cashier", null, null);
                var cheque = Rig.Cheque(10000m, 2500m);
                cheque.Sales[0].Amount = 2;
                cheque.Sales[1].Amount = 1.5m;
                cheque.Sales[1].DiscountSum = 500m;
                cheque.Sales[1].Code = "4780001";
                cheque.CardPayments.Add(new ChequeCardPayment { Sum = 5000m });
                cheque.CashPayment = 10000m;

                var result = rig.Register.DoCheque(cheque, null);

                var receipt = (Dictionary<string, object>)rig.Sent("Api.SendSaleReceipt").Single()["Receipt"];
                var items = ((IEnumerable)receipt["Items"]).Cast<Dictionary<string, object>>()
                    .Select(item => new[] { "Amount", "Price", "Discount", "VAT" }.Select(key => Convert.ToInt64(item[key])))
                    .ToList();
                // Quantities go out in thousandths and money in hundredths: 2 becomes 2000 and 1.5
                // becomes 1500; 107143 is 10000 × 12 / 112 × 100 rounded, as 26786 is for 2500;
                // the second Price, 300000, is 2500 plus the 500 discount.
                Assert.Equal(new long[] { 2000, 1000000, 0, 107143 }, items[0]);
                Assert.Equal(new long[] { 1500, 300000, 50000, 26786 }, items[1]);
                Assert.Equal(500000L, Convert.ToInt64(receipt["ReceivedCard"]));
                // The cheque hands over 10000 in cash against 12500 due, of which 5000 is paid by
                // card, so cash is sent as 7500 and the 2500 change is left out.
                Assert.Equal(750000L, Convert.ToInt64(receipt["ReceivedCash"]));
                Assert.Equal("UZ000000000001", receipt["TerminalId"]);

                var printed = LastReceipt();
                // The QR text follows the default format with the terminal id, receipt number 1
                // and the operation time as yyyyMMddHHmmss.
                Assert.Equal("[QR] https://ofd.soliq.uz/check?t=UZ000000000001&r=1&c=" + cheque.OperationTime.ToString("yyyyMMddHHmmss"), printed[0]);
                Assert.Equal(new[] { "Thank you", "Seq 1" }, printed.Skip(1).Take(2));
                Assert.Contains("Receipt number: 1", printed);
                Assert.Matches(@"^Fiscal sign: \d{12}$", printed.Last());
                Assert.Equal(1, result.SessionNumber);
                // A cheque that printed fully leaves no record for its order and sum.
                Assert.Null(Storage().TryGetFiscalizedOrder(cheque.OrderId, cheque.ResultSum, false));
            }
        }

        [Fact]
        public void UnderThaiCulture_ShiftAndChequeTimesAndQrCodeGoOutGregorianWithColons()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, whose years run 543 ahead, so a time
            // formatted with the current culture would fail the parse below or fall outside its
            // one-minute window.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                using (var rig = OpenShift())
                {
                    var cheque = Rig.Cheque(100m);
                    rig.Register.DoCheque(cheque, null);
                    rig.Register.DoZReport("Cashier", null, false, null);

                    var times = new[]
                    {
                        rig.Sent("Api.OpenZReport").Single()["Time"],
                        ((Dictionary<string, object>)rig.Sent("Api.SendSaleReceipt").Single()["Receipt"])["Time"],
                        rig.Sent("Api.CloseZReport").Single()["Time"]
                    };
                    Assert.All(times, time => Assert.InRange(DateTime.ParseExact((string)time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        DateTime.Now.AddMinutes(-1), DateTime.Now));
                    Assert.EndsWith("&c=" + cheque.OperationTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), LastReceipt()[0]);
                }
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave the Thai culture
                // on this thread for later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Refund_IsSentAsRefund()
        {
            using (var rig = OpenShift())
            {
                var cheque = Rig.Cheque(300m);
                cheque.IsRefund = true;

                rig.Register.DoCheque(cheque, null);

                Assert.Single(rig.Sent("Api.SendRefundReceipt"));
                Assert.Empty(rig.Sent("Api.SendSaleReceipt"));
                // The module's counters, read through the GetInfo command, must show the refund.
                Assert.Contains("Refunds: 1", rig.Register.DirectIo(new CommandExecute("GetInfo")).Document.Lines);
            }
        }

        [Fact]
        public void PrintFailure_KeepsRecord_RetryPrintsStoredAnswerWithoutSendingAgain()
        {
            using (var rig = OpenShift())
            {
                var cheque = Rig.Cheque(100m);
                // With the printer off, the module has already accepted the cheque when printing
                // fails, so the record with receipt number "1" must stay for the retry.
                PluginContext.Operations.Printer.IsOn = false;

                Assert.Throws<DeviceException>(() => rig.Register.DoCheque(cheque, null));
                Assert.Equal("1", Storage().TryGetFiscalizedOrder(cheque.OrderId, 100m, false).ReceiptSeq);

                PluginContext.Operations.Printer.IsOn = true;
                // Retrying the same cheque must reuse the stored answer: no second send, the same
                // receipt number, no fiscal sign line, and the record is removed afterwards.
                rig.Register.DoCheque(cheque, null);

                Assert.Single(rig.Sent("Api.SendSaleReceipt"));
                Assert.Contains("Receipt number: 1", LastReceipt());
                Assert.DoesNotContain(LastReceipt(), line => line.StartsWith("Fiscal sign"));
                Assert.Null(Storage().TryGetFiscalizedOrder(cheque.OrderId, 100m, false));
            }
        }

        [Fact]
        public void Prepayment_DeletesOnlyItsOwnRecord_FinalChequeDeletesTheOrder()
        {
            using (var rig = OpenShift())
            {
                var prepayment = Rig.Cheque(40m);
                prepayment.PrepaymentId = Guid.NewGuid();
                // A second record for the same order with sum 60 is stored first; the prepayment
                // of 40 must delete only its own record, and the final cheque of 100 then deletes
                // the 60 one too.
                Storage().Insert(prepayment.OrderId, 60m, false, "0300", "UZ000000000001", "9");

                rig.Register.DoCheque(prepayment, null);
                Assert.Null(Storage().TryGetFiscalizedOrder(prepayment.OrderId, 40m, false));
                Assert.NotNull(Storage().TryGetFiscalizedOrder(prepayment.OrderId, 60m, false));

                var final = Rig.Cheque(100m);
                final.OrderId = prepayment.OrderId;
                rig.Register.DoCheque(final, null);
                Assert.Null(Storage().TryGetFiscalizedOrder(prepayment.OrderId, 60m, false));
            }
        }

        [Fact]
        public void ChequeTime_MoreThanTenMinutesFromNetworkTime_IsRefused()
        {
            using (var rig = OpenShift())
            {
                var cheque = Rig.Cheque(100m);
                // Eleven minutes back is just past the ten-minute limit, and the cheque must be
                // refused before anything is sent.
                cheque.OperationTime = DateTime.Now.AddMinutes(-11);

                Assert.Throws<DeviceException>(() => rig.Register.DoCheque(cheque, null));
                Assert.Empty(rig.Sent("Api.SendSaleReceipt"));
            }
        }

        [Theory]
        [InlineData(-25)]
        [InlineData(null)]
        public void HeldReceiptOlderThan24HoursOrWithUnreadableTime_RefusesNextCheque(int? hours)
        {
            using (var rig = OpenShift())
            {
                // Puts a receipt dated 25 hours back, or with no date, straight into the module
                // without going through the register; the next cheque must then be refused with
                // the 24-hour error, and nothing more is sent.
                new FmDriver(rig.Url).SendSaleReceipt(new SendSaleReceiptRequestParams
                {
                    Receipt = new SaleReceipt { ReceiptDateTime = hours == null ? (DateTime?)null : DateTime.Now.AddHours(hours.Value), Item = new SaleItem[0] }
                });

                var error = Assert.Throws<DeviceException>(() => rig.Register.DoCheque(Rig.Cheque(100m), null));
                Assert.Equal(PluginResources.Error24hReceiptExceed, error.Message);
                Assert.Single(rig.Sent("Api.SendSaleReceipt"));
            }
        }

        [Theory]
        [InlineData("", nameof(PluginResources.ErrorEmptyResponse))]
        [InlineData("null", nameof(PluginResources.ErrorWrongResponse))]
        public void EmptyOrNullReply_IsDeviceError(string reply, string message)
        {
            var url = Rig.FreeUrl();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Answers exactly one request with the raw body: an empty body must give the
                // empty-response error, and the literal null must give the wrong-response error.
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                var error = Assert.Throws<DeviceException>(() => new FmDriver(url).GetInfo());
                // The message is looked up by resource name because attribute arguments must be
                // constants, and the resource values are not.
                Assert.Equal(PluginResources.ResourceManager.GetString(message), error.Message);
            }
        }
    }
}
