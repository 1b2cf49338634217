using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Resources
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [DebuggerNonUserCode]
    internal class PluginResources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal PluginResources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Brarovo.Front.Api.UzFiscalModuleSicNt.Resources.PluginResources", typeof(PluginResources).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string AppletVersionInfo => ResourceManager.GetString("AppletVersionInfo", resourceCulture);

        internal static string CashRegisterName => ResourceManager.GetString("CashRegisterName", resourceCulture);

        internal static string CashRegisterVersionSettingText => ResourceManager.GetString("CashRegisterVersionSettingText", resourceCulture);

        internal static string CloseSessionDirectIo => ResourceManager.GetString("CloseSessionDirectIo", resourceCulture);

        internal static string DeviceUrlSetting => ResourceManager.GetString("DeviceUrlSetting", resourceCulture);

        internal static string Error24hReceiptExceed => ResourceManager.GetString("Error24hReceiptExceed", resourceCulture);

        internal static string ErrorBillNotSupported => ResourceManager.GetString("ErrorBillNotSupported", resourceCulture);

        internal static string ErrorCorrectionNotSupported => ResourceManager.GetString("ErrorCorrectionNotSupported", resourceCulture);

        internal static string ErrorDeviceNotStarted => ResourceManager.GetString("ErrorDeviceNotStarted", resourceCulture);

        internal static string ErrorEmptyResponse => ResourceManager.GetString("ErrorEmptyResponse", resourceCulture);

        internal static string ErrorFmInstructionMessageFormat => ResourceManager.GetString("ErrorFmInstructionMessageFormat", resourceCulture);

        internal static string ErrorReceiptChequePrinterNotFound => ResourceManager.GetString("ErrorReceiptChequePrinterNotFound", resourceCulture);

        internal static string ErrorUnknownDirectIoCommand => ResourceManager.GetString("ErrorUnknownDirectIoCommand", resourceCulture);

        internal static string ErrorWrongResponse => ResourceManager.GetString("ErrorWrongResponse", resourceCulture);

        internal static string FirstReceiptSeqInfo => ResourceManager.GetString("FirstReceiptSeqInfo", resourceCulture);

        internal static string GetInfoDirectIo => ResourceManager.GetString("GetInfoDirectIo", resourceCulture);

        internal static string IncorrectDateTimeErrorFormat => ResourceManager.GetString("IncorrectDateTimeErrorFormat", resourceCulture);

        internal static string Info_DeviceStartedState => ResourceManager.GetString("Info_DeviceStartedState", resourceCulture);

        internal static string Info_DeviceStoppedState => ResourceManager.GetString("Info_DeviceStoppedState", resourceCulture);

        internal static string LastReceiptSeqInfo => ResourceManager.GetString("LastReceiptSeqInfo", resourceCulture);

        internal static string LinesSeparator => ResourceManager.GetString("LinesSeparator", resourceCulture);

        internal static string LineWidth => ResourceManager.GetString("LineWidth", resourceCulture);

        internal static string NoFfd => ResourceManager.GetString("NoFfd", resourceCulture);

        internal static string OfdProtocolVersion => ResourceManager.GetString("OfdProtocolVersion", resourceCulture);

        internal static string OpenSessionDirectIo => ResourceManager.GetString("OpenSessionDirectIo", resourceCulture);

        internal static string QrCodeFormatSetting => ResourceManager.GetString("QrCodeFormatSetting", resourceCulture);

        internal static string RequestNetworkTimeErrorFormat => ResourceManager.GetString("RequestNetworkTimeErrorFormat", resourceCulture);

        internal static string SerialNumberInfo => ResourceManager.GetString("SerialNumberInfo", resourceCulture);

        internal static string SessionCloseDateTimeInfo => ResourceManager.GetString("SessionCloseDateTimeInfo", resourceCulture);

        internal static string SessionInfo => ResourceManager.GetString("SessionInfo", resourceCulture);

        internal static string SessionNumberInfo => ResourceManager.GetString("SessionNumberInfo", resourceCulture);

        internal static string SessionOpenDateTimeInfo => ResourceManager.GetString("SessionOpenDateTimeInfo", resourceCulture);

        internal static string TemplateCashRegisterVersion => ResourceManager.GetString("TemplateCashRegisterVersion", resourceCulture);

        internal static string TemplateFiscalReceiptNumber => ResourceManager.GetString("TemplateFiscalReceiptNumber", resourceCulture);

        internal static string TemplateFiscalSign => ResourceManager.GetString("TemplateFiscalSign", resourceCulture);

        internal static string TextAfterChequeFormatSetting => ResourceManager.GetString("TextAfterChequeFormatSetting", resourceCulture);

        internal static string TotalRefundCountInfo => ResourceManager.GetString("TotalRefundCountInfo", resourceCulture);

        internal static string TotalSaleCountInfo => ResourceManager.GetString("TotalSaleCountInfo", resourceCulture);

        internal static string UrlErrorFormat => ResourceManager.GetString("UrlErrorFormat", resourceCulture);

        internal static string WebRequestErrorFormat => ResourceManager.GetString("WebRequestErrorFormat", resourceCulture);
    }
}
