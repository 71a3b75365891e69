using System.Security;

namespace WebAgent.Settings.CredentialStore
{
    /// <summary>
    /// Numeric values are fixed and must keep matching the corresponding Windows credential type
    /// codes.
    /// </summary>
    public enum CredentialType : uint
    {
        // ReSharper disable InconsistentNaming
        None = 0,
        /// <summary>
        /// Generic credential is visible to programs run by the current user and can be used without a prompt
        /// </summary>
        Generic = 1,
        /// <summary>
        /// Credential that has the win32 credential "DomainPassword" flag set
        /// </summary>
        DomainPassword = 2,
        /// <summary>
        /// Credential that has the win32 credential "DomainCertificate" flag set
        /// </summary>
        DomainCertificate = 3,
        /// <summary>
        /// Credential that has the win32 credential "DomainVisiblePassword" flag set
        /// </summary>
        DomainVisiblePassword = 4
        // ReSharper restore InconsistentNaming
    }

    /// <summary>
    /// On Win8/Server 2012+ users can't save credentials permanently so store in session and prompt if necessary        
    /// </summary>
    public enum PersistanceType : uint
    {
        /// <summary>
        /// Credentials are only stored in memory until the current session is closed
        /// </summary>
        Session = 1,
        /// <summary>
        /// Credentials are stored on disk and encrypted
        /// </summary>
        LocalComputer = 2,
        /// <summary>
        /// Credentials are stored on disk that's shared with domain/network members
        /// </summary>
        Enterprise = 3
    }
}
