/*
 * Reports whether the application is currently logged in, as a metric.
 */
namespace WebAgent.Settings
{
    public interface IMetricsProvider
    {
        void ReportAppState(bool loggedIn);
    }
}
