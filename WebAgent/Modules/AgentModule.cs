/*
 * Ninject bindings for the agent's windows, launchers, command handler and Nancy command modules.
 * Bindings marked as singletons share one instance per kernel. The ToSelf bindings have no scope,
 * so each resolution creates a new form or module.
 */
using Ninject.Modules;
using WebAgent.View;
using WebAgent.Command;

namespace WebAgent.Modules
{
    internal class AgentModule : NinjectModule
    {
        public override void Load()
        {
            // One HiddenWindow instance is returned both for IInterfaceRoot and for HiddenWindow
            // itself.
            Bind<IInterfaceRoot, HiddenWindow>().To<HiddenWindow>().InSingletonScope();

            Bind<About>().ToSelf();
            Bind<ServerLoginForm>().ToSelf();
            Bind<IBrowserLauncher>().To<BrowserLauncher>().InSingletonScope();
            Bind<IMainWindowLauncher>().To<MainWindowLauncher>().InSingletonScope();
            Bind<ISettingsLauncher>().To<SettingsLauncher>().InSingletonScope();
            Bind<MainWindow>().ToSelf();

            Bind<ICommandHandler>().To<RestCommandHandler>().InSingletonScope();
            Bind<ActionModule>().ToSelf();
            Bind<ResultsModule>().ToSelf();
            Bind<WebAgent.Command.SettingsModule>().ToSelf();
            Bind<ThumbnailModule>().ToSelf();
        }
    }
}
