/*
 * Hosts the app's master-detail shell and switches its detail page. NavigateFromMenu takes a menu
 * item id, builds a NavigationPage for that id on first use, caches it, and swaps it in as the
 * detail page. Before the swap, a MsgPageChanged message carrying the target menu type is
 * broadcast through MessagingCenter. The constructor also listens for MsgAlert messages and shows
 * their text as toasts through the IToaster service. Navigation failures are logged through the
 * actor system service instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Messages;
using Xamarin.Forms;

namespace RalroNex.Views
{
    [DesignTimeVisible(false)]
    public partial class MainPage : MasterDetailPage
    {
        /// <summary>
        /// Detail pages are cached here, keyed by MenuItemType value. Each page is built once and
        /// reused, so returning to a menu item shows the same page instance with its navigation
        /// stack.
        /// </summary>
        private Dictionary<int, NavigationPage> MenuPages = new Dictionary<int, NavigationPage>();
        private IActorSystemService _actorService;

        public MainPage()
        {
            InitializeComponent();
            // Resolved once here and used only by the catch in NavigateFromMenu for logging.
            _actorService = DependencyService.Get<IActorSystemService>(DependencyFetchTarget.GlobalInstance);

            // Show the master page instead of always showing the detail page upon rotation
            MasterBehavior = MasterBehavior.SplitOnPortrait;

            // The toaster is looked up again for each message rather than stored, and the
            // subscription is registered with this page as subscriber.
            MessagingCenter.Subscribe<MsgAlert>(this, MsgAlert.LONG, (msg) =>
            {
                var toaster = DependencyService.Get<IToaster>(DependencyFetchTarget.GlobalInstance);

                toaster.LongAlert(msg.Message);
            });

            // Handled the same way as the LONG subscription, also through LongAlert.
            MessagingCenter.Subscribe<MsgAlert>(this, MsgAlert.SHORT, (msg) =>
            {
                var toaster = DependencyService.Get<IToaster>(DependencyFetchTarget.GlobalInstance);

                toaster.LongAlert(msg.Message);
            });
        }

        /// <summary>
        /// Passes the refresh straight through to the master menu control.
        /// </summary>
        public void UpdateMenu()
        {
            MasterMenu.UpdateMenu();
        }

        /// <summary>
        /// Any exception is caught and logged, including the one raised at the cache lookup for an
        /// id the switch does not handle, so the returned task does not fault.
        /// </summary>
        public async Task NavigateFromMenu(int id, bool navigateFromHome = false)
        {
            try
            {
                NavigationPage newPage;

                // With navigateFromHome set, the detail page is left unchanged and the id is only
                // passed to the menu's SetMeasurementSelected.
                if (navigateFromHome)
                {
                    await MasterMenu.SetMeasurementSelected(id);
                    return;
                }

                // Pages are created only the first time an id is seen, so selecting Settings twice
                // builds one MeasurementSettingsPage. Every page gets white bar text.
                if (!MenuPages.ContainsKey(id))
                {
                    switch (id)
                    {
                        case (int)MenuItemType.Operations:
                            MenuPages.Add(id, new NavigationPage(new OperationsPage())
                            {
                                BarTextColor = Color.White
                            });
                            break;

                        case (int)MenuItemType.HomeView:
                            MenuPages.Add(id, new NavigationPage(new HomePage())
                            {
                                BarTextColor = Color.White
                            });
                            break;

                        case (int)MenuItemType.Settings:
                            MenuPages.Add(id, new NavigationPage(new MeasurementSettingsPage())
                            {
                                BarTextColor = Color.White
                            });
                            break;

                        case (int)MenuItemType.About:
                            MenuPages.Add(id, new NavigationPage(new AboutPage())
                            {
                                BarTextColor = Color.White
                            });
                            break;

                        case (int)MenuItemType.Logs:
                            MenuPages.Add(id, new NavigationPage(new ServicePage())
                            {
                                BarTextColor = Color.White
                            });
                            break;

                        case (int)MenuItemType.Measurement:
                            MenuPages.Add(id, new NavigationPage(new GXPage())
                            {
                                BarTextColor = Color.White
                            });
                            break;

                        case (int)MenuItemType.GridMeasurement:
                            MenuPages.Add(id, new NavigationPage(new GridProjectPage())
                            {
                                BarTextColor = Color.White
                            });
                            break;

                        case (int)MenuItemType.HelpAndSupport:
                            MenuPages.Add(id, new NavigationPage(new HelpAndSupportPage())
                            {
                                BarTextColor = Color.White
                            });
                            break;
                    }
                }
                // For an id the switch does not match, nothing was added, so this indexer throws
                // and control goes to the catch.
                newPage = MenuPages[id];
                if (newPage != null)
                {
                    // After a 200 ms pause, both updates are queued on the main thread. The menu
                    // is hidden first, then MsgPageChanged is sent before Detail is replaced, so
                    // subscribers get the new MenuItemType just before the swap.
                    await Task.Delay(200);

                    Device.BeginInvokeOnMainThread(() => IsPresented = false);
                    Device.BeginInvokeOnMainThread( new Action(()=>
                    { 
                        MessagingCenter.Send<MsgPageChanged>(new MsgPageChanged() { ToPageType = (MenuItemType)id }, "MessageChanged");
                        Detail = newPage; 
                    }));
                    // A full garbage collection is requested after every navigation that reaches
                    // this point.
                    GC.Collect();
                }
            }
            catch (Exception e)
            {
                // Logged with Error severity and the exception's full text, including its stack
                // trace.
                _actorService.Log(SEVERITY.Error, "NavigateFromMenu: Unexpected exception: " + e.ToString());
            }
        }
    }
}
