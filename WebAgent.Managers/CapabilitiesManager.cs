/*
 * Tracks whether SHAREit is installed and reports that, together with Fusion's install state, as a
 * capabilities message. A WMI watcher on a registry key reruns the SHAREit check whenever the key
 * changes, and that check sends a message only when the installed state flips. Broadcast refreshes
 * the state without sending and then always sends exactly one message. A disposed flag makes later
 * watcher events and broadcasts do nothing.
 */
using System;
using log4net;
using System.Management;
using WebAgent.Managers.Messages;
using WebAgent.Settings;

namespace WebAgent.Managers
{
    public class CapabilitiesManager : IStateManager, IDisposable
    {
        private readonly ManagementEventWatcher _watcher;
        private readonly IMessageSender _sender;
        /// <summary>
        /// Starts false, so a first check that finds SHAREit installed logs a change.
        /// </summary>
        private bool _shareitInstalled;
        private bool _isDisposed;
        private static readonly ILog Log = LogManager.GetLogger(typeof(CapabilitiesManager));
        private readonly IFusionUtilities _fusion;

        public CapabilitiesManager(IMessageSender sender, IFusionUtilities fusion)
        {
            _sender = sender;
            _fusion = fusion;
            // Each backslash is doubled twice: C# turns four into two, and WQL reads two as one
            // literal backslash.
            var query = new WqlEventQuery("SELECT * FROM RegistryKeyChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SOFTWARE\\\\Classes\\\\*\\\\shellex\\\\ContextMenuHandlers'");
            // A failure here is only logged, so the manager still broadcasts, just without live
            // registry updates.
            try
            {
                _watcher = new ManagementEventWatcher(query);
                _watcher.Scope.Path.NamespacePath = @"root\default";
                _watcher.EventArrived += (s, a) =>
                {
                    CheckShareit(true);
                };
                _watcher.Start();
            }
            catch (Exception ex)
            {
                Log.Warn("Unexpected error starting SHAREit registry watcher", ex);
            }
        }

        public void Broadcast()
        {
            // Passing false avoids a second message, since the next line sends one whether or not
            // the state changed.
            CheckShareit(false);
            SendCapabilitiesMessage();
        }

        private void CheckShareit(bool sendMessage = true)
        {
            if (_isDisposed)
                return;

            var installed = ShareitUtilities.IsInstalled();
            if (installed != _shareitInstalled)
            {
                Log.InfoFormat("SHAREit installed went from {0} to {1}", _shareitInstalled, installed);
                _shareitInstalled = installed;
                if (sendMessage)
                    SendCapabilitiesMessage();
            }
        }

        private void SendCapabilitiesMessage()
        {
            if (_isDisposed)
                return;

            var message = new CapabilitiesMessage
            {
                Data = new CapabilitiesData
                {
                    Shareit = _shareitInstalled,
                    Fusion = _fusion.IsFusionInstalled()
                }
            };
            _sender.SendMessage(message);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _isDisposed = true;
            if (disposing)
            {
                _watcher.Stop();
                _watcher.Dispose();
            }
        }
    }
}
