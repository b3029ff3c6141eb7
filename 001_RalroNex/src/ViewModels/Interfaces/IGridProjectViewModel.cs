/*
 * Bindable contract for a grid project view: connection state, an unsigned sample count, three
 * commands, contrast, double start and end pairs for both axes with unit labels, and float line
 * spacings with labels. Each spacing has a plain and a UI form, and both have setters.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace RalroNex.ViewModels.Interfaces
{
    public interface IGridProjectViewModel : INotifyPropertyChanged
    {
        bool Connected { get; }
        uint Samples { get; }
        ICommand MeasuringGridCmd { get; }
        ICommand OrientationCmd { get; }
        ICommand LineUndoCmd { get; }

        float Contrast { get; set; }

        string HorizontalAxisUnits { get; }
        double HorizontalAxisStart { get; set; }
        double HorizontalAxisEnd { get; set; }

        string VerticalAxisUnits { get; }

        string OrientationProperty { get; }
        string MeasuringGridText { get; }

        string HlsLabel { get; set; }
        float HorizontalLineSpacing { get; set; }
        float UIHorizontalLineSpacing { get; set; }

        string VlsLabel { get; set; }
        float VerticalLineSpacing { get; set; }
        float UIVerticalLineSpacing { get; set; }

        /// <summary>
        /// The line counts are read-only, unlike the spacings beside them.
        /// </summary>
        int VerticalLineCountProperty { get; }
        int HorizontalLineCountProperty { get; }

        double VerticalAxisStart { get; set; }
        double VerticalAxisEnd { get; set; }

        /// <summary>
        /// These two flags have setters as well as getters.
        /// </summary>
        bool RerenderGridCanvas { get; set; }
        bool IsPageViewed { get; set; }
    }
}
