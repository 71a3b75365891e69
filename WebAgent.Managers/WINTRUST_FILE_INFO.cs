/*
 * Lays out the file description that WinVerifyTrust reads. The path is marshaled as a Unicode
 * string, and an optional native copy of a subject GUID is kept, which Dispose frees.
 */
using System;
using System.Runtime.InteropServices;

namespace WebAgent.Managers
{
    /// <summary>
    /// WINTRUST_FILE_INFO structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public UInt32 cbStruct;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // The native API uses this size to recognize the structure, so it is measured from the
            // marshaled layout.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

            pcwszFilePath = fileName;
            // Only a non-empty GUID gets native memory; Guid.Empty leaves the pointer zero, so
            // Dispose frees nothing.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }
            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(this.pgKnownSubject);
            }
        }
    }
}
