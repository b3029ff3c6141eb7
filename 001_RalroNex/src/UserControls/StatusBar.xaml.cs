/*
 * A status bar view whose bindings use the view model registered with the dependency service as
 * IStatusbarViewModel.
 */
using RalroNex.ViewModels.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatusBar : ContentView
    {
        public StatusBar()
        {
            // Set before InitializeComponent, so the XAML bindings find this context when they are
            // created.
            BindingContext = DependencyService.Get<IStatusbarViewModel>();

            InitializeComponent();
        }
    }
}
