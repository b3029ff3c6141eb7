/*
 * Shows traffic data through a view model resolved from DependencyService, and keeps the antenna
 * service's traffic data running only while the page is on screen.
 */
using RalroNex.Interfaces;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrafficDataPage : ContentPage
    {
        private readonly IAntennaService _antenna;
        private readonly ITrafficDataViewModel viewModel;

        public TrafficDataPage()
        {
            // The binding context is set before InitializeComponent, so bindings declared in XAML
            // resolve against the view model.
            BindingContext = viewModel = DependencyService.Get<ITrafficDataViewModel>();
            _antenna = DependencyService.Get<IAntennaService>();
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _antenna.StartTraficData(5000);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Pairs with the start call in OnAppearing, so each appearance has a matching stop.
            _antenna.StopTraficData();
        }
    }
}
