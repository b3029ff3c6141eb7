using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// Base of the view models and services that are bound to views: raises PropertyChanged for
    /// the named property, or for the calling property when no name is given.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
