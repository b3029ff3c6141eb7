/*
 * Replaces the default Android renderer for every Xamarin.Forms Entry, so each native text field
 * opens a numeric keyboard that also accepts decimals.
 */
using Android.Content;
using Android.Views.InputMethods;
using Android.Widget;
using RalroNex;
using RalroNex.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Entry), typeof(CustomEntryRenderer))]
namespace RalroNex.Droid
{
    public class CustomEntryRenderer : EntryRenderer
    {
        public CustomEntryRenderer(Context context) : base(context)
        {
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);  
            // Skips setup when no native control exists.
            if (Control == null)  
                return;  
  
            Control.InputType = Android.Text.InputTypes.NumberFlagDecimal|Android.Text.InputTypes.ClassNumber; //To restrict user input to a numeric keyboard.  
        }  
    }  
}
