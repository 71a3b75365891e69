/*
 * Launches the main window for a model, first reporting the current authentication state to the
 * metrics provider.
 */
using WebAgent.Managers;
using WebAgent.Settings;
using System.Web;

namespace WebAgent.View
{
    class MainWindowLauncher : IMainWindowLauncher
    {
        private readonly MainWindow _main;
        private readonly IAuthenticationManager _authentication;
        private readonly IMetricsProvider _metrics;

        public MainWindowLauncher(
            MainWindow main,
            IMetricsProvider metrics,
            IAuthenticationManager authentication)
        {
            _main = main;
            _metrics = metrics;
            _authentication = authentication;
        }

        public void Launch(string model, bool fromFusion)
        {
            // Reported before the launch, so metrics record whether the user was signed in at the
            // moment of launch.
            _metrics.ReportAppState(_authentication.IsAuthenticated);
            _main.Launch(model, fromFusion);
        }
    }
}
