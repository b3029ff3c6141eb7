// Stand-in for the Rg.Plugins.Popup package (not served here): the page type popups derive from.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}
