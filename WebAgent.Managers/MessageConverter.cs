/*
 * Turns an incoming JSON object into the matching Message subtype by reading its "type" property,
 * ignoring case. The success and acknowledgement types map directly to their classes, and every
 * other type is looked up through the handler factory. Any failure while reading is logged and
 * yields null instead of an exception.
 */
using System;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebAgent.Managers.Messages;
using WebAgent.Managers.MessageHandlers;

namespace WebAgent.Managers
{
    public class MessageConverter : JsonConverter
    {
        /// <summary>
        /// For each command string, supplies the handler whose MessageType decides the concrete
        /// class to deserialize into.
        /// </summary>
        private readonly IMessageHandlerFactory _handlerFactory;

        public MessageConverter(IMessageHandlerFactory factory)
        {
            _handlerFactory = factory;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                // Loading the whole object first lets the type be inspected before the target
                // class is chosen.
                JObject jsonObject = JObject.Load(reader);
                JToken commandToken;
                // An object with no "type" property skips every branch and falls through to the
                // final return null.
                if (jsonObject.TryGetValue("type", StringComparison.InvariantCultureIgnoreCase, out commandToken))
                {
                    if (commandToken.Value<string>() == Commands.Success)
                        return jsonObject.ToObject<SuccessResponse>();

                    if (commandToken.Value<string>() == Commands.Ack)
                        return jsonObject.ToObject<AckMessage>();

                    try
                    {
                        IMessageHandler messageHandler = _handlerFactory.GetHandler(commandToken.Value<string>());
                        return jsonObject.ToObject(messageHandler.MessageType);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // When the factory throws IndexOutOfRangeException for the command, the
                        // object is still deserialized as a base Message rather than returning
                        // null.
                        Log.WarnFormat("Invalid command");
                        return jsonObject.ToObject<Message>();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(@"Exception reading JSON", ex);
            }
            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            // True for Message and any class deriving from it.
            return typeof(Message).IsAssignableFrom(objectType);
        }
        
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageConverter));
    }
}
