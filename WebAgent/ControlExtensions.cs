/*
 * Helpers that run an action on the control's UI thread. UiThread queues it with BeginInvoke and
 * returns at once, while UiThreadInvoke blocks until it finishes. Both run the action inline when
 * the caller is already on that thread.
 */
using System.Windows.Forms;

namespace WebAgent
{
    internal static class ControlExtensions
    {
        internal static void UiThread(this Control control, System.Action code)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(code);
            }
            else
            {
                code.Invoke();
            }
        }

        internal static void UiThreadInvoke(this Control control, System.Action code)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(code);
            }
            else
            {
                code.Invoke();
            }
        }
    }
}
