/*
 * Contract for a service that holds an actor system and a cancellation token, creates and
 * subscribes root actors, and passes messages on either at once or after a delay in milliseconds.
 */
using System;
using System.Threading;
using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using Xamarin.Forms;

namespace RalroNex.Services
{
    public interface IActorSystemService
    {
        CancellationToken Token { get; }
        ActorSystem Instance { get; }
        T CreateRootActor<T>() where T: Actor, new();
        void Schedule(Actor receiver, Message message, int millis);
        void SubscribeRootActor(Type t);
        /// <summary>
        /// The sender defaults to null, so a log entry needs no actor.
        /// </summary>
        void Log(SEVERITY severity, string message, Actor sender = null);
        void Tell(Message msg);
        Actor BoundaryRouter { get; }
        RootActor RootActor { get; }
    }
}
