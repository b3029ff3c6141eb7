using System.ComponentModel;

namespace RalroNex.ViewModels.Interfaces
{
    /// <summary>
    /// The operations page view model. The page only takes it as its binding context and its
    /// handlers cast it to OperationsViewModel, so no further members are declared here.
    /// </summary>
    public interface IOperationsViewModel : INotifyPropertyChanged
    {
    }
}
