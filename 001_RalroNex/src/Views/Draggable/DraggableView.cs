/*
 * Holds a view's drag settings as bindable properties and tracks whether a drag is in progress.
 * DragStarted and DragEnded each update IsDragging before raising their event, so handlers already
 * see the new flag. Each view gets its own Position instance.
 */
using System;
using RalroNex.Models;
using Xamarin.Forms;

namespace RalroNex.Views.Draggable
{
    /// <summary>
    /// A view the user can drag: the Android renderer places the native view at Position (in
    /// pixels) after each layout and reports the start of a drag (a long press) through
    /// DragStarted; DragEnded closes it. DragDirection and DragMode say which axes and which
    /// gesture the drag uses.
    /// </summary>
    public class DraggableView : ContentView
    {
        public event EventHandler DragStart;

        public event EventHandler DragEnd;

        public static readonly BindableProperty DragDirectionProperty =
                        BindableProperty.Create(propertyName: "DragDirection",
                                                returnType: typeof(DragDirectionType),
                                                declaringType: typeof(DraggableView),
                                                defaultValue: DragDirectionType.All);

        public static readonly BindableProperty DragModeProperty =
                        BindableProperty.Create(propertyName: "DragMode",
                                                returnType: typeof(DragMode),
                                                declaringType: typeof(DraggableView),
                                                defaultValue: DragMode.LongPress);

        /// <summary>
        /// Starts false. Only DragStarted and DragEnded change it here, but the public setter lets
        /// other code set it without raising either event.
        /// </summary>
        public static readonly BindableProperty IsDraggingProperty =
                        BindableProperty.Create(propertyName: "IsDragging",
                                                returnType: typeof(bool),
                                                declaringType: typeof(DraggableView),
                                                defaultValue: false);

        /// <summary>
        /// defaultValueCreator builds a new TouchEvent(0, 0) for each view, so views never share
        /// one default Position object.
        /// </summary>
        public static readonly BindableProperty PositionProperty =
                        BindableProperty.Create(propertyName: "Position",
                                                returnType: typeof(TouchEvent),
                                                declaringType: typeof(DraggableView),
                                                defaultValueCreator: bindable => new TouchEvent(0, 0));

        public DragDirectionType DragDirection
        {
            get => (DragDirectionType)GetValue(DragDirectionProperty);
            set => SetValue(DragDirectionProperty, value);
        }

        public DragMode DragMode
        {
            get => (DragMode)GetValue(DragModeProperty);
            set => SetValue(DragModeProperty, value);
        }

        public bool IsDragging
        {
            get => (bool)GetValue(IsDraggingProperty);
            set => SetValue(IsDraggingProperty, value);
        }

        /// <summary>The view's top-left corner on screen, in pixels.</summary>
        public TouchEvent Position
        {
            get => (TouchEvent)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public void DragStarted()
        {
            // Set before the event is raised, so DragStart handlers already read IsDragging as
            // true.
            IsDragging = true;
            DragStart?.Invoke(this, EventArgs.Empty);
        }

        public void DragEnded()
        {
            // Cleared before the event is raised, so DragEnd handlers read false. DragEnd is
            // raised even when no drag was started, because nothing checks the current IsDragging
            // value.
            IsDragging = false;
            DragEnd?.Invoke(this, EventArgs.Empty);
        }
    }
}
