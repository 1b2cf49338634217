/*
 * Builds the plugin's default device settings once and creates a UzCashRegister for each
 * configured device. The settings list is gathered by reflection from the private static setting
 * fields of Settings. These are joined by a line-width setting, a single-choice OFD protocol
 * option and empty payment and tax lists. The factory is a MarshalByRefObject whose lifetime lease
 * is disabled, so the host can hold it across boundaries for as long as it is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Resources;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;


namespace Brarovo.Front.Api.UzFiscalModuleSicNt
{
    internal sealed class PluginFactory : MarshalByRefObject, ICashRegisterFactory
    {
        /// <summary>
        /// Указывает, что объект должен существовать вечно,
        /// пока SW доступно. 
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public PluginFactory()
        {
            // Computed once in the constructor, so every caller of DefaultDeviceSettings gets the
            // same instance.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        /// <summary>
        /// Имя модели ККМ.
        /// </summary>
        public string CodeName => PluginResources.CashRegisterName;

        /// <summary>
        /// Настройки "по умолчанию",
        /// по ним пользователь определяет параметры подключения ККМ.
        /// </summary>
        public DeviceSettings DefaultDeviceSettings { get; }
        private DeviceSettings InitDefaultDeviceSettings()
        {
            // The default width of 42 characters must stay within the allowed range of 10 to 100.
            const int defaultLineWidth = 42;
            const int maximumLineWidth = 100;
            const int minimumLineWidth = 10;

            return new CashRegisterSettings
            {
                Code = CodeName,
                Settings = (from setting in typeof(Settings)
                        .GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                    select (DeviceSetting)setting.GetValue(null)).ToList(),
                Font0Width = new DeviceNumberSetting
                {
                    Name = "Font0Width",
                    Value = defaultLineWidth,
                    Label = PluginResources.LineWidth,
                    MaxValue = maximumLineWidth,
                    MinValue = minimumLineWidth,
                    SettingKind = DeviceNumberSettingKind.Integer,
                },
                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = PluginResources.OfdProtocolVersion,
                    Values = new  List<DeviceCustomEnumSettingValue> {
                        new DeviceCustomEnumSettingValue()
                        {
                            // The only offered value has an empty name and is the default.
                            Name = "",
                            IsDefault = true,
                            Label = PluginResources.NoFfd
                        }
                    }
                },
                FiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType>(),
                FiscalRegisterTaxItems = new List<FiscalRegisterTaxItem>()
            };
        }

        /// <summary>
        /// Этот метод вызывается для получения реализации ICashRegister,
        /// ассоциированной с этим подключаемым модулем.
        /// deviceId - Значение, определяющее конкретное устройство фискализации.
        /// </summary>
        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null)
            {
                // deviceId is passed on unchecked, but settings is required.
                throw new ArgumentNullException(nameof(settings));
            }
            return new UzCashRegister(deviceId, settings);
        }
    }
}
