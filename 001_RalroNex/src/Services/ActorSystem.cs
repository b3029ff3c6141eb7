/*
 * Builds and runs the process-wide actor hierarchy: a root actor, two log-handling actors and a
 * boundary router, all created under one ActorSystem that also acts as the top-level message sink.
 * Messages told to the system are forwarded to the root actor, or held in a startup queue if no
 * root actor exists yet and replayed once it is created. The system also owns the cancellation
 * token that delayed deliveries from Schedule observe, and it filters Debug and Trace log requests
 * against global switches before turning them into MsgLog messages.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using Xamarin.Forms;

using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using RalroNex.Interfaces;

namespace RalroNex.Services
{

    public class ActorSystem : Actor
    {

        /// <summary>
        /// Static counter shared by every ActorSystem, so ids are unique across instances rather
        /// than per system; the first id handed out is 1.
        /// </summary>
        static ulong _messageid = 1;
        private ConcurrentQueue<Message> _startupqueue = new ConcurrentQueue<Message>();
        private Actor _rootActor = null;
        private CancellationTokenSource _cts;


        public string URL { get { return "actor:/"; } }
        public Actor BoundaryRouter { get; private set; }
        public RootActor RootActor { get; private set; }
        public CancellationToken Token { get { return _cts.Token; } }


        /// <summary>
        /// Returns the current counter value and then advances it, so successive calls yield 1, 2,
        /// 3 and so on.
        /// </summary>
        public static ulong NewMessageId() { ulong msgId = _messageid; _messageid = _messageid + 1; return msgId; }

        public ActorSystem()
        {
            Parent = null;
            System = null;

            // Only resolves these services; the returned instances are not kept.
            DependencyService.Get<ICu4ComConnector>();
            DependencyService.Get<IDataStoreService>();

            //it is always better to initiailize this in the system context
            _cts = new CancellationTokenSource();

            // CreateRootActor also drains any messages queued before this point, so the root actor
            // has to exist before anything below can send through the system.
            RootActor = this.CreateRootActor<RootActor>();

            // Subscribing to the base Message type lets the root actor receive every message kind.
            RootActor.Subscribe(typeof(Message));

            LogActor la  = RootActor.CreateActor<LogActor>(this);
            la.Subscribe(typeof(MsgLog));
            la.Subscribe(typeof(MsgLogStart));
            la.Subscribe(typeof(MsgLogStop));
            la.Subscribe(typeof(MsgError));

            LogWindowFeederActor lwf = RootActor.CreateActor<LogWindowFeederActor>(this);
            lwf.Subscribe(typeof(MsgLog));
            lwf.Subscribe(typeof(MsgLogStart));
            lwf.Subscribe(typeof(MsgLogStop));
            lwf.Subscribe(typeof(MsgError));
            lwf.Subscribe(typeof(MsgStartLogWindowFeed));
            lwf.Subscribe(typeof(MsgStopLogWindowFeed));
            lwf.Subscribe(typeof(MsgRefreshLogWindow));

            // A plain Actor child of the root with no subscriptions set up here.
            BoundaryRouter = RootActor.CreateActor<Actor>(this);
        }

        public void Log(SEVERITY severity, string message, Actor sender = null)
        {
            // Debug and Trace messages are dropped before any MsgLog is built unless their
            // matching global switch is on; other severities always pass.
            if ((severity == SEVERITY.Debug) && !Globals.IsDebugEnabled)
                return;

            if ((severity == SEVERITY.Trace) && !Globals.IsTraceEnabled)
                return;

            this.Tell(new MsgLog((sender == null ? this : sender), severity, message));
        }

        public void Log(SEVERITY severity, Message message, string logMessage, Actor sender = null)
        {
            if ((severity == SEVERITY.Debug) && !Globals.IsDebugEnabled)
                return;

            if ((severity == SEVERITY.Trace) && !Globals.IsTraceEnabled)
                return;

            // Prefixes the text with both type names, for example "MsgError from LogActor : text".
            // Reads message.Sender, so it must be set.
            this.Tell(new MsgLog((sender == null ? this : sender), severity, message.GetType().Name + " from " + message.Sender.GetType().Name + " : " + logMessage));
        }

        public void LogDebug(SEVERITY severity, Message message, string logMessage, Actor sender = null)
        {

        }

        public string FormatActorState(Actor a)
        {
            return "";
        }

        public void ActorStateCheckpoint(Actor a, Message m)
        {
        }

        public void LogActorStateChange(Actor sender, Message msg = null, Boolean force = false)
        {
        }


        public void Schedule(Actor receiver, Message message, int millis)
        {

            // ContinueWith runs even when the delay ends by cancellation, so the explicit check
            // below is what keeps a cancelled schedule from delivering.
            global::System.Threading.Tasks.Task.Delay(millis, _cts.Token).ContinueWith(
                (x) =>
                {
                        if (!_cts.IsCancellationRequested) // Make sure we are not cancelled
                        receiver.Tell(message);
                    return;
                }
                    );
        }

        /// <summary>
        /// Both branches report Actor.Final, so the system never handles a message itself; it only
        /// forwards or buffers it.
        /// </summary>
        protected override int OnReceived(Message m)
        {
            // Intercept messages in Boot Phase
            if (_rootActor != null)
            {
                _rootActor.Tell(m);
                return Actor.Final;
            }
            else
            {
                _startupqueue.Enqueue(m);
            }

            return Actor.Final;
        }

        public T CreateRootActor<T>() where T : Actor, new()
        {
            // The new actor gets this system as both parent and system.
            T actor = new T();
            actor.Initialize(this, this);
            // Set before draining, so messages arriving during the drain go straight to the new
            // root instead of the queue.
            _rootActor = actor;

            // Empty the Startup queue
            while (!_startupqueue.IsEmpty)
            {
                Message m;
                if (_startupqueue.TryDequeue(out m))
                {
                    _rootActor.Tell(m);
                }
            }

            return actor;
        }

        public void SubscribeRootActor(Type t)
        {
            _rootActor.Subscribe(t);
        }

        public static ActorSystem CreateActorSystem()
        {
            ActorSystem _as = new ActorSystem();
            // The instance is initialized with no parent, only after its constructor has already
            // built the child actors.
            _as.Initialize(null, _as);

            return _as;
        }

    }
    
}
