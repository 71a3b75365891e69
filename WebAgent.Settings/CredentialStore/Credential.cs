using System;
using System.Runtime.InteropServices;
using System.Security;

namespace WebAgent.Settings.CredentialStore
{
    /// <summary>
    /// One entry of the Windows credential store, read and written through advapi32. The password
    /// is copied in and out, so a caller's SecureString is never disposed by this object.
    /// </summary>
    public class Credential : IDisposable
    {
        private SecureString _password = new SecureString();

        public string Username { get; set; }

        public string Target { get; set; }

        public CredentialType Type { get; set; }

        public PersistanceType PersistanceType { get; set; }

        /// <summary>
        /// Empty, not null, until a password is set or loaded.
        /// </summary>
        public SecureString SecurePassword
        {
            get { return _password.Copy(); }
            set
            {
                _password.Dispose();
                _password = value == null ? new SecureString() : value.Copy();
            }
        }

        public bool Save()
        {
            var blob = Marshal.SecureStringToCoTaskMemUnicode(_password);
            try
            {
                var credential = new NativeCredential
                {
                    Type = Type,
                    TargetName = Target,
                    UserName = Username,
                    CredentialBlob = blob,
                    CredentialBlobSize = (uint)(_password.Length * 2),
                    Persist = PersistanceType
                };
                return NativeMethods.CredWrite(ref credential, 0);
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(blob);
            }
        }

        /// <summary>
        /// Returns false, leaving the password empty, when nothing is stored for the target.
        /// </summary>
        public bool Load()
        {
            IntPtr pointer;
            if (!NativeMethods.CredRead(Target, Type, 0, out pointer))
            {
                return false;
            }

            try
            {
                var credential = (NativeCredential)Marshal.PtrToStructure(pointer, typeof(NativeCredential));
                var password = new SecureString();
                for (var i = 0; i < credential.CredentialBlobSize / 2; i++)
                {
                    password.AppendChar((char)Marshal.ReadInt16(credential.CredentialBlob, i * 2));
                }
                _password.Dispose();
                _password = password;
                Username = credential.UserName;
                PersistanceType = credential.Persist;
                return true;
            }
            finally
            {
                NativeMethods.CredFree(pointer);
            }
        }

        public bool Delete()
        {
            return NativeMethods.CredDelete(Target, Type, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _password.Dispose();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public CredentialType Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public PersistanceType Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        private static class NativeMethods
        {
            [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CredWrite(ref NativeCredential credential, uint flags);

            [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CredRead(string target, CredentialType type, uint flags, out IntPtr credential);

            [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CredDelete(string target, CredentialType type, uint flags);

            [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
            internal static extern void CredFree(IntPtr buffer);
        }
    }
}
