/*
 * A Xamarin.Forms control shows the measurement state on its start/stop button and passes
 * fitting-button presses on to its page. The bindable Status property calls UpdateStatus on each
 * change, and that repaints the button through ShowStatus. A separate trigger action turns an
 * Image to a set angle.
 */
using System;
using RalroNex.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.Models.Enums;

namespace RalroNex.UserControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GXPageControlsMenu : ContentView
    {
        public Status Status
        {
            get => (Status)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        /// <summary>
        /// The default is NotInitialized and the binding is one-way. UpdateStatus is the change
        /// callback, so only the page that binds Status drives the button.
        /// </summary>
        public static readonly BindableProperty StatusProperty =
        BindableProperty.Create("Status", typeof(Status), typeof(GXPageControlsMenu), Status.NotInitialized, BindingMode.OneWay, null, UpdateStatus);

        /// <summary>
        /// The fitting button; the page opens or closes the fitting panel.
        /// </summary>
        public event EventHandler HyperbolaFittingMenuButtonClicked;

        public GXPageControlsMenu()
        {
            InitializeComponent();
            // The change callback does not run for the default value, so without this call the
            // button would keep its XAML look. With the default NotInitialized it falls to the
            // gray Start case.
            ShowStatus(Status);
        }

        private static void UpdateStatus(BindableObject bindable, object oldValue, object newValue)
        {
            ((GXPageControlsMenu)bindable).ShowStatus((Status)newValue);
        }

        // The start/stop button shows what a press does now: start, stop, or nothing while the
        // last press is being handled.
        private void ShowStatus(Status status)
        {
            switch (status)
            {
                case Status.Measuring:
                    MeasureButton.Text = AppResources.Stopmeasurement;
                    MeasureButton.BackgroundColor = Color.Red;
                    break;
                case Status.Pending:
                    MeasureButton.Text = "...";
                    MeasureButton.BackgroundColor = Color.Orange;
                    break;
                case Status.Idle:
                    MeasureButton.Text = AppResources.Start;
                    MeasureButton.BackgroundColor = Color.Green;
                    break;
                // This covers NotInitialized and any other Status value: the button reads Start
                // but is gray, unlike the green Idle case.
                default:
                    MeasureButton.Text = AppResources.Start;
                    MeasureButton.BackgroundColor = Color.Gray;
                    break;
            }
        }

        private void FittingButton_Clicked(object sender, EventArgs e)
        {
            // If nothing is subscribed, the click does nothing. Subscribers get this control as
            // the sender, not the button.
            HyperbolaFittingMenuButtonClicked?.Invoke(this, e);
        }
    }

    public class ImageRotatorAction : TriggerAction<Image>
    {
        public int ToDegree { get; set; }

        protected override void Invoke(Image sender)
        {
            // RotateTo turns the image to the absolute angle ToDegree, for example 180, over 100
            // ms. The returned task is not awaited, so the trigger returns at once.
            sender.RotateTo(ToDegree, 100, Easing.BounceIn);
        }
    }
}
