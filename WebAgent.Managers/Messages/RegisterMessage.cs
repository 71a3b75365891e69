/*
 * Registration message carrying a user id and a user token.
 */
namespace WebAgent.Managers.Messages
{
  internal class RegisterData
  {
    public string UserId { get; set; }

    public string UserToken { get; set; }
  }

  internal class RegisterMessage: Message<RegisterData>
  {

  }
}
