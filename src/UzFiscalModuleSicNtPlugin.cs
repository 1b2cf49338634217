/*
 * Entry point that registers the cash-register factory with the host when the plugin is
 * constructed. It keeps the registration handle in a CompositeDisposable so that Dispose can undo
 * it. A license restriction or a registration failure is logged as a warning and leaves the plugin
 * loaded but unregistered. Dispose is null-safe and may be called more than once.
 */
using System.Reactive.Disposables;
using Brarovo.Front.Api.Attributes;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt
{
    [PluginLicenseModuleId(21026601)]
    // ReSharper disable once UnusedMember.Global
    public sealed class UzFiscalModuleSicNtPlugin : IFrontPlugin
    {
        private CompositeDisposable subscriptions;

        public void Dispose()
        {
            subscriptions?.Dispose();
            subscriptions = null;
        }

        public UzFiscalModuleSicNtPlugin()
        {
            PluginContext.Log.Info("Registering UzFiscalModuleSicNt cash register plugin...");
            var factory = new PluginFactory();
            subscriptions = new CompositeDisposable();
            try
            {
                // The returned handle is the only way to unregister the factory; it is released
                // when subscriptions is disposed.
                subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(factory));
            }
            catch (Exceptions.LicenseRestrictionException e)
            {
                PluginContext.Log.Warn(e.Message);
                // Returning here skips the success log and leaves subscriptions empty.
                return;
            }
            catch (Exceptions.PaymentSystemRegistrationException re)
            {
                PluginContext.Log.WarnFormat("UzFiscalModuleSicNt plugin registration error, name=" + factory.CodeName + ", reason: " + re.Message);
                return;
            }
            PluginContext.Log.InfoFormat("UzFiscalModuleSicNt plugin: '" + factory.CodeName + "' was successfully registered on server.");
        }
    }
}
