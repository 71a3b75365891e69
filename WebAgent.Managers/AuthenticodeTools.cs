/*
 * Asks Windows whether a file's Authenticode signature is valid. WinVerifyTrust builds the file
 * and trust-data structures, copies them and the action GUID into native memory, and passes the
 * pointers to Wintrust.dll. IsTrusted turns the returned status into a yes or no answer.
 */
using System;
using System.Runtime.InteropServices;

namespace WebAgent.Managers
{
    /// <summary>
    /// Provides tools for checking the authenticode signature
    /// on a file
    /// </summary>
    /// <remarks>
    /// https://stackoverflow.com/questions/1392568/how-to-check-that-an-applicationhas-a-valid-authenticode-signature-for-windows-v
    /// https://www.codeproject.com/Articles/13437/Using-WinVerifyTrust-to-Verify-Authenticode-Signa
    /// </remarks>
    internal static class AuthenticodeTools
    {
        private static uint WinVerifyTrust(string fileName)
        {
            Guid wVerifyActionId = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            uint result;
            // Guid.Empty means no subject GUID is allocated inside the file info. The outer using
            // keeps the file info alive until the native call has returned.
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            {
                using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
                using(UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
                {
                    var wdata = new WINTRUST_DATA(fileInfo);
                    IntPtr pGuid = (IntPtr)guidPtr;
                    IntPtr pWVTData = (IntPtr)wvtDataPtr;
                    // Both native blocks are freed by the using statements as soon as the call
                    // returns, so neither pointer may be kept past this block.
                    Marshal.StructureToPtr(wVerifyActionId, pGuid, true);
                    Marshal.StructureToPtr(wdata, pWVTData, true);
                    result = NativeMethods.WinVerifyTrust(IntPtr.Zero, pGuid, pWVTData);
                }
            }
            return result;
        }

        public static bool IsTrusted(string fileName)
        {
            // Any nonzero status counts as untrusted, whether the signature is bad, missing or
            // could not be checked.
            return WinVerifyTrust(fileName) == 0;
        }

        internal class NativeMethods
        {
            [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
            internal static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);
        }
    }
}
