// Stand-in of the Front host API: the data types the plug-in reads and fills, with only the members it uses.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class DeviceException : Exception
    {
        public DeviceException(int internalErrorCode, string format, params object[] args) : base(string.Format(format, args))
        {
            InternalErrorCode = internalErrorCode;
        }

        public DeviceException(string format, params object[] args) : base(string.Format(format, args))
        {
        }

        public DeviceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public int InternalErrorCode { get; }
    }

    public sealed class DeviceNotStartedException : DeviceException
    {
        public DeviceNotStartedException(string message) : base(message, (Exception)null)
        {
        }
    }

    public sealed class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public sealed class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public sealed class Document
    {
        public Document(List<string> lines)
        {
            Lines = lines;
        }

        public List<string> Lines { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State
    {
        Stopped,
        Starting,
        Started,
        Stopping
    }

    public sealed class CashRegisterInfo
    {
        public CashRegisterInfo(Guid deviceId)
        {
            DeviceId = deviceId;
        }

        public Guid DeviceId { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
    }

    public sealed class CashRegisterSettings : DeviceSettings
    {
        public string Code { get; set; }
        public List<DeviceSetting> Settings { get; set; }
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public sealed class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
    }

    public enum DeviceNumberSettingKind
    {
        Integer
    }

    public sealed class DeviceNumberSetting : DeviceSetting
    {
        public decimal Value { get; set; }
        public decimal MaxValue { get; set; }
        public decimal MinValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public sealed class DeviceCustomEnumSetting : DeviceSetting
    {
        public List<DeviceCustomEnumSettingValue> Values { get; set; }
    }

    public sealed class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string Label { get; set; }
    }

    public sealed class FiscalRegisterPaymentType
    {
    }

    public sealed class FiscalRegisterTaxItem
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public sealed class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }

    public sealed class CashRegisterResult
    {
        public CashRegisterResult(decimal? daySum, int? sessionNumber, string posId, decimal? currentSessionSum,
            decimal? totalSales, decimal? totalReturns, int? totalChecks)
        {
            DaySum = daySum;
            SessionNumber = sessionNumber;
            PosId = posId;
            CurrentSessionSum = currentSessionSum;
            TotalSales = totalSales;
            TotalReturns = totalReturns;
            TotalChecks = totalChecks;
        }

        public decimal? DaySum { get; }
        public int? SessionNumber { get; }
        public string PosId { get; }
        public decimal? CurrentSessionSum { get; }
        public decimal? TotalSales { get; }
        public decimal? TotalReturns { get; }
        public int? TotalChecks { get; }
    }

    public enum CashRegisterStatusField
    {
        Status
    }

    public sealed class CashRegisterStatus
    {
        public int? SessionStatus { get; set; }
    }

    public sealed class SupportedCommand
    {
        public SupportedCommand(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    public sealed class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; }
        public bool CapQueryElectronicJournalByLastSession { get; set; }
    }

    public sealed class DirectIoResult
    {
        public DirectIoResult(Document document, string message)
        {
            Document = document;
            Message = message;
        }

        public Document Document { get; }
        public string Message { get; }
    }

    public sealed class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public sealed class ChequeTask
    {
        public Guid OrderId { get; set; }
        public Guid? PrepaymentId { get; set; }
        public DateTime OperationTime { get; set; }
        public bool IsRefund { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public decimal CashPayment { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
        public decimal ResultSum { get; set; }
    }

    public sealed class ChequeSale
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? Vat { get; set; }
    }

    public sealed class ChequeCardPayment
    {
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// Extra markup the cash register adds to the host's receipt.
    /// </summary>
    public sealed class CashRegisterChequeExtensions
    {
        public CashRegisterChequeExtensions(List<XElement> additionalText, List<XElement> headerLines)
        {
            AdditionalText = additionalText;
            HeaderLines = headerLines;
        }

        public List<XElement> AdditionalText { get; }
        public List<XElement> HeaderLines { get; }
    }

    public sealed class CommandExecute
    {
        public CommandExecute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class BillTask
    {
    }

    public sealed class CorrectionTask
    {
    }

    public sealed class CustomerDisplayTextTask
    {
    }
}
