/*
 * Relays log-window events from an actor system to UI callbacks. Each LogWindowService object
 * forwards to one static inner instance, which is built under a lock by the first constructor
 * call. That instance creates a BoundaryReceiverActor and routes three message types to three
 * callback lists. Start and stop requests go back to the actor system as messages.
 */
using System;
using System.Collections.Generic;
using RalroNex.Interfaces;
using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using Xamarin.Forms;

namespace RalroNex.Services
{
    public class LogWindowService : ILogWindowService
    {
        /// <summary>
        /// Every wrapper object forwards to this one shared instance, so a callback registered
        /// through one wrapper fires for messages seen by all of them.
        /// </summary>
        private static LogWindowServiceInstance _instance = null;
        private static object _instanceLock = new object();

        public LogWindowService()
        {
            // The lock makes concurrent first constructions create only one instance. Later
            // constructions find it already set and do nothing.
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new LogWindowServiceInstance();
                }
            }
        }

        public void OnLogWindowFeed(Action<MsgLog> action)
        {
            _instance.OnLogWindowFeed(action);
        }

        public void OnRefreshLogWindow(Action action)
        {
            _instance.OnLogRefresh(action);
        }

        public void OnLogWindowPurge(Action onLogWindowPurge)
        {
            _instance.OnLogWindowPurge(onLogWindowPurge);
        }

        public void StartLogWindowFeed()
        {
            _instance.StartLogWindowFeed();
        }

        public void StopLogWindowFeed()
        {
            _instance.StopLogWindowFeed();
        }

        private class LogWindowServiceInstance
        {
            private IActorSystemService _actorSystem;
            /// <summary>
            /// Each callback list is also its own lock object, so registration and dispatch on the
            /// same list never overlap.
            /// </summary>
            private List<Action<MsgLog>> _onLogWindowFeed = new List<Action<MsgLog>>();
            private List<Action> _onRefreshLogWindow = new List<Action>();
            private List<Action> _onPurgeLogWindow = new List<Action>();

            public LogWindowServiceInstance()
            {
                // The actor system comes from the Xamarin.Forms DependencyService, so an
                // IActorSystemService must be registered before the first LogWindowService is
                // constructed.
                _actorSystem = DependencyService.Get<IActorSystemService>();
                // The receiver actor is where feed, refresh and purge messages arrive. Each
                // handler below fans its message out to the matching callback list.
                var receiver = _actorSystem.RootActor.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);

                receiver.OnMessage<MsgLogWindowFeed>(msg =>
                {
                    // Only messages whose runtime type is exactly MsgLogWindowFeed get past this
                    // check, so a subtype would be dropped. The other two handlers apply the same
                    // test.
                    if (msg.GetType() != typeof(MsgLogWindowFeed))
                    {
                        return;
                    }

                    lock (_onLogWindowFeed)
                    {
                        MsgLog log = ((MsgLogWindowFeed) msg).LogEntry;
                        // Debug and Trace entries never reach the window. Every other severity
                        // goes to every registered callback in registration order.
                        if (log.Severity == SEVERITY.Debug || log.Severity == SEVERITY.Trace)
                        {
                            return;
                        }

                        foreach (Action<MsgLog> action in _onLogWindowFeed)
                        {
                            action.Invoke(log);
                        }
                    }
                });

                receiver.OnMessage<MsgRefreshLogWindow>(msg =>
                {
                    if (msg.GetType() != typeof(MsgRefreshLogWindow))
                    {
                        return;
                    }

                    // Callbacks run while the list lock is held, so a registration from another
                    // thread waits until the dispatch finishes.
                    lock (_onRefreshLogWindow)
                    {
                        foreach (Action action in _onRefreshLogWindow)
                        {
                            action.Invoke();
                        }
                    }
                });

                receiver.OnMessage<MsgLogWindowPurge>(msg =>
                {
                    if (msg.GetType() != typeof(MsgLogWindowPurge))
                    {
                        return;
                    }

                    lock (_onPurgeLogWindow)
                    {
                        foreach (Action action in _onPurgeLogWindow)
                        {
                            action.Invoke();
                        }
                    }
                });
            }

            public void StartLogWindowFeed()
            {
                // Start and stop are sent as messages carrying the actor system instance. Log
                // entries then arrive later through the receiver, not from this call.
                _actorSystem.Tell(new MsgStartLogWindowFeed(_actorSystem.Instance));
            }

            public void StopLogWindowFeed()
            {
                _actorSystem.Tell(new MsgStopLogWindowFeed(_actorSystem.Instance));
            }

            public void OnLogWindowFeed(Action<MsgLog> action)
            {
                lock (_onLogWindowFeed)
                {
                    // Duplicates are found by delegate equality, so the same method on the same
                    // target is stored once and runs once per message.
                    if (!_onLogWindowFeed.Contains(action))
                    {
                        _onLogWindowFeed.Add(action);
                    }
                }
            }

            public void OnLogRefresh(Action action)
            {
                lock (_onRefreshLogWindow)
                {
                    if (!_onRefreshLogWindow.Contains(action))
                    {
                        _onRefreshLogWindow.Add(action);
                    }
                }
            }

            internal void OnLogWindowPurge(Action action)
            {
                lock (_onPurgeLogWindow)
                {
                    if (!_onPurgeLogWindow.Contains(action))
                    {
                        _onPurgeLogWindow.Add(action);
                    }
                }
            }
        }
    }
}
