/*
 * Renders BorderlessEditor with its native background replaced by a transparent GradientDrawable,
 * which drops the platform's default frame and underline. Nothing changes while the native control
 * does not exist.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Widget;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(RalroNex.UserControls.BorderlessEditor), typeof(RalroNex.Droid.Renderers.BorderlessEditorRenderer))]
namespace RalroNex.Droid.Renderers
{
    public class BorderlessEditorRenderer : EditorRenderer
    {
        public BorderlessEditorRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            if (Control == null) { return; }

            var gd = new GradientDrawable();
            // A drawable with only a transparent fill, and no stroke, leaves no visible border.
            gd.SetColor(Android.Graphics.Color.Transparent.ToArgb());

            Control?.SetBackgroundDrawable(gd);
        }
    }
}
