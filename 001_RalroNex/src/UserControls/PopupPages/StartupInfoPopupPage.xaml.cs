/*
 * Popup page that introduces app features at startup, showing one feature's title, text and image
 * at a time. Next cycles through two features; Skip records a choice and closes the popup. Each
 * time the page appears, a fresh task is created and the first feature is shown. When the page
 * disappears, that task is completed so a caller can await PopupClosedTask. Callers then read
 * GetSelection.
 */
using System;
using System.Threading.Tasks;
using RalroNex.Resx;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartupInfoPopupPage
    {
        /// <summary>
        /// Stays null until OnAppearing has run, so read it only after the page has appeared.
        /// </summary>
        public Task PopupClosedTask => taskCompletionSource.Task;

        private int _featureIndex;
        /// <summary>
        /// -1 means no choice yet, 0 means skipped, and 1 means the skip-always box was checked.
        /// </summary>
        private int _selection=-1;
        
        private TaskCompletionSource<bool> taskCompletionSource;

        public StartupInfoPopupPage()
        {
            InitializeComponent();

            // Tablets keep the XAML layout. Phones get a smaller image and text, with sizes set by
            // screen diagonal.
            if (!Globals.IsTablet)
            {
                if (Globals.ScreenDiagonal > 5)
                {
                    InfoImage.HorizontalOptions = new LayoutOptions(LayoutAlignment.Start, false);
                    InfoImage.Margin = new Thickness(30, 5, 30, 0);
                    InfoImage.HeightRequest = 200;
                    // The title is sized from the info font before that font is scaled, so an info
                    // size of 20 gives a title of 18 and info of 18.
                    FeatureTitle.FontSize = FeatureInfo.FontSize*0.9;
                    FeatureInfo.FontSize = FeatureInfo.FontSize*0.9;
                    InfoPage.VerticalOptions = new LayoutOptions(LayoutAlignment.End, false);
                }
                else
                {
                    InfoImage.HorizontalOptions = new LayoutOptions(LayoutAlignment.Start, false);
                    InfoImage.Margin = new Thickness(30, 5, 30, 0);
                    InfoImage.HeightRequest = 150;
                    FeatureTitle.FontSize = FeatureInfo.FontSize*0.8;
                    FeatureInfo.FontSize = FeatureInfo.FontSize*0.8;
                    InfoPage.VerticalOptions = new LayoutOptions(LayoutAlignment.End, true);
                    ButtonGrid.ColumnDefinitions[2].Width = 250;
                }
                
            }
        }
        
        void Button_OnClickedSkip(object sender, EventArgs e)=> DoSkipAction();

        void DoSkipAction()
        {
            _selection = 0;
            PopupNavigation.Instance.PopAsync();
            
        }

        void NextFeature()
        {
            // The index goes from 0 to 1 (maps), then to 2 (project manager), where it resets to 0
            // so the next click shows maps again.
            _featureIndex++;

            String title = "";
            String info = "";
            String source = "";

            switch (_featureIndex)
            {
                case 1:
                    title = AppResources.MapsInfoTitle;
                    info = AppResources.MapsInfo;
                    source = "map_preview.jpg";

                    break;

                    
                case 2:
                    title = AppResources.ProjectManagerInfoTitle;
                    info = AppResources.ProjectManagerInfo;
                    source = "project_browser.jpg";
                    _featureIndex = 0;
                    break;
            }
            
            FeatureTitle.Text = title;
            FeatureInfo.Text = info;
            InfoImage.Source= source;
            
        }

        void Button_OnClickedNext(object sender, EventArgs e)=>NextFeature();

        internal int GetSelection()
        {
            if (SkipAlwaysCheckbox.IsChecked)
            {
                _selection = 1;
            }
            return (_selection);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A new source is made on each appearance, so the task always belongs to the current
            // showing.
            taskCompletionSource = new TaskCompletionSource<bool>();
            NextFeature();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            taskCompletionSource.SetResult(true);
               
        }
    }
}
