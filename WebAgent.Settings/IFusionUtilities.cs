/*
 * Checks for, starts and stops Fusion, and exposes its command port.
 */
namespace WebAgent.Settings
{
    public interface IFusionUtilities
    {
        bool IsFusionInstalled();
        void LaunchFusion();
        void StopFusion();
        int FusionCommandPort { get; }

    }
}
