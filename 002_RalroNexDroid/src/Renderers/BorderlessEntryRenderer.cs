/*
 * Renders BorderlessEntry as a numeric field with a transparent background. For EditText controls
 * it limits typing to signed decimal numbers through both the key listener and the input type. The
 * native control is only changed once it exists.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Text.Method;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(RalroNex.UserControls.BorderlessEntry), typeof(RalroNex.Droid.Renderers.BorderlessEntryRenderer))]
namespace RalroNex.Droid.Renderers
{
    public class BorderlessEntryRenderer : EntryRenderer
    {
        public BorderlessEntryRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);

            if (Control == null) { return; }
            // This number-only type is replaced below by the signed decimal type whenever the
            // control is an EditText.
            Control.InputType = Android.Text.InputTypes.ClassNumber;

            var gd = new GradientDrawable();
            gd.SetColor(Android.Graphics.Color.Transparent.ToArgb());

            Control?.SetBackgroundDrawable(gd);
            
            if (Control is EditText editText)
            {
                // The two true arguments allow a sign and a decimal point, so only digits, the
                // minus sign and the decimal separator can be typed.
                editText.KeyListener = DigitsKeyListener.GetInstance(true, true);
                // Sets the keyboard to a numeric layout with sign and decimal keys, matching the
                // listener above.
                editText.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.NumberFlagSigned;   
            }
        }
    }
}
