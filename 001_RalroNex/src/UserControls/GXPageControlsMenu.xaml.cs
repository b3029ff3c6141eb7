using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.Models.Enums;

namespace RalroNex.UserControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GXPageControlsMenu : ContentView
    {
        public Status Status { get; set; } = Status.NotInitialized;

        public static readonly BindableProperty StatusProperty =
        BindableProperty.Create("Status", typeof(Status), typeof(GXPageControlsMenu), Status.NotInitialized, BindingMode.OneWay, null, UpdateStatus);
    }

    public class ImageRotatorAction : TriggerAction<Image>
    {
        public int ToDegree { get; set; }

        protected override void Invoke(Image sender)
        {
            // RotateTo sets an absolute angle, so firing again with the same ToDegree leaves the
            // arrow still. The 100 ms animation isn't awaited, so Invoke returns before it ends.
            sender.RotateTo(ToDegree, 100, Easing.BounceIn);
        }
    }
}
