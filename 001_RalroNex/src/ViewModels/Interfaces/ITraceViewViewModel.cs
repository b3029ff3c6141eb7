/*
 * Bindable trace view contract with two commands, PaintCanvasCommand and Draw.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace RalroNex.ViewModels.Interfaces
{
    public interface ITraceViewViewModel : INotifyPropertyChanged
    {
        ICommand PaintCanvasCommand { get; }
        ICommand Draw { get; }
    }
}
