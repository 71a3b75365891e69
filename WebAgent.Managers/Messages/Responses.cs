/*
 * Defines the string error codes and three reply messages: Success, Error and Ready. Each reply
 * copies the MessageId of the request it answers; a null request leaves the id as the base
 * constructor set it. Success and Ready carry an empty object as Data, and Error carries the code
 * inside ErrorData.
 */
namespace WebAgent.Managers.Messages
{
  /// <summary>
  /// Each code travels as ErrorData.Error through ErrorResponse; for example, ListHandler sends
  /// InvalidSource when it cannot resolve a directory.
  /// </summary>
  static class Errors
  {
    public static readonly string InvalidDestination = "invalid-destination";
    public static readonly string InvalidSource = "invalid-source";
    public static readonly string FileNotFound = "file-not-found";
    public static readonly string AccessDenied = "access-denied";
    public static readonly string UnexpectedError = "unexpected-error";
    public static readonly string UnsupportedOperation = "unsupported-operation";
    public static readonly string FileExists = "file-exists";
    public static readonly string InvalidTarget = "invalid-target";
    public static readonly string CommunicationError = "communication-error";
    public static readonly string InvalidCommand = "invalid-command";
    public static readonly string Canceled = "canceled";
  }

  internal class SuccessResponse: Message
  {
    public object Data { get; set; }

    public SuccessResponse(Message request)
      : base(Commands.Success)
    {
      if (request != null)
      {
        MessageId = request.MessageId;
      }

      Data = new object();
    }
  }

  internal class ErrorData
  {
    public string Error { get; set; }
  }

  internal class ErrorResponse: Message<ErrorData>
  {
    public ErrorResponse(Message request, string error)
      : base(Commands.Error)
    {
      if (request != null)
      {
        MessageId = request.MessageId;
      }

      Data = new ErrorData
      {
        Error = error
      };
    }
  }

  internal class ReadyResponse: Message
  {
    public object Data { get; set; }

    public ReadyResponse(Message request)
      : base(Commands.Ready)
    {
      if (request != null)
      {
        MessageId = request.MessageId;
      }

      Data = new object();
    }
  }
}
