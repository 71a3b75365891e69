namespace WebAgent.View
{
    internal interface IMainWindowLauncher
    {
        void Launch(string model, bool fromFusion);
    }
}
