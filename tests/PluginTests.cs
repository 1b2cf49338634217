/*
 * Checks the plugin's entry points without a running register: constructing the plugin, the
 * factory's code name and default settings, and creating a register from settings.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Xunit;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Load_LicenceRefused_WarnsAndStaysUsable()
        {
            var plugin = new UzFiscalModuleSicNtPlugin();

            // Here the licence is refused, which must only log a warning; a second Dispose must
            // not throw.
            Assert.Contains(PluginContext.Log.Lines, line => line.StartsWith("WARN") && line.Contains("registration refused"));
            plugin.Dispose();
            plugin.Dispose();
        }

        [Fact]
        public void Factory_GivesModelNameAndDefaultSettings()
        {
            var factory = new PluginFactory();
            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;

            Assert.Equal("UzFiscalModuleSicNt", factory.CodeName);
            Assert.Equal(factory.CodeName, settings.Code);
            Assert.Equal(new[] { "DeviceUrl", "QrCodeFormat", "TextAfterCheque", "CashRegisterVersion" },
                settings.Settings.Select(setting => setting.Name));
            // The expected defaults are a module address without a trailing slash and a QR format
            // with the {terminalId}, {receiptSeq} and {code} placeholders.
            Assert.Equal("http://127.0.0.1:3448/rpc/api", ((DeviceStringSetting)settings.Settings[0]).Value);
            Assert.Equal("https://ofd.soliq.uz/check?t={terminalId}&r={receiptSeq}&c={code}", ((DeviceStringSetting)settings.Settings[1]).Value);
            Assert.All(settings.Settings, setting => Assert.False(string.IsNullOrEmpty(setting.Label)));
            Assert.Equal(42m, settings.Font0Width.Value);
            Assert.Equal(10m, settings.Font0Width.MinValue);
            Assert.Equal(100m, settings.Font0Width.MaxValue);
            // The default OFD protocol version is the entry with an empty name.
            Assert.Equal("", settings.OfdProtocolVersion.Values.Single(value => value.IsDefault).Name);
        }

        [Fact]
        public void Create_MakesStoppedRegister_AndRefusesNullSettings()
        {
            var factory = new PluginFactory();
            var deviceId = Guid.NewGuid();

            var register = factory.Create(deviceId, Rig.Settings(Rig.FreeUrl()));

            Assert.Equal(deviceId, register.DeviceId);
            // A newly created register is Stopped, and null settings are refused with
            // ArgumentNullException.
            Assert.Equal(State.Stopped, register.GetDeviceInfo().State);
            Assert.Throws<ArgumentNullException>(() => factory.Create(deviceId, null));
        }
    }
}
