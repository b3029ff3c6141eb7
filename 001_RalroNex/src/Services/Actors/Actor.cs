using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RalroNex.Services.Messages;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// An actor with its own mailbox. Tell queues a message; the actor's own thread takes the
    /// messages one at a time and hands each to OnReceived. When OnReceived returns Done, the
    /// message goes on to the child actors that subscribed to its type (or a base type of it), and
    /// to every child when the message is a Broadcast. Final stops it here.
    /// </summary>
    public class Actor
    {
        /// <summary>
        /// Hand the message on to the children.
        /// </summary>
        public const int Done = 0;

        /// <summary>
        /// The message ends here.
        /// </summary>
        public const int Final = 1;

        private static int _nextActorId = 0;

        protected readonly ConcurrentQueue<Message> _queue = new ConcurrentQueue<Message>();

        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private readonly object _mailboxLock = new object();

        /// <summary>
        /// Held while a message is handled, so work done outside the mailbox can keep clear of it.
        /// </summary>
        protected readonly object _receiveLock = new object();
        private readonly List<Actor> _children = new List<Actor>();
        private readonly HashSet<Type> _subscriptions = new HashSet<Type>();
        private readonly int _actorId;
        private Thread _mailbox;
        private volatile bool _stopped;
        private string _url;

        public Actor()
        {
            _actorId = Interlocked.Increment(ref _nextActorId);
        }

        public Actor Parent { get; protected set; }

        public ActorSystem System { get; protected set; }

        /// <summary>
        /// Path of the actor below the system, e.g. "actor:/RootActor-2/IoActorV2-3".
        /// </summary>
        public string URL
        {
            get
            {
                if (_url != null)
                    return _url;
                if (Parent == null)
                    return "actor:/";
                string parentUrl = Parent.URL;
                return (parentUrl.EndsWith("/") ? parentUrl : parentUrl + "/") + GetType().Name + "-" + _actorId;
            }
        }

        /// <summary>
        /// Attaches the actor below its parent; from here on the parent hands it the messages it
        /// subscribes to.
        /// </summary>
        public virtual void Initialize(Actor parent, ActorSystem actorsystem)
        {
            Parent = parent;
            System = actorsystem;
            _url = null;
            _url = URL;
            parent?.AddChild(this);
        }

        public T CreateActor<T>(ActorSystem actorsystem = null) where T : Actor, new()
        {
            T actor = new T();
            actor.Initialize(this, actorsystem ?? System);
            return actor;
        }

        /// <summary>
        /// The actor receives messages of this type, and of types derived from it, from its parent.
        /// </summary>
        public void Subscribe(Type messageType)
        {
            if (messageType == null)
                return;
            lock (_subscriptions)
            {
                _subscriptions.Add(messageType);
            }
        }

        private bool IsSubscribed(Message message)
        {
            lock (_subscriptions)
            {
                foreach (Type t in _subscriptions)
                {
                    if (t.IsInstanceOfType(message))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Queues the message; it is handled later on the actor's own thread.
        /// </summary>
        public void Tell(Message message)
        {
            if (message == null || _stopped)
                return;
            _queue.Enqueue(message);
            EnsureMailbox();
            _signal.Release();
        }

        /// <summary>
        /// True while a message of the same type is waiting in the mailbox.
        /// </summary>
        public bool IsQueued(Message message)
        {
            if (message == null)
                return false;
            Type type = message.GetType();
            return _queue.Any(m => ReferenceEquals(m, message) || m.GetType() == type);
        }

        protected virtual int OnReceived(Message m)
        {
            return Done;
        }

        private void AddChild(Actor child)
        {
            lock (_children)
            {
                if (!_children.Contains(child))
                    _children.Add(child);
            }
        }

        private void EnsureMailbox()
        {
            if (_mailbox != null)
                return;
            lock (_mailboxLock)
            {
                if (_mailbox != null)
                    return;
                var thread = new Thread(RunMailbox)
                {
                    IsBackground = true,
                    Name = GetType().Name + "-" + _actorId
                };
                _mailbox = thread;
                thread.Start();
            }
        }

        private void RunMailbox()
        {
            while (!_stopped)
            {
                _signal.Wait();
                Message message;
                if (!_queue.TryDequeue(out message))
                    continue;

                Dispatch(message);

                if (message is PoisonPill)
                    _stopped = true;
            }
        }

        private void Dispatch(Message message)
        {
            int result;
            try
            {
                lock (_receiveLock)
                    result = OnReceived(message);
            }
            catch (Exception e)
            {
                result = Final;
                ReportFailure(message, e);
            }

            if (result != Done)
                return;

            Actor[] children;
            lock (_children)
            {
                children = _children.ToArray();
            }
            bool broadcast = message.Broadcast;
            foreach (Actor child in children)
            {
                if (broadcast || child.IsSubscribed(message))
                    child.Tell(message);
            }
        }

        private void ReportFailure(Message message, Exception e)
        {
            string text = $"{GetType().Name} failed on {message.GetType().Name}: {e}";
            // A failure while handling a log entry is not logged again, so it cannot loop.
            if (message is MsgLog || System == null)
            {
                Console.Error.WriteLine(text);
                return;
            }
            try
            {
                System.Log(SEVERITY.Error, text, this);
            }
            catch (Exception)
            {
                Console.Error.WriteLine(text);
            }
        }
    }
}
