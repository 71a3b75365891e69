/*
 * Indexes the injected message handlers by their command string and returns the handler for a
 * requested command. The map is filled once in the constructor and only read afterwards.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WebAgent.Managers.MessageHandlers;

using log4net;

namespace WebAgent.Managers
{
    public class MessageHandlerFactory : IMessageHandlerFactory
    {
		private static readonly ILog Log = LogManager.GetLogger(typeof(MessageHandlerFactory));

        private readonly IDictionary<string, IMessageHandler> _messageHandlers = new ConcurrentDictionary<string, IMessageHandler>();

        public MessageHandlerFactory(IEnumerable<IMessageHandler> messageHandlers)
        {
            foreach (var handler in messageHandlers)
            {
                // Add throws on a duplicate command, so two handlers sharing one command make
                // construction fail.
                _messageHandlers.Add(handler.Command, handler);
            }

	        Log.DebugFormat("Added {0} handlers", _messageHandlers.Count);
		}

        public IMessageHandler GetHandler(string command)
        {
            if (_messageHandlers.ContainsKey(command))
                return _messageHandlers[command];

            // An unknown command surfaces as IndexOutOfRangeException rather than as a null
            // handler.
            throw new System.IndexOutOfRangeException();
        }
    }
}
