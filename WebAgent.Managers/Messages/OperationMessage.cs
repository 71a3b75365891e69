/*
 * Operation payload naming a source and a destination shared location.
 */
namespace WebAgent.Managers.Messages
{
  internal class OperationData
  {
    public SharedLocation Source { get; set; }

    public SharedLocation Destination { get; set; }
  }

  internal class OperationMessage: Message<OperationData>
  {
    
  }
}
