using System;
using System.Threading.Tasks;
using RalroNex.Interfaces;
using Xamarin.Forms;

namespace RalroNex.Utils
{
    /// <summary>
    /// The Help and Support screen's short notices and outside links.
    /// </summary>
    public static class HelpHelper
    {
        /// <summary>
        /// Shows the message as a short toast, on the main thread as Android requires.
        /// </summary>
        public static Task DisplayToastAsync(string message)
        {
            IToaster toaster = DependencyService.Get<IToaster>();
            if (toaster == null)
            {
                return Task.CompletedTask;
            }
            return Device.InvokeOnMainThreadAsync(() => toaster.ShortAlert(message));
        }

        /// <summary>
        /// Opens the address in the device's browser, outside the app.
        /// </summary>
        public static void OpenWebsiteInExternalBrowser(string url)
        {
            Device.OpenUri(new Uri(url));
        }
    }
}
