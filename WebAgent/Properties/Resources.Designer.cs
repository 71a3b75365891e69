namespace WebAgent.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("WebAgent.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Icon AppIcon
        {
            get { return (Icon)ResourceManager.GetObject("AppIcon", Culture); }
        }

        internal static Bitmap warning
        {
            get { return (Bitmap)ResourceManager.GetObject("warning", Culture); }
        }

        internal static string RequiredUpdatePrompt
        {
            get { return ResourceManager.GetString("RequiredUpdatePrompt", Culture); }
        }

        internal static string UpdateFailedPrompt
        {
            get { return ResourceManager.GetString("UpdateFailedPrompt", Culture); }
        }

        internal static string FileUnavailableMessage
        {
            get { return ResourceManager.GetString("FileUnavailableMessage", Culture); }
        }

        internal static string DownloadFailureMessage
        {
            get { return ResourceManager.GetString("DownloadFailureMessage", Culture); }
        }
    }
}
