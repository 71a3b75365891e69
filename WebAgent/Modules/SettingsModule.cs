/*
 * Ninject bindings for settings, credentials, REST access and metrics. The settings provider and
 * the address provider are singletons, so every consumer shares one instance. The other four
 * bindings create a new instance on each resolution.
 */
using Ninject.Modules;
using WebAgent.Settings;
using WebAgent.Settings.CredentialStore;

namespace WebAgent.Modules
{
    internal class SettingsModule : NinjectModule
    {
        public override void Load()
        {
            Bind<ISettingsProvider>().To<JsonSettingsProvider>().InSingletonScope();
            Bind<ICredentialProvider>().To<CredentialStoreProvider>();
            Bind<IFusionUtilities>().To<FusionUtilities>();
            Bind<IRestClient>().To<RestClient>();
            Bind<IAddressProvider>().To<AddressProvider>().InSingletonScope();
            Bind<IMetricsProvider>().To<MetricsProvider>();
        }
    }
}
