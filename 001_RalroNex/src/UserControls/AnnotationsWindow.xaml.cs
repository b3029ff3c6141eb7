/*
 * Code-behind for a view that lists annotations grouped by profile, filters them by file type and
 * edits a note. The view binds to the IAnnotationService from DependencyService, and each handler
 * casts that binding context back to AnnotationService to run one of its commands. Filter taps
 * work out the new on/off state from the filter frame's border colour. Slider and editor events
 * snap or log values as AutomationId,Value pairs. The note editor gets focus either from
 * ShowKeyboard or from a "MsgEditorFocus" message.
 */
using System;
using System.Linq;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.Views;
using MediaManager;
using NLog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnnotationsWindow : ContentView
    {
        readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public AnnotationsWindow()
        {
            InitializeComponent();
            // One group view per profile, built in AnnotationsWindow.Templates.cs.
            AnnotationGroups.ItemTemplate = new DataTemplate(CreateAnnotationGroupView);
            // The service itself is the binding context, so XAML bindings and the casts in the
            // handlers below both reach the same instance.
            BindingContext = DependencyService.Get<IAnnotationService>();
            // Every MsgEditorFocus sent under the "MsgEditorFocus" message name focuses the note
            // editor, with this view as the subscriber.
            MessagingCenter.Subscribe<MsgEditorFocus>(this, "MsgEditorFocus", (msg) =>
            {
                NoteEditor.Focus();
            });
        }

        /// <summary>
        /// A tap outside the panel hides the keyboard, ends the service's show-all-annotations mode
        /// and takes focus off the note editor, in that order.
        /// </summary>
        void OnClickedOutside(object sender, System.EventArgs e)
        {
            DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            ((AnnotationService)BindingContext).StopShowAllAnnotations();
            NoteEditor.Unfocus();
        }
        /// <summary>
        /// Does nothing. When you tap on the top menu, it is interpreted as a click outside (after) of the layer
        /// </summary>
        void DoNothing(object sender, System.EventArgs e)
        {

        }
        void OnCollectionViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection can be empty, for example after it is cleared, so no command runs
            // then. Otherwise only the first selected item is used.
            if (e.CurrentSelection.Any() == false)
            {
                return;
            }
            var annotationThumbnail = (AnnotationThumbnail)e.CurrentSelection[0];
            ((AnnotationService)BindingContext).SelectAnnotationFileCmd.Execute(annotationThumbnail);
        }

        /// <summary>
        /// Wraps the file type and the wanted state in an AnnotationFilterSetting and hands it to
        /// the service's filter command.
        /// </summary>
        private void UpdateAnnotationFilter(AnnotationFileType annotationFileType, bool enable)
        {

            var filterSetting = new AnnotationFilterSetting()
            {
                FilterType = annotationFileType,
                Enabled = enable,
            };
            ((AnnotationService)BindingContext).UpdateAnnotationFilterCmd.Execute(filterSetting);
        }

        private void FilterScreenshotAnnotation_Tapped(object sender, EventArgs e)
        {
            // A transparent border marks this filter as off, so the tap turns it on. Any other
            // border colour turns it off. For example, a transparent border gives enable = true.
            var enable = FilterScreenshot.BorderColor == Color.Transparent;
            UpdateAnnotationFilter(AnnotationFileType.SCREENSHOT, enable);
        }

        private void FilterPhotoAnnotation_Tapped(object sender, EventArgs e)
        {
            var enable = FilterPhoto.BorderColor == Color.Transparent;
            UpdateAnnotationFilter(AnnotationFileType.PHOTO, enable);
        }

        private void FilterAudioAnnotation_Tapped(object sender, EventArgs e)
        {
            var enable = FilterAudio.BorderColor == Color.Transparent;
            UpdateAnnotationFilter(AnnotationFileType.AUDIO, enable);
        }
        private void FilterNoteAnnotation_Tapped(object sender, EventArgs e)
        {
            var enable = FilterNote.BorderColor == Color.Transparent;
            UpdateAnnotationFilter(AnnotationFileType.NOTE, enable);
        }

        /// <summary>
        /// The command gets the tap's EventArgs as its parameter, not a thumbnail.
        /// </summary>
        private void RemoveAnnotation_Tapped(object sender, EventArgs e)
        {
            ((AnnotationService)BindingContext).RemoveAnnotationFileCmd.Execute(e);
        }
        private void LocateAnnotation_Tapped(object sender, EventArgs e)
        {
            ((AnnotationService)BindingContext).LocateAnnotationCmd.Execute(e);
        }
        void AudioSliderChanged(object sender, ValueChangedEventArgs e)
        {
            var slider = (Slider)sender;
            // "Snap" the slider to the nearest integer value
            double newStep = Math.Round(e.NewValue);
            // Setting Value raises ValueChanged again, but the new value is already whole, so
            // rounding leaves it unchanged. Math.Round rounds halves to even, so 2.6 becomes 3
            // while 2.5 becomes 2.
            slider.Value = newStep;
        }

        public void ShowKeyboard()
        {
            // The editor takes focus first, and then the platform helper is asked to show the
            // keyboard.
            NoteEditor.Focus();
            DependencyService.Get<IKeyboardHelper>().ShowKeyboard();
        }

        private void Slider_DragCompleted(object sender, EventArgs e)
        {
            // Any exception from the cast or from logging is swallowed, so the drag never fails
            // because of this handler.
            try
            {
                var slider = (Slider)sender;
                var automationId = slider.AutomationId;
                var newValue = slider.Value;
                _logger.Info("{AutomationId},{Value}", automationId, newValue);
            }
            catch (Exception)
            {
                // ignored
            }
        }
        /// <summary>
        /// Logs the AutomationId,Value pair for the note editor input
        /// </summary>
        private void NoteEditor_OnCompleted(object sender, EventArgs e)
        {
            try
            {
                // Logs the editor's whole text under its AutomationId, in the same format that the
                // slider handler uses.
                var editor = (Editor)sender;
                var automationId = editor.AutomationId;
                var newValue = editor.Text;
                _logger.Info("{AutomationId},{Value}", automationId, newValue);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
