using System;
using RalroNex.Models.Enums;
using RalroNex.ViewModels;
using Newtonsoft.Json;
using NLog;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.Views;

public partial class GXPage : ContentPage {
    private void ControlsSlideOut_HyperbolaFittingMenuButtonClicked(object sender, EventArgs e) {
        // The panel's new visibility is what the command receives, so the flip must come before
        // Execute.
        hyperbolaFittingPanel.IsVisible = !hyperbolaFittingPanel.IsVisible;
        ((GxPageViewModel)BindingContext).HyperbolaFittingCmd.Execute(hyperbolaFittingPanel.IsVisible);
    }

    private void MapButton_OnClicked(object sender, EventArgs e) {
        // Cycles Mixed, then Profile, then Map, then back to Mixed; any other value falls to
        // Mixed.
        switch (_currentSplit) {
            case ScreenSplit.Mixed:
                ChangeScreenMode(ScreenSplit.Profile);
                break;
            case ScreenSplit.Profile:
                ChangeScreenMode(ScreenSplit.Map);
                break;
            default:
                ChangeScreenMode(ScreenSplit.Mixed);
                break;
        }

        // The enum is stored as its JSON form, so restoring the saved view must deserialize it the
        // same way; renaming or renumbering ScreenSplit members can break a stored preference.
        var modeStr = JsonConvert.SerializeObject(_currentSplit);
        Preferences.Set("PREFMEASUREMENTSCREENMODE", modeStr);
    }

    private void ChangeScreenMode(ScreenSplit newMode) {
        _currentSplit = newMode;
        switch (_currentSplit) {
            case ScreenSplit.Profile:
                MapContainer.Width = new GridLength(0, GridUnitType.Star);
                CanvasContainer.Width = new GridLength(1, GridUnitType.Star);
                VerticalAxis.Width = new GridLength(50);
                Mapster.IsVisible = false;
                break;
            case ScreenSplit.Map:
                MapContainer.Width = new GridLength(1, GridUnitType.Star);
                CanvasContainer.Width = new GridLength(0, GridUnitType.Star);
                // The axis collapses with the profile so the map fills the row.
                VerticalAxis.Width = new GridLength(0, GridUnitType.Star);
                Mapster.IsVisible = true;
                break;
            default:
                // In the combined view the map takes 0.75 of the star space against the profile's
                // 1, about 43% of the remaining width.
                MapContainer.Width = new GridLength(0.75, GridUnitType.Star);
                CanvasContainer.Width = new GridLength(1, GridUnitType.Star);
                VerticalAxis.Width = new GridLength(50);
                Mapster.IsVisible = true;
                break;
        }
    }
    
    private void Slider_DragCompleted(object sender, EventArgs e) {
        var sliderName = (((Slider)sender).AutomationId);
        var val = ((Slider)sender).Value;
        _logger.Log(LogLevel.Info, "{SliderId},{SliderValue}", sliderName, val);
    }
}
