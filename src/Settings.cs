/*
 * Typed read access to one device's CashRegisterSettings. Four private static fields define the
 * plugin-specific string settings with their names, labels and default values. PluginFactory
 * collects these fields by reflection into the default settings list. The public properties then
 * look up the stored setting by the same name, so a field's Name must not change without matching
 * saved settings.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Resources;
// ReSharper disable CA1502
namespace Brarovo.Front.Api.UzFiscalModuleSicNt
{
    public sealed class Settings 
    {
        private readonly CashRegisterSettings cashRegisterSettings;
        /// <summary>
        /// Конструктор, принимающий все настройки устройства, связанные с кассовым плагином.
        /// </summary>
        /// <param name="cashRegisterSettings">настройки устройства</param>
        public Settings(CashRegisterSettings cashRegisterSettings)
        {
            this.cashRegisterSettings = cashRegisterSettings;
        }

        #region Settings

        public CashRegisterSettings CashRegisterSettings => cashRegisterSettings;
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            // Returns null when no setting has that name, and throws InvalidCastException when the
            // named setting is not of type T.
            return (T)cashRegisterSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }

        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentItems => cashRegisterSettings.FiscalRegisterPaymentTypes;

        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems => cashRegisterSettings.FiscalRegisterTaxItems;

        public DeviceCustomEnumSetting OfdProtocolVersion => cashRegisterSettings.OfdProtocolVersion;

        public DeviceNumberSetting Font0Width => cashRegisterSettings.Font0Width;
        /// <summary>
        /// Used both as the factory default and as the key for the DeviceUrl lookup.
        /// </summary>
        private static readonly DeviceStringSetting DeviceUrlSetting = new DeviceStringSetting()
        {
            Name = "DeviceUrl",
            Label = PluginResources.DeviceUrlSetting,
            Value = "http://127.0.0.1:3448/rpc/api"
        };

        /// <summary>
        /// Holds a template with placeholders in braces; the code that fills them is elsewhere.
        /// </summary>
        private static readonly DeviceStringSetting QrCodeFormatSetting = new DeviceStringSetting()
        {
            Name = "QrCodeFormat",
            Label = PluginResources.QrCodeFormatSetting,
            Value = "https://ofd.soliq.uz/check?t={terminalId}&r={receiptSeq}&c={code}"
        };
        public DeviceStringSetting DeviceUrl => GetSetting<DeviceStringSetting>(DeviceUrlSetting.Name);

        public DeviceStringSetting QrCodeFormat => GetSetting<DeviceStringSetting>(QrCodeFormatSetting.Name);

        /// <summary>
        /// Defaults to an empty string.
        /// </summary>
        private static readonly DeviceStringSetting TextAfterChequeSetting = new DeviceStringSetting
        {
            Name = "TextAfterCheque",
            Label = PluginResources.TextAfterChequeFormatSetting,
            Value = ""
        };
        public DeviceStringSetting TextAfterCheque => GetSetting<DeviceStringSetting>(TextAfterChequeSetting.Name);

        /// <summary>
        /// Defaults to an empty string.
        /// </summary>
        private static readonly DeviceStringSetting CashRegisterVersionSetting = new DeviceStringSetting
        {
            Name = "CashRegisterVersion",
            Label = PluginResources.CashRegisterVersionSettingText,
            Value = "",
        };
        public DeviceStringSetting CashRegisterVersion => GetSetting<DeviceStringSetting>(CashRegisterVersionSetting.Name);
        #endregion
    }
}
