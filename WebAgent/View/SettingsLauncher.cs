using Ninject;

namespace WebAgent.View
{
    /// <summary>
    /// Opens the settings window at a page, making a new window when the user closed the last one.
    /// </summary>
    internal class SettingsLauncher : ISettingsLauncher
    {
        private SettingsWindow _window;

        public void Launch(string page)
        {
            if (_window == null || _window.IsDisposed)
            {
                _window = KernelContainer.Kernel.Get<SettingsWindow>();
            }
            _window.Launch(page);
        }
    }
}
