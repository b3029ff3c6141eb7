/*
 * Shows a popup where the user confirms a project name and picks a marker template, and reports OK
 * as true or Cancel as false through PopupClosedTask. The page is its own binding context, so the
 * property setters raise the change notifications the XAML bindings listen to. OnAppearing creates
 * a completion source and OnDisappearing completes it with the result that the pressed button set
 * before popping the page. OK also saves the chosen template key in preferences, and the
 * constructor reads it back to preselect the template the next time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalroNex.Interfaces;
using NLog;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.Resx;

namespace RalroNex.UserControls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectInfoPopupPage : PopupPage
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                _projectName = value;
                OnPropertyChanged(nameof(ProjectName));
            }
        }
        
        private string _projectName = "";
        
        public KeyValuePair<int, string> MarkerTemplate
        {
            get { return _markerTemplate; }
            set
            {
                _markerTemplate = value;
                OnPropertyChanged(nameof(MarkerTemplate));
            }
        }

        private KeyValuePair<int, string> _markerTemplate;
        
        public List<KeyValuePair<int, string>> MarkerTemplates
        {
            get { return _markerTemplates; }
            set
            {
                _markerTemplates = value;
                OnPropertyChanged(nameof(MarkerTemplates));
            }
        }

        private List<KeyValuePair<int, string>> _markerTemplates = new List<KeyValuePair<int, string>>();

        /// <summary>
        /// This is only usable after OnAppearing has run, because that is where the completion
        /// source is created.
        /// </summary>
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

        private bool _result;

        private TaskCompletionSource<bool> _taskCompletionSource;

        public ProjectInfoPopupPage(string title, string initialProjectName)
        {
            BindingContext = this;
            InitializeComponent();
            TitleName.Text = title;
            ProjectName = initialProjectName;
            // Only entries with non-negative keys are offered for selection.
            MarkerTemplates = Constants.MarkerTemplateToLabel.Where(kvp => kvp.Key >= 0).ToList();
            int markerTemplateSet = Preferences.Get("MARKERTEMPLATE", 0);
            // The saved key is used as a position in the filtered list, not matched against keys.
            // A saved 2 selects the third entry, and with nothing saved the default 0 selects the
            // first.
            MarkerTemplate = MarkerTemplates[markerTemplateSet];
        }

        private void Button_OnClickedCancel(object sender, EventArgs e)
        {
            _result = false;
            PopupNavigation.Instance.PopAsync();
        }

        private void Button_OnClickedOk(object sender, EventArgs e)
        {
            DependencyService.Get<IProjectService>().SetCurrentTemplateMarkerSet(MarkerTemplate.Key);
            Preferences.Set("MARKERTEMPLATE", MarkerTemplate.Key);
            _result = true;
            PopupNavigation.Instance.PopAsync();
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ProjectNameEntry.CursorPosition = _projectName.Length;
            // Puts the cursor after the last character of the name and selects one character from
            // there.
            ProjectNameEntry.SelectionLength = 1;
            // Each time the page appears it gets a new source, so every showing produces its own
            // task.
            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The task completes with false unless the OK handler set the result before popping
            // the page.
            _taskCompletionSource.SetResult(_result);
        }
        
        private void Entry_OnCompleted(object sender, EventArgs e)
        {
            try
            {
                // Logs which entry was completed and its text. Any exception, such as a sender
                // that is not an Entry, is ignored.
                string automationId = ((Entry)sender).AutomationId;
                string value = ((Entry)sender).Text;
                _logger.Info("{AutomationId},{Value}",automationId,value);
            }
            catch (Exception)
            {
            }
        }
    }
}
