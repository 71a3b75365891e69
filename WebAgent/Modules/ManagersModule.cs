/*
 * Ninject bindings for the connection, state, authentication and message-handling services.
 * ConnectionManager and InterfaceBridge are each shared as one singleton across all their
 * interfaces. IStateManager is bound three times and IMessageHandler sixteen times, so a request
 * for all instances of either interface gets every binding. Unscoped bindings give a new instance
 * on each resolution.
 */
using Ninject.Modules;
using WebAgent.Managers;
using WebAgent.Managers.MessageHandlers;

namespace WebAgent.Modules
{
    internal class ManagersModule: NinjectModule
    {
        public override void Load()
        {
            Bind<IMessageHandlerFactory>().To<MessageHandlerFactory>();
            // The same ConnectionManager instance serves as the message sender and as the
            // connection status source.
            Bind<ConnectionManager, IMessageSender, IConnectionStatus>().To<ConnectionManager>().InSingletonScope();

            // Initialize runs when the singleton is activated, so it runs once per kernel before
            // any consumer gets the manager.
            Bind<SharedFolderManager, IStateManager>().To<SharedFolderManager>().InSingletonScope().OnActivation(x => x.Initialize());

            Bind<IStateManager>().To<CapabilitiesManager>().InSingletonScope();
            // Unlike the other two state managers, DeviceManager has no scope, so each request for
            // all state managers builds a new one.
            Bind<IStateManager>().To<DeviceManager>();

            Bind<ISharedFolderResolver>().To<SharedFolderResolver>().InSingletonScope();
            Bind<IFileDownloader>().To<FileDownloader>();

            // Invalidate runs when the singleton is deactivated, for example when the kernel is
            // disposed.
            Bind<IAuthenticationManager>().To<AuthenticationManager>().InSingletonScope().OnDeactivation(x => x.Invalidate());
            Bind<IUpdateManager>().To<UpdateManager>();

            Bind<IInterfaceReceiver, IInterfaceSender>().To<InterfaceBridge>().InSingletonScope();

            // Every handler below is transient, so each request for all handlers builds new
            // instances of all sixteen.
            Bind<IMessageHandler>().To<ListHandler>();
            Bind<IMessageHandler>().To<MoveHandler>();
            Bind<IMessageHandler>().To<CopyHandler>();
            Bind<IMessageHandler>().To<DeleteHandler>();
            Bind<IMessageHandler>().To<CreateHandler>();
            Bind<IMessageHandler>().To<ZipHandler>();
            Bind<IMessageHandler>().To<UnzipHandler>();
            Bind<IMessageHandler>().To<WriteHandler>();
            Bind<IMessageHandler>().To<ReadHandler>();
            Bind<IMessageHandler>().To<ThumbnailHandler>();
            Bind<IMessageHandler>().To<EntryHandler>();
            Bind<IMessageHandler>().To<OpenHandler>();
            Bind<IMessageHandler>().To<SendHandler>();
            Bind<IMessageHandler>().To<FolderHandler>();
            Bind<IMessageHandler>().To<SettingsHandler>();
            Bind<IMessageHandler>().To<RegisterHandler>();
        }
    }
}
