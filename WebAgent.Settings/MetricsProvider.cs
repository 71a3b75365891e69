/*
 * Reports application state to an optional metrics SDK reached only through reflection, so the
 * agent runs without it installed. The constructor loads the SDK assembly by strong name when an
 * installer version is known, creates its collector, and looks up the eVar element type and the
 * LogEvent method. Any failure leaves the collector or the method null, which makes ReportAppState
 * do nothing.
 */
using System;
using System.Reflection;
using log4net;

namespace WebAgent.Settings
{
    public class MetricsProvider : IMetricsProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MetricsProvider));

        /// <summary>
        /// Event and eVar slot numbers handed to the SDK unchanged.
        /// </summary>
        private const int AppStateChanged = 1;
        private const int AppState = 20;
        private const int LoginState = 35;

        private readonly object _metrics;
        private readonly MethodInfo _logEvent;
        private readonly Type _eVarType;

        public MetricsProvider(IAddressProvider address)
        {
            try
            {
                var version = VersionInformation.InstallerVersion;
                if (version != null)
                {
                    var assembly = Assembly.Load("Evritra.MetricCollectionSDK, " +
                                                 "Version=1.1.11.0, " +
                                                 "Culture=neutral, " +
                                                 "PublicKeyToken=d43be3ee47b19ecb");

                    // Arguments must match a constructor exactly (ExactBinding): product name,
                    // installer version string, suite id, and a flag that is true outside
                    // production. CreateInstance returns null if the type is absent, which
                    // disables reporting just as an exception does.
                    _metrics = assembly.CreateInstance(
                        "Evritra.MetricCollectionSDK.EvritraMetricCollectionCSharp", false,
                        BindingFlags.ExactBinding, null, new object[]
                        {
                            "REACHit",
                            VersionInformation.InstallerVersion.ToString(),
                            "YOUR_METRICS_SUITE_ID",
                            !address.IsProduction
                        }, null, null);

                    _eVarType = assembly.GetType("Evritra.MetricCollectionSDK.eVarElement", true);

                    var eVarArrayType = _eVarType.MakeArrayType();
                    // GetMethod returns null when no LogEvent(int, eVar[]) overload exists, which
                    // also disables ReportAppState.
                    _logEvent = assembly.GetType("Evritra.MetricCollectionSDK.EvritraMetricCollectionCSharp")
                        .GetMethod("LogEvent", new[] {typeof (Int32), eVarArrayType});
                }
            }
            catch (Exception ex)
            {
                _metrics = null;
                _logEvent = null;
                Log.Warn("Exception initializing metrics. Possibly not installed", ex);
            }
        }

        /// <summary>
        /// Sends event AppStateChanged with two eVars, for example [20: Open, 35: Logged-out] when
        /// loggedIn is false; SDK errors are logged, never thrown.
        /// </summary>
        public void ReportAppState(bool loggedIn)
        {
            if (_metrics == null || _logEvent == null) return;

            Log.DebugFormat("ReportAppState: {0}", loggedIn);
            try
            {
                var eVars = Array.CreateInstance(_eVarType, 2);
                var appStateVar = Activator.CreateInstance(_eVarType, AppState, "Open"); //Open the application
                eVars.SetValue(appStateVar, 0);
                var loginStateVar = Activator.CreateInstance(_eVarType, LoginState, loggedIn ? "Logged-in" : "Logged-out");
                eVars.SetValue(loginStateVar, 1);

                _logEvent.Invoke(_metrics, new object[] {AppStateChanged, eVars});
            }
            catch (Exception ex)
            {
                Log.Warn("Exception logging AppState", ex);
            }
        }
    }
}
