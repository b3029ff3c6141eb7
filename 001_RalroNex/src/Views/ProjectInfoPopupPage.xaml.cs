/*
 * Shows a popup where the user edits a project name and picks a marker template, then reports
 * whether they confirmed. The page binds to itself, so each property raises a change notification
 * for the XAML. The constructor keeps only templates with non-negative keys and selects one using
 * a saved preference. OK passes the chosen key to the file system service and saves it before
 * closing. OnDisappearing completes PopupClosedTask with the outcome.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectInfoPopupPage : PopupPage
    {
        /// <summary>
        /// Stays false unless OK is pressed, so closing the popup any other way reports false.
        /// </summary>
        private bool _result = false;
        private string _projectName = "";
        List<KeyValuePair<int, string>> _markerTemplates =
            new List<KeyValuePair<int, string>>();

        KeyValuePair<int, string> _markerTemplate;

        TaskCompletionSource<bool> taskCompletionSource;

        public string ProjectName
        {
            get => _projectName;
            set
            {
                _projectName = value;
                OnPropertyChanged("ProjectName");
            }
        }


        public KeyValuePair<int, string> MarkerTemplate
        {
            get => _markerTemplate;
            set
            {
                _markerTemplate = value;
                OnPropertyChanged("MarkerTemplate");
            }
        }

        public List<KeyValuePair<int, string>> MarkerTemplates
        {
            get => _markerTemplates;
            set
            {
                _markerTemplates = value;
                OnPropertyChanged("MarkerTemplates");
            }
        }



        public ProjectInfoPopupPage(string title, string initialProjectName)
        {
            // set the page's bindingcontext to itself
            this.BindingContext = this;

            InitializeComponent();

            // initialize
            this.Title.Text = title;
            this.ProjectName = initialProjectName;

            this.MarkerTemplates = Constants.MarkerTemplateToLabel.Where(kvp => kvp.Key >= 0).ToList();
            int initialMarkerTemplate = Preferences.Get("MARKERTEMPLATE", 0);
            // Uses the stored preference as an index into the filtered list, so the default 0
            // selects the first template.
            MarkerTemplate = MarkerTemplates[initialMarkerTemplate];
        }

        void Button_OnClickedCancel(object sender, EventArgs e)
        {
            _result = false;
            PopupNavigation.Instance.PopAsync(true);
        }

        void Button_OnClickedOk(object sender, EventArgs e)
        {

            var fs = DependencyService.Get<RalroNex.Interfaces.IFileSystemService>();

            // The key goes to the file system service first, then is saved so the next popup
            // starts with it.
            fs.SetCurrentTemplateMarkerSet(MarkerTemplate.Key);
            Preferences.Set("MARKERTEMPLATE", MarkerTemplate.Key);
            _result = true;
            PopupNavigation.Instance.PopAsync(true);
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Puts the cursor after the current name; for example, a 7-character name places it at
            // 7.
            projectName.CursorPosition = _projectName.Length;
            projectName.SelectionLength = 1;

            // A new source is created each time the popup appears, so callers should read
            // PopupClosedTask only after the popup is shown.
            this.taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Completes the awaited task with the stored result once the popup leaves the screen.
            taskCompletionSource.SetResult(_result);
        }

        public Task<bool> PopupClosedTask
        {
            get
            {
                return this.taskCompletionSource.Task;
            }
        }

    }
}
