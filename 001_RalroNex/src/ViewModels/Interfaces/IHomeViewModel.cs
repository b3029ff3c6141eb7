using System.ComponentModel;

namespace RalroNex.ViewModels.Interfaces
{
    /// <summary>
    /// Names of the current 2D and 3D projects for the home page.
    /// </summary>
    public interface IHomeViewModel : INotifyPropertyChanged
    {
        string Project2D { get; set; }
        string Project3D { get; set; }
    }
}
