/*
 * Code-behind for a XAML view whose constructor only loads its compiled markup.
 */
namespace RalroNex.Views {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Header : ContentView {
        public Header() {
            InitializeComponent();
        }
    }
}
