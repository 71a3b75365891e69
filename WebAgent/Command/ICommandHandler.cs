namespace WebAgent.Command
{
    /// <summary>
    /// The local command interface that the agent's own pages call.
    /// </summary>
    public interface ICommandHandler
    {
        void Start();

        void Stop();
    }
}
