/*
 * Holds a single Ninject kernel, built lazily on first access through the CreateKernel delegate,
 * which must be assigned first.
 */
using Ninject;
using System;

namespace WebAgent
{
    internal static class KernelContainer
    {
        private static IKernel _kernel;

        public static IKernel Kernel
        {
            // The kernel is created once and then cached; if CreateKernel is still unset, calling
            // it throws.
            get { return _kernel ?? (_kernel = CreateKernel()); }
        }

        public static Func<IKernel> CreateKernel;
    }
}
