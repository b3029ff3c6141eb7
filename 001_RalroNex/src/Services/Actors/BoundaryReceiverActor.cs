using System;
using System.Collections.Generic;
using RalroNex.Services.Messages;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// Edge of the actor graph towards services and view models: it runs the registered callbacks
    /// for the message types it was given, on its own mailbox thread.
    /// </summary>
    public class BoundaryReceiverActor : Actor
    {
        private readonly List<KeyValuePair<Type, Action<Message>>> _handlers = new List<KeyValuePair<Type, Action<Message>>>();

        /// <summary>
        /// Registers the callback for messages of type T (and types derived from it) and
        /// subscribes the actor to T, so its parent hands those messages on.
        /// </summary>
        public void OnMessage<T>(Action<Message> action) where T : Message
        {
            if (action == null)
                return;
            lock (_handlers)
            {
                _handlers.Add(new KeyValuePair<Type, Action<Message>>(typeof(T), action));
            }
            Subscribe(typeof(T));
        }

        protected override int OnReceived(Message m)
        {
            KeyValuePair<Type, Action<Message>>[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.ToArray();
            }
            foreach (var handler in handlers)
            {
                if (handler.Key.IsInstanceOfType(m))
                    handler.Value(m);
            }
            return Done;
        }
    }
}
