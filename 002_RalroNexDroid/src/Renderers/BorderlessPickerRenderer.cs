/*
 * Renders BorderlessPicker on the AppCompat picker renderer and gives the native control a
 * transparent GradientDrawable background, removing the default frame and underline. Nothing is
 * changed until the control exists.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Widget;

[assembly: Xamarin.Forms.ExportRenderer(typeof(RalroNex.UserControls.BorderlessPicker), typeof(RalroNex.Droid.Renderers.BorderlessPickerRenderer))]
namespace RalroNex.Droid.Renderers
{
    public class BorderlessPickerRenderer : Xamarin.Forms.Platform.Android.AppCompat.PickerRenderer
    {
        public BorderlessPickerRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Picker> e)
        {
            base.OnElementChanged(e);

           // The native control can still be missing here, so the background is only replaced once
           // it exists.
           if (Control != null)
            {
                var gd = new GradientDrawable();
                gd.SetColor(Color.Transparent.ToArgb());

                Control?.SetBackgroundDrawable(gd);
            }
           
        }
    }
}
