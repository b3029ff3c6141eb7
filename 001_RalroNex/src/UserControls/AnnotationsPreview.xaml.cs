/*
 * Shows annotation previews bound to the annotation service that DependencyService resolves. Its
 * tap handlers run commands on that service and on the page view model, and its slider is snapped
 * to whole numbers and logged when a drag ends.
 */
using System;
using RalroNex.Interfaces;
using RalroNex.Services;
using NLog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnnotationsPreview : ContentView
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public AnnotationsPreview()
        {
            InitializeComponent();
            BindingContext = DependencyService.Get<IAnnotationService>();
        }

        private void ShowAllAnnotationsAudioPreview_OnTapped(object sender, EventArgs e)
        {
            // Autoplay runs only while the slider is visible, and the cast requires the registered
            // implementation to be AnnotationService.
            if (AudioPreviewSlider.IsVisible)((AnnotationService) DependencyService.Get<IAnnotationService>()).ShowAllAnnotationsWithAutoPlayCmd.Execute(null);
        }
        
        private void AudioRecord_OnTapped(object sender, EventArgs e)
        {
            ((ViewModels.GxPageViewModel) DependencyService.Get<ViewModels.Interfaces.IGxPageViewModel>()).RecordAudioCmd.Execute(null);
        }

        private void AudioPreviewSliderChanged(object sender, ValueChangedEventArgs e)
        {
            ((Slider)sender).Value = Math.Round(e.NewValue);
        }
        
        private void slider_DragCompleted(object sender, EventArgs e)
        {
            var sliderId = ((Slider)sender).AutomationId;
            var sliderValue = ((Slider)sender).Value;
            // The AutomationId identifies which slider produced the logged value.
            _logger.Log(LogLevel.Info,"{SliderId},{SliderValue}",sliderId,sliderValue);

         }
    }
}
