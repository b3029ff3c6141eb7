/*
 * Builds and drives the side navigation menu: it fills a list of menu entries, shows it in
 * ListViewMenu and turns a tapped entry into a navigation call on the app's MainPage. The entries
 * depend on the stored user security level, and CreateMenuItems replaces the list each time it
 * runs. A tap passes the entry's Id through SetMeasurementSelected, which may reroute measurement
 * requests by project type before navigating.
 */
using RalroNex.Interfaces;
using System;
using RalroNex.Resx;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.Models;
using RalroNex.Models.Enums;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(false)]

    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Rebuilt as a new list by CreateMenuItems. Code here selects entries by fixed position,
        /// so the first five entries must keep their order.
        /// </summary>
        public List<HomeMenuItem> menuItems;

        private readonly IProjectService _projectService;
        private readonly IToaster _toaster;

        /// <summary>
        /// The services are resolved before the menu is built, and the first entry (Home) starts
        /// out selected.
        /// </summary>
        public MenuPage()
        {

            InitializeComponent();

            _projectService = DependencyService.Get<IProjectService>();
            _toaster = DependencyService.Get<IToaster>();

            CreateMenuItems();

            ListViewMenu.ItemsSource = menuItems;

            ListViewMenu.SeparatorVisibility = SeparatorVisibility.None;

            ListViewMenu.SelectedItem = menuItems[0];

        }

        /// <summary>
        /// Rebuilds the list so a changed security level takes effect. A new list is assigned to
        /// ItemsSource on the main thread, and index 2 (Settings) is then selected.
        /// </summary>
        public void UpdateMenu()
        {

            CreateMenuItems();

            Device.BeginInvokeOnMainThread(() =>
            {
                ListViewMenu.ItemsSource = menuItems;
            });

            Device.BeginInvokeOnMainThread(() =>
            {
                ListViewMenu.SelectedItem = menuItems[2];
            });
        }

        private void CreateMenuItems()
        {

            menuItems = new List<HomeMenuItem>
                {
                new HomeMenuItem { Id = MenuItemType.HomeView, Title=AppResources.Start,GlyphIcon="\uf015"},
                new HomeMenuItem {Id = MenuItemType.Measurement, Title=AppResources.MeasurementSmall},
                new HomeMenuItem {Id = MenuItemType.Settings, Title=AppResources.Settings, GlyphIcon="\uf013"},
                new HomeMenuItem {Id = MenuItemType.HelpAndSupport, Title=AppResources.HelpandSupport, GlyphIcon="\uf059"},
                new HomeMenuItem {Id = MenuItemType.About, Title=AppResources.About, GlyphIcon="\uf05a" }
            };


            // Example: level 2 appends Logs and then Operations, level 1 appends only Operations,
            // and level 0 (the default when the key is absent) appends neither.
            if (Preferences.Get("USERSECURITYLEVEL", 0) == 2)
            {
                menuItems.Add(new HomeMenuItem { Id = MenuItemType.Logs, Title = "Logs", GlyphIcon = "\uf573" });
            }

            if (Preferences.Get("USERSECURITYLEVEL", 0) >= 1)
            {
                menuItems.Add(new HomeMenuItem { Id = MenuItemType.Operations, Title = "Operations", GlyphIcon = "\uf0ad" });
            }

        }

        /// <summary>
        /// A Measurement request in a 3D project becomes GridMeasurement. Either measurement id
        /// highlights the Measurement entry. When no project type is set, the user is shown a
        /// message and sent to id 0, and Home is re-selected after that navigation completes.
        /// </summary>
        public async Task SetMeasurementSelected(int id)
        {

            if (id == (int)MenuItemType.Measurement && _projectService.GetProjectType() == ProjectType.Project3D)
            {
                id = (int)MenuItemType.GridMeasurement;
            }

            if (id == (int)MenuItemType.Measurement || id == (int)MenuItemType.GridMeasurement)
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    ListViewMenu.SelectedItem = menuItems[1];
                });

                if (_projectService.GetProjectType() == ProjectType.Undefined)
                {

                    Device.BeginInvokeOnMainThread(() =>
                      {
                          _toaster.LongAlert(AppResources.ChooseNew2Dor3d);
                      });
                    await Task.Run(() => RootPage.NavigateFromMenu(0))
                        .ContinueWith(x =>
                        {
                            Device.BeginInvokeOnMainThread(() =>
                                ListViewMenu.SelectedItem = menuItems.First(menuItem => menuItem.Id == MenuItemType.HomeView) ?? ListViewMenu.SelectedItem);
                        });
                    return;
                }
            }
            await Task.Run(() => RootPage.NavigateFromMenu(id));
        }

        /// <summary>
        /// Reads the Id from the list's current selection. The returned task is not awaited, so the
        /// handler returns at once.
        /// </summary>
        void MyItemTapped(object sender, ItemTappedEventArgs e)
        {

            int id = (int)((HomeMenuItem)((ListView)sender).SelectedItem).Id;

            _ = SetMeasurementSelected(id);

        }

        /// <summary>
        /// Null when the application's MainPage is not a MainPage instance.
        /// </summary>
        MainPage RootPage => Application.Current.MainPage as MainPage;
    }
}
