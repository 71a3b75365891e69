namespace WebAgent.View
{
    /// <summary>
    /// What the command interface asks of the running agent's user interface.
    /// </summary>
    public interface IInterfaceRoot
    {
        void LaunchSettings(string page);

        void DownloadAndLaunchFile(string modelId, string destination, bool prompt, bool launchAfter);

        void DisplayMessage(string message);

        void LaunchBrowser(string model = null, bool fusion = false);
    }
}
