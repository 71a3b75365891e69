// Stand-in for System.Management.ManagementEventWatcher and its query, scope and event types.
namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            NamespacePath = path;
        }

        public string NamespacePath { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Starts and stops, but there is no event source here, so EventArrived is never raised.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private bool _disposed;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            Scope = new ManagementScope(@"root\cimv2");
        }

        public ManagementScope Scope { get; set; }

#pragma warning disable 67 // Never raised: nothing here reports WMI events.
        public event EventArrivedEventHandler EventArrived;
#pragma warning restore 67

        public void Start()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ManagementEventWatcher));
            }
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
            Stop();
            _disposed = true;
        }
    }
}
