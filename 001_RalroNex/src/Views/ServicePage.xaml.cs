/*
 * A tabbed page whose constructor only loads its compiled XAML layout.
 */
using RalroNex.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServicePage : TabbedPage
    {

        public ServicePage()
        {
            // Builds the content declared in the page's markup.
            InitializeComponent();
        }
    }
}
