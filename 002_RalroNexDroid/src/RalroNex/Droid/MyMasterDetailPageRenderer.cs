/*
 * Registers a renderer for MasterDetailPage that adds nothing to the AppCompat base renderer, so
 * these pages draw exactly as the base renderer draws them.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.AppCompat.View.Menu;
using Google.Android.Material.BottomNavigation;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android.AppCompat;
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.MasterDetailPage), typeof(RalroNex.Droid.RalroNex.Droid.MyMasterDetailPageRenderer))]
namespace RalroNex.Droid.RalroNex.Droid
{
	public class MyMasterDetailPageRenderer : Xamarin.Forms.Platform.Android.AppCompat.MasterDetailPageRenderer
    {
        public MyMasterDetailPageRenderer()
        {
        }
    }
}
