/*
 * Converts between plain strings and SecureString in both directions, copying the characters
 * through pinned or unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace WebAgent.Settings
{
    [SuppressUnmanagedCodeSecurity]
    public static class SecureStringHelper
    {
        public static unsafe SecureString CreateSecureString(string plainString)
        {
            if (string.IsNullOrEmpty(plainString))
            {
                // Null or empty input yields an empty SecureString that, unlike the other path, is
                // left writable.
                return new SecureString();
            }

            SecureString secureString;
            // Pinning keeps the pointer valid while the constructor copies Length characters.
            fixed (char* ptrChar = plainString)
            {
                secureString = new SecureString(ptrChar, plainString.Length);
                secureString.MakeReadOnly();
            }
            return secureString;
        }

        public static string CreateString(SecureString secureString)
        {
            string result;
            IntPtr intPtr = IntPtr.Zero;
            if (secureString == null || secureString.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                intPtr = Marshal.SecureStringToBSTR(secureString);
                result = Marshal.PtrToStringBSTR(intPtr);
            }
            finally
            {
                // The unmanaged BSTR copy is zeroed and freed even if reading it throws.
                if (intPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(intPtr);
                }
            }

            return result;
        }
    }
}
