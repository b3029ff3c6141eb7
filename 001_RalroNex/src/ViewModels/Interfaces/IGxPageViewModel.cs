/*
 * Bindable contract for a page with connection state, slide-out and page visibility flags,
 * operations mode, trigger button state, axis ranges with units, continuous detection and its
 * sensitivity, contrast, linear gain, zero level, marker ID and annotation, and five commands.
 * Most members are settable. Connected, both unit strings, Samples and the commands are read-only,
 * so only the view model changes them.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace RalroNex.ViewModels.Interfaces
{

    public interface IGxPageViewModel : INotifyPropertyChanged
    {
        bool Connected { get; }

        bool ContinuousDetectionEnabled { get; set; }

        bool ControlsSlideOutVisible { get; set; }

        bool IsPageViewed { get; set; }

        bool MarkerMenuSlideOutVisible { get; set; }

        bool OperationsMode { get; set; }

        bool RerenderCanvas { get; set; }

        bool TrigButtonEnabled { get; set; }

        double HorizontalAxisEnd { get; set; }

        double HorizontalAxisStart { get; set; }

        double HyperbolaDetectionSensitivity { get; set; }

        double VerticalAxisEnd { get; set; }

        double VerticalAxisStart { get; set; }

        float Contrast { get; set; }

        float LinearGain { get; set; }

        ICommand MeasuringCmd { get; }

        ICommand ProfileNameCmd { get; }

        ICommand ProfileSwitchCmd { get; }

        ICommand StoppedDraggingCmd { get; }

        ICommand VelocityValueCmd { get; }

        /// <summary>
        /// Four integer settings hold the line adjustment values: start, end, step and trace
        /// interval.
        /// </summary>
        int LineAdjustmentEndValue { get; set; }

        int LineAdjustmenTraceIntervalValue { get; set; }

        int LineAdjustmentStartValue { get; set; }

        int LineAdjustmentStepValue { get; set; }

        int ZeroLevel { get; set; }

        string HorizontalAxisUnits { get; }

        string MarkerAnnotation { get; set; }

        string MarkerID { get; set; }

        string VerticalAxisUnits { get; }

        /// <summary>
        /// Samples is an unsigned, read-only count, as in the grid project contract.
        /// </summary>
        uint Samples { get; }
    }
}
