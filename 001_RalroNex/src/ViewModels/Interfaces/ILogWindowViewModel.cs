using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace RalroNex.ViewModels.Interfaces
{
    /// <summary>
    /// Supplies the diagnostic log as HTML for a web view; RefreshLog reloads it.
    /// </summary>
    public interface ILogWindowViewModel : INotifyPropertyChanged
    {
        HtmlWebViewSource HtmlViewSource { get; }
        ICommand RefreshLog { get; }
    }
}
