// Stands in for Nancy.Bootstrappers.Ninject's FactoryModule: any Func<T> the kernel is asked for
// is a factory that resolves a T from that kernel on each call.
using System;
using System.Reflection;
using Ninject;
using Ninject.Activation;
using Ninject.Modules;
using Ninject.Syntax;

namespace Nancy.Bootstrappers.Ninject
{
    public class FactoryModule : NinjectModule
    {
        private static readonly MethodInfo MakeFactoryMethod =
            typeof(FactoryModule).GetMethod("MakeFactory", BindingFlags.NonPublic | BindingFlags.Static);

        public override void Load()
        {
            Bind(typeof(Func<>)).ToMethod(CreateFactory);
        }

        private static object CreateFactory(IContext context)
        {
            var resultType = context.Request.Service.GetGenericArguments()[0];
            return MakeFactoryMethod.MakeGenericMethod(resultType).Invoke(null, new object[] { context.Kernel });
        }

        private static Func<T> MakeFactory<T>(IResolutionRoot root)
        {
            return () => root.Get<T>();
        }
    }
}
