/*
 * Adds a typed Data payload. Both constructors set it to new T(), which is why T needs a
 * parameterless constructor and why Data starts non-null.
 */
namespace WebAgent.Managers.Messages
{
    public class Message<T> : Message
        where T : new()
    {
        public T Data { get; set; }

        public Message()
            : this(string.Empty)
        {
        }

        public Message(string type)
            : base(type)
        {
            Data = new T();
        }
    }
}
