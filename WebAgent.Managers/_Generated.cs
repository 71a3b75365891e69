namespace WebAgent.Managers {
    using System;
    
    
    /// <summary>
    /// Interface for authentication and session information management
    /// </summary>
    public interface IAuthenticationManager {
        
        /// <summary>
        /// Gets access token from server
        /// </summary>
        string AccessToken { get; }
        
        /// <summary>
        /// Gets hash of a refresh token for use in authentication refresh calls
        /// </summary>
        string RefreshTokenHash { get; }
        
        /// <summary>
        /// Gets a value indicating whether the agent is currently authenticated
        /// </summary>
        bool IsAuthenticated { get; }
        
        /// <summary>
        /// Authorize communication using a token (e.g from the URI handler)
        /// </summary>
        /// <param name="token">The token to use for authorization</param>
        /// <returns>A task that returns after the authorization request completes</returns>
        /// <remarks> 
        /// After authorize has completed, the agent can openly communicate with the tenant.
        /// If any step of the authentication process fails, the connection will be closed.
        /// </remarks>
        System.Threading.Tasks.Task Authorize(string token);
        
        /// <summary>
        /// Start authentication verification by performing a keep alive request
        /// </summary>
        void VerifyAsync();
        
        /// <summary>
        /// Start authentication refresh
        /// </summary>
        void Refresh();
        
        /// <summary>
        /// Refresh authentication and return a task object
        /// </summary>
        /// <returns>A task that can be awaited</returns>
        System.Threading.Tasks.Task RefreshTaskAsync();
        
        /// <summary>
        /// Invalidate the authentication and refresh tokens
        /// </summary>
        void Invalidate();
        
        /// <summary>
        /// Logout agent and invalidate agent ID/token
        /// </summary>
        void Logout();

        /// <summary>
        /// Authentication error event
        /// </summary>
        /// <remarks>
        /// Fires when an authentication verification fails, e.g. after a 403 Forbidden response
        /// </remarks>
        event EventHandler Error;

        /// <summary>
        /// Authentication changed event
        /// </summary>
        /// <remarks>Fires when authentication changes, e.g. authorized, invalidated or logged out</remarks>
        event EventHandler AuthenticationChanged;

        /// <summary>
        /// An event that indicates the access token has been re-acquired
        /// </summary>
        /// <remarks>Triggered by either the authentication refresh timer or a 401 response</remarks>
        event EventHandler TokenRefreshed;
    }
    
    /// <summary>
    /// Interface for status broadcast management
    /// </summary>
    public interface IStateManager {
        
        /// <summary>
        /// Request a update on all the tracked state data
        /// </summary>
        void Broadcast();
    }
    
    /// <summary>
    /// Memory allocation methods
    /// </summary>
    internal enum AllocMethod {
        
        /// <summary>
        /// Global heap allocation
        /// </summary>
        HGlobal = 0,
        
        /// <summary>
        /// COM task memory allocation
        /// </summary>
        CoTaskMem = 1,
    }
    
    /// <summary>
    /// Represents connection status
    /// </summary>
    public enum ConnectionStatus {
        
        /// <summary>
        /// The connection is open
        /// </summary>
        Connected,
        
        /// <summary>
        /// The connection is closed
        /// </summary>
        Disconnected,
    }
    
    /// <summary>
    /// Connection status interface
    /// </summary>
    public interface IConnectionStatus {
        
        /// <summary>
        /// Gets the current connection status
        /// </summary>
        ConnectionStatus CurrentStatus { get; }

        /// <summary>
        /// Connection status changed event
        /// </summary>
        /// <remarks>
        /// Fires when the connection status changes between <see cref="ConnectionStatus.Connected"/> and <see cref="ConnectionStatus.Disconnected"/>
        /// </remarks>
        event EventHandler StatusChanged;
        
        /// <summary>
        /// Connection upgrade required event
        /// </summary>
        /// <remarks>Fires when the server indicates the connection is using an incompatible WebSocket version</remarks>
        event EventHandler UpgradeRequired;
    }
    
    /// <summary>
    /// Represents a file downloader
    /// </summary>
    public interface IFileDownloader {

        /// <summary>
        /// Download progress event
        /// </summary>
        event EventHandler<DownloadProgressEventArgs> DownloadProgress;
        
        /// <summary>
        /// Download complete event
        /// </summary>
        event EventHandler<DownloadCompleteEventArgs> DownloadComplete;

        /// <summary>
        /// Download a file synchronously
        /// </summary>
        /// <param name="source">URL of file to download</param>
        /// <param name="destination">File path to save downloaded file</param>
        void DownloadFile(string source, string destination);
        
        /// <summary>
        /// Asynchronously download a file
        /// </summary>
        /// <param name="source">URL of file to download</param>
        /// <param name="destination">File path to save downloaded file</param>
        void DownloadFileAsync(string source, string destination);

        /// <summary>
        /// Asynchronously download a file and return a task
        /// </summary>
        /// <param name="source">URL of file to download</param>
        /// <param name="destination">File path to save downloaded file</param>
        /// <param name="token">Authentication token to use</param>
        /// <param name="progress">Download progress notification</param>
        /// <param name="cancellation">Cancellation token</param>
        System.Threading.Tasks.Task DownloadFileAsyncTask(string source, string destination, string token, 
            IProgress<int> progress, System.Threading.CancellationToken cancellation);
    }
    
    /// <summary>
    /// Represents a shell interface receiver
    /// </summary>
    public interface IInterfaceReceiver {
        /// <summary>
        /// Raised with the requested process in ProcessStartEventArgs.
        /// </summary>
        event EventHandler<ProcessStartEventArgs> ProcessStart;
    }
    
    /// <summary>
    /// User experience layer sender
    /// </summary>
    public interface IInterfaceSender {
        
        /// <summary>
        /// Sends a process start request to the shell
        /// </summary>
        /// <param name="process">The uri of the process to start</param>
        void RequestProcessStart(string process);
    }
    
    /// <summary>
    /// Message handler factory interface
    /// </summary>
    public interface IMessageHandlerFactory {
        
        /// <summary>
        /// Gets a handler for a command
        /// </summary>
        /// <param name="command">Command to lookup</param>
        /// <returns>If found, the message handler for the command, or null</returns>
        MessageHandlers.IMessageHandler GetHandler(string command);
    }
    
    /// <summary>
    /// The message sender interface
    /// </summary>
    public interface IMessageSender {
        
        /// <summary>
        /// Sends a text message
        /// </summary>
        /// <param name="message">The message to send</param>
        void SendMessage(Messages.Message message);
        
        /// <summary>
        /// Sends binary data
        /// </summary>
        /// <param name="messageId">Number of the containing message</param>
        /// <param name="packetNumber">Packet sequence number</param>
        /// <param name="data">Data buffer</param>
        /// <param name="count">Number of valid bytes of data</param>
        void SendData(System.Guid messageId, uint packetNumber, byte[] data, int count);

        /// <summary>
        /// Binary data received event
        /// </summary>
        event EventHandler<BinaryMessageEventArgs> DataReceived;
        
        /// <summary>
        /// Text message received event
        /// </summary>
        event EventHandler<TextMessageEventArgs> MessageReceived;
    }
    
    /// <summary>
    /// Shared folder path sharing interface
    /// </summary>
    public interface ISharedFolderResolver {
        
        /// <summary>
        /// Resolve a SharedLocation object to local path accessible to agent
        /// </summary>
        /// <param name="location">Location object from tenant</param>
        /// <returns>A path or null if not found</returns>
        string ResolveSharedLocation(Messages.SharedLocation location);

        /// <summary>
        /// Generate a shared location object to send to the tenant, based on PC's mapped/shared locations
        /// </summary>
        /// <param name="path">A local file system path</param>
        /// <returns>A SharedLocation AgentMessage</returns>
        Messages.SharedLocation GenerateSharedLocation(string path);
    }
    
    /// <summary>
    /// Authenticode verification hints
    /// </summary>
    [System.FlagsAttribute()]
    internal enum TrustProviderFlags {
        
        /// <summary>
        /// Causes the provider verification to use the same Internet Explorer 4 specific certificate verification steps that the TRUST_E_SUBJECT_FORM_UNKNOWN and TRUST_E_PROVIDER_UNKNOWN flags use
        /// </summary>
        UseIE4Trust = 1,
        
        /// <summary>
        /// Reserved
        /// </summary>
        NoIE4Chain = 2,
        
        /// <summary>
        /// Not used
        /// </summary>
        NoPolicyUsage = 4,
        
        /// <summary>
        /// Specifies that neither the end certificate nor the chain are to be checked
        /// </summary>
        RevocationCheckNone = 16,
        
        /// <summary>
        /// Verifies that the end certificate has not been revoked
        /// </summary>
        RevocationCheckEndCert = 32,
        
        /// <summary>
        /// Verifies certificate chain is not revoked
        /// </summary>
        RevocationCheckChain = 64,
        
        /// <summary>
        /// Verifies certificate chain is not revoked, excluding the root certificate
        /// </summary>
        RecovationCheckChainExcludeRoot = 128,
        
        /// <summary>
        /// Disables the use of the SAFER first identity while building a certificate chain
        /// </summary>
        Safer = 256,
        
        /// <summary>
        /// Specifies the method-specific data is a pointer to a SIP_INDIRECT_DATA that the trusted action performs only a hash calculation upon
        /// </summary>
        HashOnly = 512,
        
        /// <summary>
        /// Sets the WVT_DATA structure's dwOSVersion member to indicate that the Windows version of platform components–for example, Dssenh.dll–should be checked
        /// </summary>
        UseDefaultOSVerCheck = 1024,
        
        /// <summary>
        /// Not used
        /// </summary>
        LifetimeSigning = 2048,
    }
    
    /// <summary>
    /// Authenticode state management actions
    /// </summary>
    internal enum StateAction {
        
        /// <summary>
        /// Take no action
        /// </summary>
        Ignore,
        
        /// <summary>
        /// Verify a specified actionID using the data structure passed by the hWVTStateData value
        /// </summary>
        Verify,
        
        /// <summary>
        /// Close the state data identified by hWVTStateData
        /// </summary>
        Close,
        
        /// <summary>
        /// Verify a specified actionID using the data structure passed by the hWVTStateData value after caching the results of the verification
        /// </summary>
        AutoCache,
        
        /// <summary>
        /// Clear the results of a specified actionID using the data structure passed by the hWVTStateData value
        /// </summary>
        AutoCacheFlush,
    }
    
    /// <summary>
    /// Specifies Authenticode UI behavior
    /// </summary>
    internal enum UiChoice {
        
        /// <summary>
        /// Display all UI
        /// </summary>
        All = 1,
        
        /// <summary>
        /// Display no UI
        /// </summary>
        NoUI = 2,
        
        /// <summary>
        /// Do not display any UI if the signature is not trusted
        /// </summary>
        NoBad = 3,
        
        /// <summary>
        /// Do not display any UI if the signature does not have a trusted publisher
        /// </summary>
        NoGood = 4,
    }
    
    /// <summary>
    /// Specifies subject type
    /// </summary>
    internal enum UnionChoice {
        
        /// <summary>
        /// A file as subject type
        /// </summary>
        File = 1,
        
        /// <summary>
        /// A catalog as subject type
        /// </summary>
        Catalog = 2,
        
        /// <summary>
        /// A blob as subject type
        /// </summary>
        Blob = 3,
        
        /// <summary>
        /// A signer as subject type
        /// </summary>
        Signer = 4,
        
        /// <summary>
        /// A certificate as subject type
        /// </summary>
        Cert = 5,
    }
    
    /// <summary>
    /// Certificate revocation checking flags
    /// </summary>
    internal enum RevocationCheckFlags {
        
        /// <summary>
        /// No checks
        /// </summary>
        None = 0,
        
        /// <summary>
        /// Check entire certificate chain
        /// </summary>
        WholeChain = 1,
    }
    
    /// <summary>
    /// Authenticode context
    /// </summary>
    internal enum UIContext {
        
        /// <summary>
        /// Execute context
        /// </summary>
        Execute = 0,
        
        /// <summary>
        /// Install context
        /// </summary>
        Install = 1,
    }
    
    /// <summary>
    /// Interface for update management
    /// </summary>
    public interface IUpdateManager {
        
        /// <summary>
        /// Update download complete notification
        /// </summary>
        event EventHandler<UpdateDownloadCompleteEventArgs> DownloadCompleted;

        /// <summary>
        /// Download progress notification
        /// </summary>
        event EventHandler<UpdateDownloadProgressEventArgs> DownloadProgress;

        /// <summary>
        /// Return information about the latest available version
        /// </summary>
        /// <returns>A VersionInformation object, or null if request fails</returns>
        Settings.VersionInformation GetUpdateInformation();
        
        /// <summary>
        /// Download an update
        /// </summary>
        /// <param name="info">Version information for the update</param>
        /// <returns>The file downloaded</returns>
        System.IO.FileInfo DownloadUpdate(Settings.VersionInformation info);
        
        /// <summary>
        /// Download an update asynchronously
        /// </summary>
        /// <param name="info">Version information for the update</param>
        void DownloadUpdateAsync(Settings.VersionInformation info);
        
        /// <summary>
        /// Apply an update by running the new installer
        /// </summary>
        /// <param name="file">The installer to run</param>
        /// <param name="relaunch">True if the installer should relaunch the agent afterwards</param>
        void ApplyUpdate(System.IO.FileInfo file, bool relaunch);
        
        /// <summary>
        /// Check if the update prompt should be displayed
        /// </summary>
        /// <returns>True if the UI should display an update prompt</returns>
        bool ShouldPromptUpdate();

        /// <summary>
        /// Gets the version of the agent currently running
        /// </summary>
        /// <returns>Version information</returns>
        System.Version CurrentVersion { get; }

        /// <summary>
        /// Gets the target platform name
        /// </summary>
        string PlatformName { get; }
    }
}
namespace WebAgent.Managers.MessageHandlers {
    using System;
    
    
    /// <summary>
    /// Interface for tenant request handling
    /// </summary>
    public interface IMessageHandler {
        
        /// <summary>
        /// Gets the command name that this handler handles
        /// </summary>
        /// <returns>A command name</returns>
        string Command { get; }
        
        /// <summary>
        /// Handle a request and generate a list of response message(s)
        /// </summary>
        /// <param name="request">Request message to handle</param>
        /// <param name="socket">Socket to use for responses</param>
        /// <param name="progress">A progress reporting interface, indicating whether progress can be reported</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>A task that returns a list of response messages on completion</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Managers.Messages.Message>> HandleAsync(Managers.Messages.Message request, IMessageSender socket, IProgress<bool> progress, System.Threading.CancellationToken cancellationToken);
        
        /// <summary>
        /// Gets the type to use when deserializing received messages
        /// </summary>
        Type MessageType { get; }
    }
}
namespace WebAgent.Managers.Messages {
    
    
    /// <summary>
    /// Represents the form factor of the system
    /// </summary>
    internal enum SystemType {
        /// <summary>
        /// The order fixes the underlying values: Desktop 0, Laptop 1, Tablet 2. Reordering these
        /// changes any persisted or transmitted numeric values.
        /// </summary>
        Desktop,
        Laptop,
        Tablet,
    }
}
