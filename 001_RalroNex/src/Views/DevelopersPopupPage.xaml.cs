using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevelopersPopupPage : PopupPage
    {
        /// <summary>
        /// Becomes "Cancel" from the cancel button or the entry's text on completion, and stays
        /// empty if the popup closes any other way; callers read it through GetCode once
        /// PopupClosedTask finishes.
        /// </summary>
        private string _passcode = "";

        public DevelopersPopupPage()
        {
            InitializeComponent();
        }

        void Button_OnClickedCancel(object sender, EventArgs e)
        {
            _passcode = "Cancel";
            PopupNavigation.Instance.PopAsync(true);
        }

        void PwdEntry_Completed(object sender, EventArgs e)
        {
            _passcode = pwdEntry.Text;
            PopupNavigation.Instance.PopAsync(true);
        }

        internal string GetCode()
        {
            return _passcode;
        }

        #region Wait for closing Popuppage
        /// <summary>
        /// Read this only after OnAppearing has run, because that is where the source behind it is
        /// created.
        /// </summary>
        public Task PopupClosedTask => taskCompletionSource.Task;
        TaskCompletionSource<bool> taskCompletionSource;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            pwdEntry.Focus();
            // A new source is made on each appearance, so every showing gets its own task to
            // await.
            taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Completing the task here resumes the awaiting caller after the popup has gone.
            taskCompletionSource.SetResult(true);
        }

        #endregion
    }
}
