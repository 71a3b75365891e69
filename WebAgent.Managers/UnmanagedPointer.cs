/*
 * Owns one native memory block and frees it with the function that matches its allocation method,
 * either through Dispose or, if that is never called, through the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace WebAgent.Managers
{
    /// <summary>
    /// Unmanages a pointer to a memory allocation
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr m_ptr;
        private AllocMethod m_meth;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_meth = method;
            m_ptr = ptr;
        }

        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_ptr != IntPtr.Zero)
            {
                if (m_meth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(m_ptr);
                }
                else if (m_meth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(m_ptr);
                }
                // Zeroing the pointer makes later Dispose calls free nothing, and the implicit
                // IntPtr conversion then yields IntPtr.Zero.
                m_ptr = IntPtr.Zero;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The conversion hands out the raw pointer without transferring ownership, so the pointer
        /// is valid only until disposal.
        /// </summary>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.m_ptr;
        }
    }
}
