/*
 * Lets a DraggableView be picked up by a long press and places it from its Position on each layout
 * pass. A long press tells the shared view that a drag started and sets a local touched flag.
 * Every layout pass then moves the native view to the view's XPos and YPos.
 */
using Android.Content.Res;
using Android.Views;
using RalroNex.Views.Draggable;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Point = Xamarin.Forms.Point;

[assembly: Xamarin.Forms.ExportRenderer(typeof(RalroNex.Views.Draggable.DraggableView), typeof(RalroNex.Droid.Renderers.DraggableViewRenderer))]
namespace RalroNex.Droid.Renderers
{
    // change Xamarin.Forms.View to another type of view if desired
    public class DraggableViewRenderer : VisualElementRenderer<Xamarin.Forms.View>
    {
        float _dX, _dY;
        bool _touchedDown;


        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.View> e)
        {
            base.OnElementChanged(e);

            // Unsubscribing from the old element and subscribing for the new one keeps exactly one
            // long-click handler when the element is replaced.
            if (e.OldElement != null)
            {
                LongClick -= HandleLongClick;
            }

            if (e.NewElement != null)
            {
                LongClick += HandleLongClick;
            }
        }

        void HandleLongClick(object sender, LongClickEventArgs e)
        {
            var view = Element as DraggableView;
            // Views of other types are ignored; only DraggableView has a drag to start.
            if (view == null) return;
            
            view.DragStarted();
            _touchedDown = true;
        }
        
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            var view = Element as DraggableView;
            if (view == null) return;           
            
            // Applied after base layout, so these values override the layout's placement; SetX and
            // SetY take them as pixel offsets.
            SetX(view.Position.XPos);
            SetY(view.Position.YPos);
        }
    }
}
