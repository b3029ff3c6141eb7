/*
 * Hosts a profile canvas and a map, with the drawing, touch handling and project state kept in a
 * view model taken from DependencyService. Canvas touches and paint events go to view-model
 * commands. A redraw runs only when the view model sets RerenderCanvas, and that request is moved
 * onto the main thread. The map button cycles the screen split, which is saved in Preferences and
 * restored in the constructor. Appearing refreshes the canvas and may clear the project first.
 */
using System;
using System.ComponentModel;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using Newtonsoft.Json;
using NLog;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.Views;

public partial class GXPage : ContentPage {
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The cast throws InvalidCastException if the registered IGxPageViewModel is not a
    /// GxPageViewModel.
    /// </summary>
    private readonly GxPageViewModel _viewModel;
    private readonly TouchHandler _touchHandler;
    private ScreenSplit _currentSplit = ScreenSplit.Mixed;
    /// <summary>
    /// Starts null, so the first appearance clears the project unless ProjectName is also null.
    /// </summary>
    private string _shownProjectName;

    public GXPage() {
        InitializeComponent();
        _viewModel = (GxPageViewModel)DependencyService.Get<IGxPageViewModel>();
        BindingContext = _viewModel;
        this.SetBinding(StatusProperty, nameof(GxPageViewModel.Status));

        MarkerTypeCollection.ItemTemplate = new DataTemplate(() => new MarkerTypeItemTemplate { parentValues = new object[] { this }, root = this }.LoadDataTemplate());
        MarkerColorCollection.ItemTemplate = new DataTemplate(() => new MarkerColorItemTemplate { parentValues = new object[] { this }, root = this }.LoadDataTemplate());

        // Each value the handler produces is passed unchanged to UpdatedUserInteractionCmd.
        _touchHandler = new TouchHandler(ui => _viewModel.UpdatedUserInteractionCmd.Execute(ui));
        Canvas.Touch += _touchHandler.OnTouchEffectAction;
        // Drawing happens entirely in PaintCanvasCmd; this fires after Canvas.InvalidateSurface in
        // ViewModel_PropertyChanged.
        Canvas.PaintSurface += (sender, e) => _viewModel.PaintCanvasCmd.Execute(e);
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;

        // The split is stored as the enum's JSON form (see MapButton_OnClicked).
        try {
            // With nothing stored, the default is the serialized Mixed, so the page opens in Mixed
            // mode.
            ChangeScreenMode(JsonConvert.DeserializeObject<ScreenSplit>(Preferences.Get(Constants.PREF_MEASUREMENT_SCREEN_MODE, JsonConvert.SerializeObject(ScreenSplit.Mixed))));
        } catch (JsonException) {
            ChangeScreenMode(ScreenSplit.Mixed);
        }
    }

    protected override void OnAppearing() {
        base.OnAppearing();
        _viewModel.IsPageViewed = true;
        _viewModel.OnAppearing();
        // A project opened since the page was last shown is loaded at its last profile.
        if (!_viewModel.Measuring && _viewModel.ProjectName != _shownProjectName) {
            _shownProjectName = _viewModel.ProjectName;
            _viewModel.ClearProjectCmd.Execute(null);
        }
        // Runs after any clear above, so the canvas shows the cleared state.
        _viewModel.RefreshCanvasAfterUserInteraction(true);
    }

    protected override void OnDisappearing() {
        _viewModel.IsPageViewed = false;
        base.OnDisappearing();
    }

    /// <summary>
    /// Copies each new Status value onto the slide-out controls.
    /// </summary>
    private static void UpdateStatus(BindableObject bindable, object oldValue, object newValue) {
        ((GXPage)bindable).ControlsSlideOut.Status = (Status)newValue;
    }

    // The view model asks for a redraw from any thread by setting RerenderCanvas; requests made
    // before the redraw runs share it.
    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
        // Only a change that sets the flag to true schedules work; resetting it to false raises
        // this again and is ignored here.
        if (e.PropertyName != nameof(GxPageViewModel.RerenderCanvas) || !_viewModel.RerenderCanvas)
            return;
        Device.BeginInvokeOnMainThread(() => {
            // Checked again on the main thread because an earlier queued callback may already have
            // reset the flag and redrawn, so several requests cause one redraw.
            if (!_viewModel.RerenderCanvas)
                return;
            _viewModel.RerenderCanvas = false;
            Canvas.InvalidateSurface();
        });
    }

    private void ControlsSlideOut_HyperbolaFittingMenuButtonClicked(object sender, EventArgs e) {
        // The command receives the panel's new visibility, true when it has just been shown.
        hyperbolaFittingPanel.IsVisible = !hyperbolaFittingPanel.IsVisible;
        ((GxPageViewModel)BindingContext).HyperbolaFittingCmd.Execute(hyperbolaFittingPanel.IsVisible);
    }

    private void MapButton_OnClicked(object sender, EventArgs e) {
        // Cycles Mixed, then Profile, then Map, then back to Mixed; any other value also returns
        // to Mixed.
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

        // Serialized after the change, so the stored value is the mode now shown.
        var modeStr = JsonConvert.SerializeObject(_currentSplit);
        Preferences.Set("PREFMEASUREMENTSCREENMODE", modeStr);
    }

    /// <summary>
    /// In Mixed the map and canvas get 0.75 and 1 star, so the map takes 0.75 / 1.75, about 43% of
    /// the star-sized width. The other modes give one of them 0 star.
    /// </summary>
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
                VerticalAxis.Width = new GridLength(0, GridUnitType.Star);
                Mapster.IsVisible = true;
                break;
            default:
                MapContainer.Width = new GridLength(0.75, GridUnitType.Star);
                CanvasContainer.Width = new GridLength(1, GridUnitType.Star);
                VerticalAxis.Width = new GridLength(50);
                Mapster.IsVisible = true;
                break;
        }
    }
    
    /// <summary>
    /// Only logs the slider's AutomationId and final value when a drag ends; the value itself is
    /// not changed here.
    /// </summary>
    private void Slider_DragCompleted(object sender, EventArgs e) {
        var sliderName = (((Slider)sender).AutomationId);
        var val = ((Slider)sender).Value;
        _logger.Log(LogLevel.Info, "{SliderId},{SliderValue}", sliderName, val);
    }
}
