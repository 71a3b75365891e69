/*
 * Ping message whose Data is an empty object rather than null.
 */
namespace WebAgent.Managers.Messages
{
  public class PingMessage: Message
  {
    public object Data { get; set; }

    public PingMessage(): base(Commands.Ping)
    {
      Data = new object();
    }
  }
}
