using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.Services;
using RalroNex.Models.Enums;
using RalroNex.ViewModels;
using Rg.Plugins.Popup.Extensions;
using RalroNex.Models;

namespace RalroNex.Views
{
    /// <summary>
    /// Members named Test1 and Test2 with implicit values 0 and 1.
    /// </summary>
    public enum MeasurementSetting
    {
        Test1,
        Test2
    }
}
