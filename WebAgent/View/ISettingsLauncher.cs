namespace WebAgent.View
{
    internal interface ISettingsLauncher
    {
        void Launch(string page);
    }
}
