/*
 * Exposes one shared ActorSystem to callers through IActorSystemService. The first constructor
 * call creates the system under a lock; later instances reuse the same static system, and each
 * member forwards directly to it.
 */
using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RalroNex.Services
{
    public class ActorSystemService : IActorSystemService
    {
        /// <summary>
        /// Static, so every ActorSystemService instance in the process talks to the same system.
        /// </summary>
        private static ActorSystem _actorSystem = null;
        private static object _lockActorSystem = new object();


        public ActorSystemService()
        {
            // The lock with the null check ensures concurrent first constructions create the
            // system only once.
            lock (_lockActorSystem)
            {
                if (_actorSystem == null)
                {
                    _actorSystem = ActorSystem.CreateActorSystem();
                }
            }
        }

        public ActorSystem Instance { get { return _actorSystem; } }

        #region IActorSystem Support
        public CancellationToken Token { get { return _actorSystem.Token; } }

        public void Log(SEVERITY severity, string message, Actor sender = null)
        {
            Instance.Log(severity, message, sender);
            return;
        }

        public T CreateRootActor<T>() where T : Actor, new()
        {
            return _actorSystem.CreateRootActor<T>();
        }

        public void Schedule(Actor receiver, Message message, int millis)
        {
            _actorSystem.Schedule(receiver, message, millis);
            return;
        }

        public void SubscribeRootActor(Type t)
        {
            _actorSystem.SubscribeRootActor(t);
        }

        /// <summary>
        /// Goes through the system's own Tell, so the message reaches the root actor or is buffered
        /// if no root exists yet.
        /// </summary>
        public void Tell(Message msg)
        {
            _actorSystem.Tell(msg);
            return;
        }

        public Actor BoundaryRouter { get { return _actorSystem.BoundaryRouter; } }

        public RootActor RootActor { get { return _actorSystem.RootActor; } }

        #endregion

    }
}
