/*
 * An Entry renderer that switches the native field to a numeric keyboard allowing decimals but no
 * sign, and gives it a transparent background. It does nothing until the native control exists.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Xamarin.Forms.Platform.Android;

namespace RalroNex.Droid.Renderers
{
    public class NumberEntryRenderer : EntryRenderer
    {
        public NumberEntryRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(global::Xamarin.Forms.Platform.Android.ElementChangedEventArgs<global::Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);

            if (Control == null) { return; }
            // Without the signed flag, the keyboard offers no minus key.
            Control.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

            var gd = new GradientDrawable();
            gd.SetColor(Color.Transparent.ToArgb());

            Control?.SetBackgroundDrawable(gd);
        }
    }
}
