/*
 * Checks the register's life cycle and its operations other than cheques against a Rig whose
 * module requests can be read back. It covers Start, Stop, Setup and RemoveDevice with the state
 * and comment each reports, opening and closing shifts, status and data queries, the three
 * DirectIo commands, and operations that are only logged or refused. Calls made before Start must
 * throw DeviceNotStartedException without reaching the module, and an error from the module must
 * reach the caller with the module's own code.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using FiscalModule;
using Xunit;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Tests
{
    public class RegisterTests
    {
        /// <summary>
        /// Only the Status field is requested, which is enough for SessionStatus: 1 while a shift
        /// is open and 0 otherwise.
        /// </summary>
        private static readonly CashRegisterStatusField[] Status = { CashRegisterStatusField.Status };

        [Fact]
        public void StartStopRemove_ReportStateAndDriverParameters()
        {
            using (var rig = new Rig())
            {
                var info = rig.Register.GetDeviceInfo();
                // A started register reports "Device started", and the default settings give a
                // Font0Width of 42.
                Assert.Equal((State.Started, "Device started"), (info.State, info.Comment));
                Assert.Equal(42, rig.Register.GetCashRegisterDriverParameters().Font0Width);
                Assert.False(rig.Register.GetCashRegisterDriverParameters().IsCancellationSupported);

                rig.Register.Stop();
                Assert.Equal((State.Stopped, "Device stopped"), (rig.Register.GetDeviceInfo().State, rig.Register.GetDeviceInfo().Comment));
                rig.Register.Start();
                // RemoveDevice on a started register must leave it Stopped.
                rig.Register.RemoveDevice();
                Assert.Equal(State.Stopped, rig.Register.GetDeviceInfo().State);
            }
        }

        [Theory]
        [InlineData("not a url")]
        [InlineData("http://127.0.0.1:1/rpc/api/")]
        public void Start_WithBadUrlOrNoModule_ThrowsAndStaysStopped(string url)
        {
            using (var rig = new Rig(start: false))
            {
                rig.Register.Setup(Rig.Settings(url));

                Assert.Throws<DeviceException>(() => rig.Register.Start());
                Assert.Equal(State.Stopped, rig.Register.GetDeviceInfo().State);
            }
        }

        [Fact]
        public void Setup_RestartsStartedDevice_LeavesStoppedOneStopped()
        {
            using (var rig = new Rig())
            using (var other = new Rig(start: false))
            {
                // Setup on a started register restarts it with the new address; the other rig's
                // register is never started, so the GetInfo recorded there can only come from this
                // restart.
                rig.Register.Setup(Rig.Settings(other.Url));
                Assert.Equal(State.Started, rig.Register.GetDeviceInfo().State);
                Assert.NotEmpty(other.Sent("Api.GetInfo"));

                rig.Register.Stop();
                // A stopped register takes the new settings, but Setup does not start it.
                rig.Register.Setup(Rig.Settings(rig.Url));
                Assert.Equal(State.Stopped, rig.Register.GetDeviceInfo().State);
            }
        }

        [Fact]
        public void OpenSession_OpensShiftOnce()
        {
            using (var rig = new Rig())
            {
                rig.Register.DoOpenSession("Cashier", null, null);
                // The second call finds the shift already open and sends nothing.
                rig.Register.DoOpenSession("Cashier", null, null);

                Assert.Single(rig.Sent("Api.OpenZReport"));
                Assert.Equal(1, rig.Register.GetCashRegisterStatus(Status).SessionStatus);
            }
        }

        [Fact]
        public void ZReport_ClosesOpenShift_SkipsWhenClosed()
        {
            using (var rig = new Rig())
            {
                rig.Register.DoOpenSession("Cashier", null, null);

                Assert.Equal(1, rig.Register.DoZReport("Cashier", null, false, null).SessionNumber);
                // With the shift already closed, the second Z-report sends no CloseZReport.
                rig.Register.DoZReport("Cashier", null, false, null);

                Assert.Single(rig.Sent("Api.CloseZReport"));
                Assert.Equal(0, rig.Register.GetCashRegisterStatus(Status).SessionStatus);
            }
        }

        [Fact]
        public void DataAndStatus_ReportShiftNumberTerminalAndState()
        {
            using (var rig = new Rig())
            {
                Assert.Equal(0, rig.Register.GetCashRegisterStatus(Status).SessionStatus);
                var data = rig.Register.GetCashRegisterData();
                // A fresh module has shift number 0 and reports its terminal id as the PosId.
                Assert.Equal((0, FiscalModuleServer.TerminalId), (data.SessionNumber, data.PosId));
            }
        }

        [Fact]
        public void DirectIo_RunsTheThreeQueryInfoCommands_RefusesOthers()
        {
            using (var rig = new Rig())
            {
                // The commands must be listed in exactly this order.
                Assert.Equal(new[] { "GetInfo", "OpenSessionInFm", "CloseSessionInFm" },
                    rig.Register.GetQueryInfo().SupportedCommands.Select(command => command.Name));

                rig.Register.DirectIo(new CommandExecute("OpenSessionInFm"));
                Assert.Equal(1, rig.Register.GetCashRegisterStatus(Status).SessionStatus);
                var lines = rig.Register.DirectIo(new CommandExecute("GetInfo")).Document.Lines;
                Assert.Contains("Terminal ID: " + FiscalModuleServer.TerminalId, lines);
                Assert.Contains("Number: 1", lines);
                Assert.Contains("Sales: 0", lines);
                // No receipt has been made yet, so GetInfo prints no first-receipt line.
                Assert.DoesNotContain(lines, line => line.StartsWith("First receipt"));
                rig.Register.DirectIo(new CommandExecute("CloseSessionInFm"));
                Assert.Equal(0, rig.Register.GetCashRegisterStatus(Status).SessionStatus);

                var error = Assert.Throws<DeviceException>(() => rig.Register.DirectIo(new CommandExecute("Reboot")));
                // An unknown command is refused, and its name appears in the message.
                Assert.Contains("Reboot", error.Message);
            }
        }

        [Fact]
        public void UnsupportedOperations_AreLogged_BillAndCorrectionRefused()
        {
            using (var rig = new Rig())
            {
                Assert.Throws<DeviceException>(() => rig.Register.DoBillCheque(new BillTask(), null));
                Assert.Throws<DeviceException>(() => rig.Register.DoCorrection(new CorrectionTask(), null));
                // X-report, pay-in and pay-out do nothing and report session number 0, while bill
                // and correction cheques throw.
                Assert.Equal(0, rig.Register.DoXReport("Cashier", null, null).SessionNumber);
                Assert.Equal(0, rig.Register.DoPayIn(10m, null, null).SessionNumber);
                Assert.Equal(0, rig.Register.DoPayOut(10m, null, null).SessionNumber);
                Assert.False(rig.Register.IsDrawerOpened());
                rig.Register.PrintText("text");
                rig.Register.OpenDrawer("Cashier", null, null);
                rig.Register.CustomerDisplayText(new CustomerDisplayTextTask());
                rig.Register.CustomerDisplayIdle(TimeSpan.Zero);
                // PrintText only writes a "Not supported" line to the log.
                Assert.Contains(PluginContext.Log.Lines, line => line.Contains("PrintText - Not supported"));
            }
        }

        [Fact]
        public void CallsBeforeStart_ThrowDeviceNotStarted()
        {
            using (var rig = new Rig(start: false))
            {
                Assert.Throws<DeviceNotStartedException>(() => rig.Register.DoCheque(Rig.Cheque(10m), null));
                Assert.Throws<DeviceNotStartedException>(() => rig.Register.DoOpenSession("Cashier", null, null));
                Assert.Throws<DeviceNotStartedException>(() => rig.Register.GetCashRegisterData());
                Assert.Throws<DeviceNotStartedException>(() => rig.Register.DirectIo(new CommandExecute("GetInfo")));
                // No request may reach the module before Start.
                Assert.Empty(rig.Module.Requests);
            }
        }

        [Fact]
        public void ModuleError_ReachesCallerWithModuleCode()
        {
            using (var rig = new Rig())
            {
                rig.Register.DirectIo(new CommandExecute("OpenSessionInFm"));

                // Opening a shift that is already open makes the module fail, and its error code
                // must come through as InternalErrorCode.
                var error = Assert.Throws<DeviceException>(() => rig.Register.DirectIo(new CommandExecute("OpenSessionInFm")));
                Assert.Equal(FiscalModuleServer.ZReportOpenCode, error.InternalErrorCode);
            }
        }
    }
}
