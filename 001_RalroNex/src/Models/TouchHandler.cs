/*
 * Turns SkiaSharp touch events from up to two fingers into UserInteraction objects (short press,
 * long press, move, release and pinch) and passes each one to the callback given at construction.
 * OnTouchEffectAction keeps an event per finger id in _touchPoints and shares the start time,
 * start point, long-press flag and pinch flag across calls, so it relies on one gesture at a time
 * arriving in press, move, release order. A finger is added on its first event and removed on
 * Released or Exited, which also clears the long-press flag and the zoom timing. Exceptions inside
 * the handler are swallowed, and the event is still marked handled.
 */
using RalroNex.Models.UserInteraction;
using RalroNex.Services.Utils;
using System;
using System.Collections.Generic;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace RalroNex.Models
{
    internal class TouchHandler
    {
        /// <summary>
        /// Keyed by touch id; ids above 1 never get in. Holds the last recorded event per finger,
        /// which MoveAction uses as its start point and pinch spreads are measured from.
        /// </summary>
        readonly Dictionary<long, SKTouchEventArgs> _touchPoints = new Dictionary<long, SKTouchEventArgs>();
        private DateTime _startTimeOfUserAction;
        private SKPoint _startPointOfUserAction;
        /// <summary>
        /// Set when a long press fires during Moved, so that it fires only once per touch and
        /// Released does not send a second press.
        /// </summary>
        private bool _longPressDetected;
        /// <summary>
        /// True from the second finger's press until the first PinchAction is sent, which carries
        /// it as IsStart.
        /// </summary>
        private bool _startPinchDetected;
        /// <summary>
        /// Milliseconds the last pinch callback took; reset to 0 at pinch start and on each
        /// release.
        /// </summary>
        private double _timeToExecuteZoom;

        private readonly Action<UserInteraction.UserInteraction> UpdateUserInteraction;

        public TouchHandler(Action<UserInteraction.UserInteraction> updateUserInteraction)
        {
            UpdateUserInteraction = updateUserInteraction;
        }

        /// <summary>
        /// Returns the midpoint, e.g. (0,0) and (100,40) give (50,20).
        /// </summary>
        SKPoint GetCenterOfPinch(SKPoint t1, SKPoint t2)
        {
            float x1 = t1.X, x2 = t2.X, y1 = t1.Y, y2 = t2.Y;
            float xc = (x1 + x2) / 2, yc = (y1 + y2) / 2;
            return new SKPoint(xc, yc);
        }

        public void OnTouchEffectAction(object sender, SKTouchEventArgs args)
        {
            // Ids above 1 are marked handled and ignored, so a third finger changes no state.
            if (args.Id > 1)
            {
                args.Handled = true;
                return;
            }

            // Only the first event for an id is stored here; later positions are written in by the
            // Moved branches.
            if (!_touchPoints.ContainsKey(args.Id))
            {
                _touchPoints.Add(args.Id, args);
            }

            try
            {
                var now = DateTime.UtcNow;

                switch (args.ActionType)
                {
                    case SKTouchAction.Pressed:

                    case SKTouchAction.Entered:
                        
                        // One finger starts a press. A second finger starts a pinch measured from
                        // the midpoint of both, which replaces the first finger's start point.
                        if (_touchPoints.Count == 1)
                        {
                            _startTimeOfUserAction = now;
                            _startPointOfUserAction = args.Location;
                        }
                        else
                        {
                            // Indexing by 0 and 1 needs both keys present; if one is missing, the
                            // exception is caught below and the event has no effect.
                            _startPointOfUserAction = GetCenterOfPinch(_touchPoints[0].Location, _touchPoints[1].Location);
                            _startPinchDetected = true;

                            _timeToExecuteZoom = 0;
                        }
                        break;

                    case SKTouchAction.Moved:

                        if (_touchPoints.Count == 1)
                        {
                            // Within the 10-unit tolerance of the start point, a finger held for
                            // 500 ms or more becomes a long press on its next Moved event. A
                            // finger that produces no Moved event is judged at release instead.
                            if (_startPointOfUserAction.IsClose(args.Location, 10f))
                            {
                                if (!_longPressDetected && CheckIfLongPress(now, _startTimeOfUserAction, 500))
                                {
                                    _longPressDetected = true;

                                    LongPressAction tempUserInteraction = new LongPressAction
                                    {
                                        StartXPosOfUserAction = _startPointOfUserAction.X,
                                        StartYPosOfUserAction = _startPointOfUserAction.Y
                                    };

                                    UpdateUserInteraction(tempUserInteraction);

                                }
                            }
                            else
                            {
                                // Each move runs from the last stored position to the current one,
                                // so a drag arrives as a chain of short segments rather than one
                                // segment from the start.
                                MoveAction tempUserInteraction = new MoveAction
                                {
                                    StartXPosOfUserAction = _touchPoints[args.Id].Location.X,
                                    StartYPosOfUserAction = _touchPoints[args.Id].Location.Y,
                                    StopXPosOfUserAction = args.Location.X,
                                    StopYPosOfUserAction = args.Location.Y
                                };

                                UpdateUserInteraction(tempUserInteraction);

                                _touchPoints[args.Id] = args;
                            }
                        }
                        else
                        {
                            var nowZoom = DateTime.UtcNow;

                            // The spread is measured before and after storing the moving finger,
                            // so the ratio reflects only this event.
                            var xFingersWidthBefore = Math.Abs(_touchPoints[0].Location.X - _touchPoints[1].Location.X);
                            var yFingersWidthBefore = Math.Abs(_touchPoints[0].Location.Y - _touchPoints[1].Location.Y);

                            _touchPoints[args.Id] = args;

                            var xFingersWidthAfter = Math.Abs(_touchPoints[0].Location.X - _touchPoints[1].Location.X);
                            var yFingersWidthAfter = Math.Abs(_touchPoints[0].Location.Y - _touchPoints[1].Location.Y);

                            // A pinch is sent if the previous pinch callback took under 250 ms, or
                            // whenever the x spread grew. After a slow callback, moves whose x
                            // spread does not grow are dropped until a faster pinch is sent or a
                            // release resets the timing.
                            if (_timeToExecuteZoom < 250 || xFingersWidthAfter > xFingersWidthBefore)
                            {
                                // This is the angle of the line between the fingers: above 60°
                                // XScale is held at 1, and below 30° YScale is. For example,
                                // spreads of 100 in x and 20 in y give about 11.3°, so only XScale
                                // changes. A zero x spread makes the quotient infinite and the
                                // angle 90°.
                                double radians = Math.Atan(yFingersWidthAfter / xFingersWidthAfter);
                                double degree = radians * 180 / Math.PI;

                                PinchAction tempUserInteraction = new PinchAction
                                {
                                    StartXPosOfUserAction = _startPointOfUserAction.X,
                                    StartYPosOfUserAction = _startPointOfUserAction.Y,
                                    XScale = degree > 60 ? 1.0f : (xFingersWidthAfter / xFingersWidthBefore),
                                    YScale = degree < 30 ? 1.0f : (yFingersWidthAfter / yFingersWidthBefore),
                                    IsStart = _startPinchDetected
                                };

                                UpdateUserInteraction(tempUserInteraction);

                                _startPinchDetected = false;

                                var nowZoom2 = DateTime.UtcNow;
                                // Times only the callback above, not the whole event.
                                _timeToExecuteZoom = (nowZoom2 - nowZoom).TotalMilliseconds;
                            }
                        }

                        break;

                    case SKTouchAction.Released:
                    case SKTouchAction.Exited:

                        // Lifting one of two fingers sends nothing; only the last remaining
                        // finger's release produces an action.
                        if (_touchPoints.Count == 1)
                        {
                            // A long press already sent during Moved, or a finger that left the
                            // tolerance, ends as a ReleaseAction instead of a press.
                            if (!_longPressDetected &&_startPointOfUserAction.IsClose(args.Location, 10f))
                            {
                                // A finger pressed at t and released at t+499 ms gives a short
                                // press; released at t+500 ms it gives a long press.
                                if (CheckIfLongPress(now, _startTimeOfUserAction, 500))
                                {
                                    LongPressAction tempUserInteraction = new LongPressAction
                                    {
                                        StartXPosOfUserAction = _startPointOfUserAction.X,
                                        StartYPosOfUserAction = _startPointOfUserAction.Y
                                    };

                                    UpdateUserInteraction(tempUserInteraction);
                                }
                                else
                                {
                                    ShortPressAction tempUserInteraction = new ShortPressAction
                                    {
                                        StartXPosOfUserAction = _startPointOfUserAction.X,
                                        StartYPosOfUserAction = _startPointOfUserAction.Y
                                    };

                                    UpdateUserInteraction(tempUserInteraction);
                                }
                            }
                            else
                            {
                                ReleaseAction tempUserInteraction = new ReleaseAction();

                                UpdateUserInteraction(tempUserInteraction);
                            }
                        }

                        // Runs for every released finger, so the next gesture starts with no zoom
                        // timing and no long-press flag.
                        _timeToExecuteZoom = 0;
                        _touchPoints.Remove(args.Id);
                        _longPressDetected = false;

                        break;
                }
            }
            catch (Exception)
            {
            }

            // Set on every path, including after a caught exception, since SkiaSharp keeps sending
            // the rest of a touch sequence only for handled events.
            args.Handled = true;
        }

        /// <summary>
        /// True once now is at least delay ms after previous; the exact boundary counts as a long
        /// press.
        /// </summary>
        bool CheckIfLongPress(DateTime now, DateTime previous, int delay)
        {
            return now.CompareTo(previous.AddMilliseconds(delay)) >= 0;
        }
    }
}
