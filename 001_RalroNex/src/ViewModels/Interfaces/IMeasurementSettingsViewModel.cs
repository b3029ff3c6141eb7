/*
 * Bindable contract for measurement settings. Many numeric settings are strings, such as NoOfRuns,
 * ZeroLevel and UIVelocity. Picker positions are int indexes whose option texts come from the
 * read-only Choices lists. The settings page finds a member through reflection by the name in an
 * entry's AutomationId. String members get the raw text there, and int members only get text that
 * parses as an int.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace RalroNex.ViewModels.Interfaces
{
    public interface IMeasurementSettingsViewModel : INotifyPropertyChanged
    {
        string PridaVexBEUrl { get; set; }
        string PridaVexFEUrl { get; set; }
        string USASamples { get; set; }
        /// <summary>
        /// Samples is an int here but a uint in the page contracts, and USASamples is a string.
        /// </summary>
        int Samples { get; set; }
        int TriggerSelectionIndex { get; set; }
        string LabelTraceInterval { get; set; }
        string LabelVelocity { get; }
        string VelocityWithLabel { get; }
        float VelocityInCurrentUnit { get; }
        float TimeInterval { get; set; }
        float DistanceInterval { get; set; }
        string NoOfRuns { get; set; }
        string AutoStack { get; set; }
        string NoOfStacks { get; set; }
        bool NoOfStacksVisibility { get; set; }
        string ZeroLevel { get; set; }
        string UIVelocity { get; set; }
        string SignalPosition { get; set; }
        string ClippedSamples { get; set; }
        string AntennaVoltage { get; }
        int WheelSelectionIndex { get; set; }
        int RepairModeSelectionIndex { get; set; }
        int VerticalScaleIndex { get; set; }
        int PositioningSelectionIndex { get; set; }
        int MeasurementUnitsSelectionIndex { get; set; }
        bool DevelopersMode { get; set; }
        int PridaVexModeSelectionIndex { get; set; }
        uint AntennaID { get; set; }
        uint MonitorID { get; }

        /// <summary>
        /// Each list pairs by name with an index member, and VerticalScaleChoices pairs with
        /// VerticalScaleIndex.
        /// </summary>
        List<string> RepairModeChoices { get; }
        List<string> WheelChoices { get; }
        List<string> PositioningChoices { get; }
        List<string> TriggerChoices { get; }
        List<string> VerticalScaleChoices { get; }
        List<string> MeasurementUnitsChoices { get; }

        /// <summary>
        /// This flag is read-only, so the view can only observe whether automatic zero level
        /// detection is on.
        /// </summary>
        bool AutomaticZeroLevelDetectionEnabled { get; }

    }
}
