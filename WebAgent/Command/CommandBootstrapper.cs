/*
 * Gives Nancy the shared Ninject kernel held by KernelContainer, loading FactoryModule into it
 * first so that the modules' constructor dependencies resolve from that kernel.
 */
using log4net;
using Ninject;
using Ninject.Modules;
using Nancy;
using Nancy.Bootstrappers.Ninject;
using Nancy.Bootstrapper;
using WebAgent.Managers;

namespace WebAgent.Command
{
    public class CommandBootstrapper : NinjectNancyBootstrapper
    {
        #region Overrides of NinjectNancyBootstrapper

        protected override IKernel GetApplicationContainer()
        {
            KernelContainer.Kernel.Load<FactoryModule>();
            return KernelContainer.Kernel;
        }

        #endregion
    }
}
