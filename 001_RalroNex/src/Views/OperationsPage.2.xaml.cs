using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using RalroNex.Models;
using System.Timers;
using RalroNex.Animation;
using RalroNex.Helpers;
using Xamarin.Essentials;


namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OperationsPage : ContentPage
    {

    }
}
