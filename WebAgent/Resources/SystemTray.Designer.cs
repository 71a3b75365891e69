namespace WebAgent.Resources
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to SystemTray.resx.
    /// </summary>
    internal class SystemTray
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("WebAgent.Resources.SystemTray", typeof(SystemTray).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// The caption of the agent's message boxes.
        /// </summary>
        internal static string REACHit
        {
            get { return ResourceManager.GetString("REACHit", Culture); }
        }

        internal static string UpdatePrompt
        {
            get { return ResourceManager.GetString("UpdatePrompt", Culture); }
        }

        internal static string FusionExitPrompt
        {
            get { return ResourceManager.GetString("FusionExitPrompt", Culture); }
        }

        internal static Icon ConnectedIcon
        {
            get { return (Icon)ResourceManager.GetObject("ConnectedIcon", Culture); }
        }

        internal static Icon NotConnectedIcon
        {
            get { return (Icon)ResourceManager.GetObject("NotConnectedIcon", Culture); }
        }
    }
}
