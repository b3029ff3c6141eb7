using RalroNex.Models.Enums;
using RalroNex.Views;
using Xamarin.Forms;

namespace RalroNex.ViewModels
{
    public partial class HomeViewModel
    {
        private MainPage RootPage => Application.Current.MainPage as MainPage;

        partial void OpenMeasurementPage(MenuItemType menuItemType)
        {
            // The menu selects the page: a 3D project's measurement entry leads to the grid page.
            _ = RootPage?.NavigateFromMenu((int)menuItemType, true);
        }
    }
}
