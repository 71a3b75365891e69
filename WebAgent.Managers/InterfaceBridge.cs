/*
 * Relays process-start requests: code holding the sender side calls RequestProcessStart, and the
 * same object raises ProcessStart synchronously for receivers. With no subscriber the request is
 * dropped.
 */
using System;

namespace WebAgent.Managers
{
    public class ProcessStartEventArgs : EventArgs
    {
        public ProcessStartEventArgs(string process)
        {
            Process = process;
        }

        public string Process { get; set; }
    }

    public class InterfaceBridge : IInterfaceSender, IInterfaceReceiver
    {
        public event EventHandler<ProcessStartEventArgs> ProcessStart;

        public void RequestProcessStart(string process)
        {
            var handler = ProcessStart;
            if (handler != null)
                handler(this, new ProcessStartEventArgs(process));
        }
    }
}
