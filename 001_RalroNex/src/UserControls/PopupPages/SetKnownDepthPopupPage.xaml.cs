/*
 * Shows a popup that asks the user to confirm a known depth, with a message built from the depth,
 * unit and velocity name. Callers await PopupClosedTask, which is true after OK and false after
 * Cancel. The task source is created in OnAppearing, so the task can only be read once the page
 * has appeared. It is completed in OnDisappearing with whatever the button handlers stored in
 * _result.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SetKnownDepthPopupPage : PopupPage
    {
        private string _currentDepth;

        public string CurrentDepth
        {
            get { return _currentDepth; }
            set
            {
                _currentDepth = value;

                // A null property name signals that every binding should refresh, including the
                // computed CurrentVelocity.
                OnPropertyChanged(null);
            }
        }

        private string _unit;
        public string Unit
        {
            get { return _unit; }
            set
            {
                _unit = value;

                OnPropertyChanged(null);
            }
        }

        private string _velocityName;

        public string VelocityName
        {
            get { return _velocityName; }
            set
            {
                _velocityName = value;

                OnPropertyChanged(null);
            }
        }

        /// <summary>
        /// Raises no change notification, so the constructor notifies for it explicitly.
        /// </summary>
        public string Depth
        { get; set; }

        public bool _result;
        TaskCompletionSource<bool> _taskCompletionSource;

        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

        public SetKnownDepthPopupPage(string currentDepth, string unit, string velocityname)
        {
            BindingContext = this;
            InitializeComponent();
            // These assignments write the backing fields directly and skip the setters, so no
            // notifications fire until the two calls below.
            _currentDepth = currentDepth;
            Depth = currentDepth;
            _unit = unit;
            _velocityName = velocityname;
            OnPropertyChanged(nameof(CurrentVelocity));
            OnPropertyChanged(nameof(Depth));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A fresh source on each appearance lets a reshown page complete a new task instead of
            // one that is already finished.
            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // If the popup closes without a button press, this reports the last stored _result,
            // which is false on a first showing.
            _taskCompletionSource.SetResult(_result);
        }

        public string CurrentVelocity
        {
            get
            {
                // Depth, unit and velocity name fill the resource format string in that order.
                return String.Format(Resx.AppResources.SetVelocityBasedOnDepth, CurrentDepth, Unit, VelocityName);
            }
        }

        private void Button_OnClickedCancel(object sender, EventArgs e)
        {
            _result = false;
            PopupNavigation.Instance.PopAsync();
        }

        private void Button_OnClickedOk(object sender, EventArgs e)
        {
            _result = true;
            PopupNavigation.Instance.PopAsync();
        }
    }
}
