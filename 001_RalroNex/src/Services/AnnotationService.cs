/*
 * Keeps one project's annotation files (screenshots, photos, audio recordings and text notes) and
 * drives everything the annotation screens bind to: thumbnail groups, the preview over the map,
 * the full view, the note editor and audio playback or recording. New files come in through
 * Screenshot, the photo methods, RecordAudio and SaveTextAnnotation. Each one is saved through the
 * project service, attached to a marker or to the project by AddAnnotationFile, and then selected
 * with UpdateAnnotationFileDisplayed. ProjectAnnotationFiles is the shared list:
 * RefreshAnnotationThumbnails rebuilds the groups and per-type counters from it, and the
 * AnnotationFileDisplayed and SelectedAnnotationThumbnail setters keep preview, playback source
 * and selection in step.
 */
using RalroNex.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Plugin.AudioRecorder;
using Plugin.Media;
using Plugin.Media.Abstractions;
using MoreLinq;
using static RalroNex.Models.AnnotationFile;
using MediaManager;
using MediaManager.Playback;
using PositionChangedEventArgs = MediaManager.Playback.PositionChangedEventArgs;
using RalroNex.Services.Utils;
using Acr.UserDialogs;
using Xamarin.Essentials;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Services.Messages;
using RalroNex.Services;
using RalroNex.Models;
using RalroNex.Interfaces;
using RalroNex.Resx;
using RalroNex.Utils;
using Newtonsoft.Json;

namespace RalroNex.Services
{
    public sealed class AnnotationService : ViewModels.BaseViewModel, IAnnotationService, INotifyPropertyChanged
    {
        /// <summary>
        /// Last thumbnail chosen in the list. SelectAnnotationFile restores it when the list
        /// reports a null selection, and ShowAllAnnotationsFunc sets it when the full view opens.
        /// </summary>
        AnnotationThumbnail lastSelectedAnnotationThumbnail;
        /// <summary>
        /// Set by every add or remove and by filter changes. ShowAllAnnotationsFunc rebuilds the
        /// thumbnail groups only while it is true, then clears it.
        /// </summary>
        bool annotationsChangedSinceRefresh;
        bool autoPlayAnnotations;
        bool detailedThumbnailList;
        /// <summary>
        /// True while code, not the user, is moving the slider. The AudioSliderPosition setter then
        /// only stores the value and does not seek the player.
        /// </summary>
        bool fromPositionChanged;
        /// <summary>
        /// Read by the one-second recording timer; once set, the timer's next tick returns false
        /// and the timer ends.
        /// </summary>
        bool stopAudioRecordTimer;
        bool useIconThumbnails;
        GxPageViewModel _gxPageViewModel;
        /// <summary>
        /// Counts overlapping runs of ShowAnnotationsPreviewAWhile, so only the run that brings it
        /// back to zero restores preview visibility.
        /// </summary>
        int previewDisplayCount;
        readonly AudioRecorderService recorder;
        /// <summary>
        /// One flag per annotation type, indexed by the enum value. When no flag is set, every type
        /// is shown. When any flag is set, only the flagged types appear in the thumbnail list.
        /// </summary>
        readonly bool[] annotationTypeFilter;
        readonly IActorSystemService ActorSystem;
        readonly IMediaService mediaService;
        readonly int rowHeight;
        readonly int thumbnailsPerRow;
        /// <summary>
        /// Per-type totals, indexed like the filter. RefreshAnnotationThumbnails zeroes them and
        /// CreateAnnotationThumbnailGroup refills them, counting files that the filter hides as
        /// well.
        /// </summary>
        readonly int[] annotationTypeCounter;
        readonly IProjectService projectService;
        readonly IToaster toaster;
        public ICommand AnnotationInformationCmd { get; private set; }
        public ICommand AnnotationsWindowMenuCmd { get; private set; }
        public ICommand CloseAnnotationMenuOrInformationCmd { get; private set; }
        public ICommand ClosePreviewCmd { get; private set; }
        public ICommand CloseThumbnailSettingsMenuCmd { get; private set; }
        public ICommand DetailedListCmd { get; private set; }
        public ICommand IconThumbnailsCmd { get; private set; }
        public ICommand IconThumbnailsSizeCmd { get; private set; }
        public ICommand LocateAnnotationCmd { get; private set; }
        public ICommand NextPreviewAnnotationCmd { get; private set; }
        public ICommand PlayPauseAudioCmd { get; private set; }
        public ICommand PreviousPreviewAnnotationCmd { get; private set; }
        public ICommand RemoveAnnotationFileCmd { get; private set; }
        public ICommand SaveTextAnnotationCmd { get; private set; }
        public ICommand SelectAnnotationFileCmd { get; private set; }
        public ICommand ShowAllAnnotationsCmd { get; private set; }
        public ICommand ShowAllAnnotationsWithAutoPlayCmd { get; private set; }
        public ICommand ShowFullViewCmd { get; private set; }
        public ICommand ShowInListViewCmd { get; private set; }
        public ICommand ShowNoteEditorFromFullViewCmd { get; private set; }
        public ICommand StopShowAllAnnotationsCmd { get; private set; }
        public ICommand SwitchAutoPlayCmd { get; private set; }
        public ICommand TextButtonMarkerCmd { get; private set; }
        public ICommand ThumbnailSettingsMenuCmd { get; private set; }
        public ICommand UpdateAnnotationFilterCmd { get; private set; }

        /// <summary>
        /// Each command wraps a private method in a lambda; for the async ones the returned Task is
        /// discarded, so exceptions are handled inside those methods. Services are resolved once
        /// here; the page view model is resolved lazily because it may not be registered yet.
        /// </summary>
        public AnnotationService()
        {
            AnnotationInformationCmd = new Command(() => AnnotationInformation());
            AnnotationsWindowMenuCmd = new Command(() => AnnotationsWindowMenuVisibility());
            CloseAnnotationMenuOrInformationCmd = new Command(() => CloseAnnotationMenuOrInformation());
            ClosePreviewCmd = new Command(() => ClosePreview());
            CloseThumbnailSettingsMenuCmd = new Command(() => CloseThumbnailSettingsMenu());
            DetailedListCmd = new Command(() => DetailedList());
            IconThumbnailsCmd = new Command(() => IconThumbnails());
            LocateAnnotationCmd = new Command(() => LocateAnnotation());
            NextPreviewAnnotationCmd = new Command(() => NextPreviewAnnotation());
            PlayPauseAudioCmd = new Command(()=>PlayPauseAudio());
            PreviousPreviewAnnotationCmd = new Command(() => PreviousPreviewAnnotation());
            RemoveAnnotationFileCmd = new Command(() => RemoveAnnotationFile());
            SaveTextAnnotationCmd = new Command(()=>SaveTextAnnotation());
            SelectAnnotationFileCmd = new Command<AnnotationThumbnail>((annotationThumbnail) => SelectAnnotationFile(annotationThumbnail));
            ShowAllAnnotationsCmd = new Command(() => ShowAllAnnotationsFunc(false));
            ShowAllAnnotationsWithAutoPlayCmd = new Command(() => ShowAllAnnotationsFunc(true));
            ShowFullViewCmd = new Command(() => ShowFullView());
            ShowInListViewCmd = new Command(() => ShowInListView());
            ShowNoteEditorFromFullViewCmd = new Command(()=>ShowNoteEditorFromFullView());
            StopShowAllAnnotationsCmd = new Command(() => StopShowAllAnnotations());
            SwitchAutoPlayCmd = new Command(() => SwitchAutoPlay());
            TextButtonMarkerCmd = new Command(() => TextAnnotationMarker());
            ThumbnailSettingsMenuCmd = new Command(() => ThumbnailSettingsVisibility());
            UpdateAnnotationFilterCmd = new Command<AnnotationFilterSetting>((annotationFilterSetting) => UpdateAnnotationFilter(annotationFilterSetting));
            projectService = DependencyService.Get<IProjectService>();
            this.mediaService = DependencyService.Get<IMediaService>();
            ActorSystem = DependencyService.Get<IActorSystemService>();
            toaster = DependencyService.Get<IToaster>();
            _gxPageViewModel = null;
            ShowAnnotationsFullView = false;
            // The arrays get one slot per enum name, less one, so every type whose value is cast
            // to an index below that count has a slot. The unknown type is folded into OTHER
            // before indexing.
            int numOfAnnotationFileTypes = Enum.GetNames(typeof(AnnotationFileType)).Length - 1;
            annotationTypeFilter = new bool[numOfAnnotationFileTypes];
            annotationTypeCounter = new int[numOfAnnotationFileTypes];
            recorder = new AudioRecorderService { StopRecordingOnSilence = false, StopRecordingAfterTimeout = false };
            // The handler is attached to the shared media manager instance, so position events
            // from any playback reach AudioPositioning and update this service's slider and label.
            CrossMediaManager.Current.PositionChanged += AudioPositioning;
            ShowPlayButton = true;
            annotationsChangedSinceRefresh = true;
            AnnotationsInformationVisible = false;
            gotolocationColor = Color.Black;
            useIconThumbnails = true;
            autoPlayAnnotations = false;
            detailedThumbnailList = false;

            // Builds the three status texts of the thumbnail settings menu from the flags just
            // set; the statuses start as "?" until this runs.
            UpdateThumbnailSettings();

            //Default values to persist on fragment change
            lastSelectedAnnotationThumbnail = null;
            autoPlayAnnotations = false;
            detailedThumbnailList = false;
            fromPositionChanged = false;
            stopAudioRecordTimer = false;
            useIconThumbnails = true;

            // Thumbnail groups are sized as rows of up to eight thumbnails at 56 units each; see
            // CreateAnnotationThumbnailGroup.
            rowHeight = 56;
            thumbnailsPerRow = 8;
            previewDisplayCount = 0;
            audioMarkerId = String.Empty;
            textMarkerId = String.Empty;
        }

        public List<AnnotationFile> ProjectAnnotationFiles { get; set; }

        /// <summary>
        /// Resolves the page view model on first use and caches it; the cast to the concrete type
        /// is needed for members such as marker buffer lists and profile switching.
        /// </summary>
        GxPageViewModel GetGxPageViewModel()
        {
            if (_gxPageViewModel == null)
            {
                _gxPageViewModel = (GxPageViewModel) DependencyService.Get<IGxPageViewModel>();
            }
            return _gxPageViewModel;
        }

        string annotationsImageDescription;
        public string AnnotationsImageDescription
        {
            get { return annotationsImageDescription; }
            set
            {
                annotationsImageDescription = value;
                OnPropertyChanged(nameof(AnnotationsImageDescription));
            }
        }

        AnnotationThumbnail selectedAnnotationThumbnail;
        /// <summary>
        /// Selecting a thumbnail stops any audio, then sets each group's own selection so only
        /// groups that hold a thumbnail with the same filename show it. An equal value returns
        /// early, with no stop and no notification.
        /// </summary>
        public AnnotationThumbnail SelectedAnnotationThumbnail
        {
            get { return selectedAnnotationThumbnail; }
            set
            {
                if (selectedAnnotationThumbnail == value)
                {
                    return;
                }
                this.StopAudio();

                selectedAnnotationThumbnail = value;
                AnnotationThumbnailGroups.ForEach(a =>
                    a.SelectedAnnotationThumbnail = a.AnnotationThumbnailList.Any(x => x.Filename == selectedAnnotationThumbnail?.Filename)
                                                    ? selectedAnnotationThumbnail
                                                    : null);

                OnPropertyChanged(nameof(SelectedAnnotationThumbnail));

                if (selectedAnnotationThumbnail != null)
                {
                    // Audio thumbnails are recognised by the icon name that
                    // GetAnnotationResizedImage gives to every AUDIO file. Playback starts on its
                    // own only when auto play is on and the full view or the preview is open.
                    if (selectedAnnotationThumbnail.ImageUrl == "audio.png")
                    {
                        if (ShowAnnotationsFullView || ShowAnnotationsPreview)
                        {
                            if (autoPlayAnnotations)
                            {
                                DelayAndPlayAudio();
                            }
                        }
                    }
                }
                UpdateGotoLocationColor();
            }
        }

        AnnotationFile annotationFileDisplayed;
        /// <summary>
        /// There is no equality check, so assigning the same file again reloads its preview,
        /// playable source or note text. The type switch also sets the photo, audio and note
        /// visibility flags. A null value clears the description and hides all three views.
        /// </summary>
        public AnnotationFile AnnotationFileDisplayed
        {
            get { return annotationFileDisplayed; }
            set
            {
                annotationFileDisplayed = value;

                if (annotationFileDisplayed != null)
                {
                    AnnotationFileType annotationFileType = SetAnnotationFileType(annotationFileDisplayed);
                    SetAnnotationPreviewImage(annotationFileDisplayed);
                    AnnotationsImageDescription = annotationFileDisplayed.MarkerId;
                    if (annotationFileType == AnnotationFileType.AUDIO)
                    {
                        AnnotationsPlayableSource = Path.Combine(projectService.GetCurrentProjectPath(), annotationFileDisplayed.Filename);
                    }
                    if (annotationFileType == AnnotationFileType.NOTE)
                    {
                        // The note's text is read straight from disk into the editor binding each
                        // time a note file is displayed.
                        AnnotationTextEntry = File.ReadAllText(Path.Combine(projectService.GetCurrentProjectPath(), annotationFileDisplayed.Filename));
                    }
                }
                else
                {
                    AnnotationsImageDescription = "";
                    SetAnnotationVisibility(false, false, false);
                }
            }
        }

        /// <summary>
        /// Each count is the slot for its type, followed by a space for the label layout; for
        /// example 3 photos give "3 ". The UI refreshes the counts through UpdateCounterBindings,
        /// as these getters raise no notification.
        /// </summary>
        public String ScreenshotCount
        {
            get
            {
                return annotationTypeCounter[(int)AnnotationFileType.SCREENSHOT].ToString() + " ";
            }
        }

        public String PhotoCount
        {
            get
            {
                return annotationTypeCounter[(int)AnnotationFileType.PHOTO].ToString() + " ";
            }
        }

        public String AudioCount
        {
            get
            {
                return annotationTypeCounter[(int)AnnotationFileType.AUDIO].ToString() + " ";
            }
        }

        public String NoteCount
        {
            get
            {
                return annotationTypeCounter[(int)AnnotationFileType.NOTE].ToString() + " ";
            }

        }

        public String OtherCount
        {
            get
            {
                return annotationTypeCounter[(int)AnnotationFileType.OTHER].ToString() + " ";
            }
        }

        double audioSliderPosition;
        /// <summary>
        /// The slider runs from 0 to 100 percent of the track. A change made by the user seeks the
        /// player to value/100 of the duration in ticks; for example 50 on a 60-second track
        /// (600,000,000 ticks) seeks to 300,000,000 ticks, which is 30 seconds.
        /// </summary>
        public double AudioSliderPosition
        {
            get { return audioSliderPosition; }
            set
            {
                if (value != audioSliderPosition)
                {
                    if (!fromPositionChanged)
                    {
                        long seekToTicks = (long)(value / 100.0 * audioSliderMaximum);
                        TimeSpan timeSpan = new TimeSpan(seekToTicks);
                        CrossMediaManager.Current.SeekTo(timeSpan);
                        audioSliderPosition = value;
                    }
                    audioSliderPosition = value;
                    OnPropertyChanged(nameof(AudioSliderPosition));
                }
            }
        }

        /// <summary>
        /// Read through to the page view model each time, so it always reflects the marker
        /// currently selected on the map.
        /// </summary>
        Marker SelectedMarker
        {
            get
            {
                return GetGxPageViewModel().SelectedMarker;
            }
        }

        Color filterScreenshotBorderColor;
        public Color FilterScreenshotBorderColor
        {
            get { return filterScreenshotBorderColor; }
            set
            {
                filterScreenshotBorderColor = value;
                OnPropertyChanged(nameof(FilterScreenshotBorderColor));
            }
        }

        Color filterPhotoBorderColor;
        public Color FilterPhotoBorderColor
        {
            get { return filterPhotoBorderColor; }
            set
            {
                filterPhotoBorderColor = value;
                OnPropertyChanged(nameof(FilterPhotoBorderColor));
            }
        }

        Color filterAudioBorderColor;
        public Color FilterAudioBorderColor
        {
            get { return filterAudioBorderColor; }
            set
            {
                filterAudioBorderColor = value;
                OnPropertyChanged(nameof(FilterAudioBorderColor));
            }
        }

        Color filterNoteBorderColor;
        public Color FilterNoteBorderColor
        {
            get { return filterNoteBorderColor; }
            set
            {
                filterNoteBorderColor = value;
                OnPropertyChanged(nameof(FilterNoteBorderColor));
            }
        }

        Color gotolocationColor;
        public Color GotolocationColor
        {
            get { return gotolocationColor; }
            set
            {
                gotolocationColor = value;
                OnPropertyChanged(nameof(GotolocationColor));
            }
        }

        bool showAnnotationsPreview;
        public bool ShowAnnotationsPreview
        {
            get { return showAnnotationsPreview; }
            set
            {
                showAnnotationsPreview = value;
                OnPropertyChanged(nameof(ShowAnnotationsPreview));
            }
        }

        bool showAnnotationsPreviewArrows;
        public bool ShowAnnotationsPreviewArrows
        {
            get { return showAnnotationsPreviewArrows; }
            set
            {
                showAnnotationsPreviewArrows = value;
                OnPropertyChanged(nameof(ShowAnnotationsPreviewArrows));
            }
        }

        /// <summary>
        /// Starts true; RecordAudio hides the close button while recording and shows it again once
        /// the file is saved.
        /// </summary>
        bool showAnnotationsPreviewClose = true;
        public bool ShowAnnotationsPreviewClose
        {
            get { return showAnnotationsPreviewClose; }
            set
            {
                showAnnotationsPreviewClose = value;
                OnPropertyChanged(nameof(ShowAnnotationsPreviewClose));
            }
        }

        int annotationsPreviewIndex;
        public int AnnotationsPreviewIndex
        {
            get { return annotationsPreviewIndex; }
            set
            {
                annotationsPreviewIndex = value;
                OnPropertyChanged(nameof(AnnotationsPreviewIndex));
            }
        }

        bool showAnnotationsFullView;
        public bool ShowAnnotationsFullView
        {
            get { return showAnnotationsFullView; }
            set
            {
                showAnnotationsFullView = value;
                OnPropertyChanged(nameof(ShowAnnotationsFullView));
            }
        }

        string annotationsImageSource;
        public string AnnotationsImageSource
        {
            get { return annotationsImageSource; }
            set
            {
                annotationsImageSource = value;
                OnPropertyChanged(nameof(AnnotationsImageSource));
            }
        }

        public string AnnotationsPlayableSource { get; set; }

        string annotationPreviewImage;
        public string AnnotationPreviewImage
        {
            get { return annotationPreviewImage; }
            set
            {
                annotationPreviewImage = value;
                OnPropertyChanged(nameof(AnnotationPreviewImage));
            }
        }

        string annotationsInformation;
        public string AnnotationsInformation
        {
            get { return annotationsInformation; }
            set
            {
                annotationsInformation = value;
                OnPropertyChanged(nameof(AnnotationsInformation));
            }
        }

        ObservableCollection<AnnotationThumbnailGroup> annotationThumbnailGroups;
        public ObservableCollection<AnnotationThumbnailGroup> AnnotationThumbnailGroups
        {
            get { return annotationThumbnailGroups; }
            set
            {
                annotationThumbnailGroups = value;
                OnPropertyChanged(nameof(AnnotationThumbnailGroups));
            }
        }

        bool noteEditor;
        public bool NoteEditor
        {
            get { return noteEditor; }
            set
            {
                noteEditor = value;
                OnPropertyChanged(nameof(NoteEditor));
            }
        }

        bool showListView;
        public bool ShowListView
        {
            get { return showListView; }
            set
            {
                showListView = value;
                OnPropertyChanged(nameof(ShowListView));
            }
        }

        bool annotationsWindowMenu;
        public bool AnnotationsWindowMenu
        {
            get { return annotationsWindowMenu; }
            set
            {
                annotationsWindowMenu = value;
                OnPropertyChanged(nameof(AnnotationsWindowMenu));
            }
        }

        bool thumbnailSettingsMenu;
        public bool ThumbnailSettingsMenu
        {
            get { return thumbnailSettingsMenu; }
            set
            {
                thumbnailSettingsMenu = value;
                OnPropertyChanged(nameof(ThumbnailSettingsMenu));
            }
        }

        bool thumbnailSettingsMenuClose;
        public bool ThumbnailSettingsMenuClose
        {
            get { return thumbnailSettingsMenuClose; }
            set
            {
                thumbnailSettingsMenuClose = value;
                OnPropertyChanged(nameof(ThumbnailSettingsMenuClose));
            }
        }

        bool annotationsWindowMenuOrInformation;
        public bool AnnotationsWindowMenuOrInformation
        {
            get { return annotationsWindowMenuOrInformation; }
            set
            {
                annotationsWindowMenuOrInformation = value;
                OnPropertyChanged(nameof(AnnotationsWindowMenuOrInformation));
            }
        }

        bool annotationsInformationVisible;
        public bool AnnotationsInformationVisible
        {
            get { return annotationsInformationVisible; }
            set
            {
                annotationsInformationVisible = value;
                OnPropertyChanged(nameof(AnnotationsInformationVisible));
            }
        }

        bool showInFullView;
        public bool ShowInFullView
        {
            get { return showInFullView; }
            set
            {
                showInFullView = value;
                OnPropertyChanged(nameof(ShowInFullView));
            }
        }

        public bool ShowPlayButton
        {
            get { return showPlayButton; }
            set
            {
                showPlayButton = value;
                OnPropertyChanged(nameof(ShowPlayButton));
            }
        }
        bool showPlayButton;

        public bool ShowPauseButton
        {
            get { return showPauseButton; }
            set
            {
                showPauseButton = value;
                OnPropertyChanged(nameof(ShowPauseButton));
            }
        }
        bool showPauseButton;

        public bool ShowStopButton
        {
            get { return showStopButton; }
            set
            {
                showStopButton = value;
                OnPropertyChanged(nameof(ShowStopButton));
            }
        }
        bool showStopButton;

        public string AudioLabelState
        {
            get { return audioLabelState; }
            set
            {
                audioLabelState = value;
                OnPropertyChanged(nameof(AudioLabelState));
            }
        }
        string audioLabelState;

        /// <summary>
        /// Track length in ticks, used to turn slider percentages into seek positions. It is set by
        /// UpdateAudioInformation and by each position event.
        /// </summary>
        long audioSliderMaximum;

        public string AudioLabelPosition
        {
            get { return audioLabelPosition; }
            set
            {
                audioLabelPosition = value;
                OnPropertyChanged(nameof(AudioLabelPosition));
            }
        }
        string audioLabelPosition;


        public bool AudioAnnotation
        {
            get { return audioAnnotation; }
            set
            {
                audioAnnotation = value;
                OnPropertyChanged(nameof(AudioAnnotation));
            }
        }
        bool audioAnnotation;

        public bool PhotoAnnotation
        {
            get { return photoAnnotation; }
            set
            {
                photoAnnotation = value;
                OnPropertyChanged(nameof(PhotoAnnotation));
            }
        }
        bool photoAnnotation;

        public bool NoteAnnotation
        {
            get { return noteAnnotation; }
            set
            {
                noteAnnotation = value;
                OnPropertyChanged(nameof(NoteAnnotation));
            }
        }
        bool noteAnnotation;

        public string AnnotationTextEntry
        {
            get { return annotationTextEntry; }
            set
            {
                annotationTextEntry = value;
                OnPropertyChanged(nameof(AnnotationTextEntry));
            }
        }
        string annotationTextEntry;

        public string AutoPlayStatus
        {
            get { return autoPlayStatus; }
            set
            {
                autoPlayStatus = value;
                OnPropertyChanged(nameof(AutoPlayStatus));
            }
        }
        string autoPlayStatus = "?";

        public string DetailedListStatus
        {
            get { return detailedListStatus; }
            set
            {
                detailedListStatus = value;
                OnPropertyChanged(nameof(DetailedListStatus));
            }
        }
        string detailedListStatus = "?";

        public string IconThumbnailStatus
        {
            get { return iconThumbnailStatus; }
            set
            {
                iconThumbnailStatus = value;
                OnPropertyChanged(nameof(IconThumbnailStatus));
            }
        }
        string iconThumbnailStatus = "?";

        /// <summary>
        /// Steps the preview through the selected marker's files with wrap-around. With 3 files,
        /// previous from index 0 goes to -1 and then wraps to 2; next from 2 goes to 3 and 3 % 3
        /// gives 0. A marker with no files clears the displayed file. With one file the index does
        /// not change, so nothing is reloaded.
        /// </summary>
        void PreviousNextPreview(bool previous)
        {
            if (SelectedMarker == null)
                return;

            if (SelectedMarker.AnnotationFiles.Length == 0)
            {
                AnnotationFileDisplayed = null;
                return;
            }

            int previousIndex = annotationsPreviewIndex;

            if (previous)
            {
                annotationsPreviewIndex--;
                annotationsPreviewIndex = (annotationsPreviewIndex < 0) ? (SelectedMarker.AnnotationFiles.Length - 1) : annotationsPreviewIndex;
            }
            else
            {
                annotationsPreviewIndex++;
                annotationsPreviewIndex %= SelectedMarker.AnnotationFiles.Length;
            }

            if (previousIndex != annotationsPreviewIndex)
            {
                // Audio from the file being left is stopped before the next file replaces the
                // playable source. For a new audio file, the length is loaded and it is played
                // after a short delay.
                if (ShowPauseButton)
                {
                    StopAudio();
                }
                AnnotationFileDisplayed = SelectedMarker.AnnotationFiles[annotationsPreviewIndex];
                if (AudioAnnotation)
                {
                    UpdateAudioInformation();
                    DelayAndPlayAudio();
                }
            }
        }

        /// <summary>
        /// Re-selects the displayed file's thumbnail after the groups have been rebuilt. If the
        /// file is not in any group, for example because the filter hides it, or if no file is
        /// displayed, it falls back to the last thumbnail.
        /// </summary>
        void UpdateSelectedAnnotationFileDisplayed()
        {
            if (AnnotationFileDisplayed == null)
            {
                SelectLastThumbnailInList();
            }
            else
            {
                AnnotationThumbnail annotationThumbnail = null;
                foreach (var annotationThumbnailgroup in AnnotationThumbnailGroups)
                {
                    annotationThumbnail = annotationThumbnailgroup.AnnotationThumbnailList
                                        .FirstOrDefault(p => p.Filename == AnnotationFileDisplayed.Filename);
                    if (annotationThumbnail != null)
                    {
                        break;
                    }
                }

                if (annotationThumbnail != null)
                {
                    SelectedAnnotationThumbnail = annotationThumbnail;//Updates control selection circle
                }
                else
                {
                    SelectLastThumbnailInList();
                }
            }
        }

        /// <summary>
        /// Walks the groups from the end and picks the last thumbnail of the last non-empty group,
        /// so a newly sorted list ends on its last entry. If every group is empty nothing changes.
        /// With no project files, the selection field is cleared directly, which skips the setter's
        /// audio stop and notification.
        /// </summary>
        void SelectLastThumbnailInList()
        {
            if (ProjectAnnotationFiles.Count > 0)
            {
                for (int i = AnnotationThumbnailGroups.Count - 1; i >= 0; i--)
                {
                    var annotationThumbnailGroup = AnnotationThumbnailGroups[i];
                    if (annotationThumbnailGroup.AnnotationThumbnailList == null || annotationThumbnailGroup.AnnotationThumbnailList.Count == 0)
                    {
                        continue;
                    }
                    AnnotationThumbnail annotationFilePreview = annotationThumbnailGroup.AnnotationThumbnailList[annotationThumbnailGroup.AnnotationThumbnailList.Count - 1];
                    var annotationFile = ProjectAnnotationFiles.FirstOrDefault(p => p.Filename == annotationFilePreview.Filename);
                    AnnotationFileDisplayed = annotationFile;
                    SelectedAnnotationThumbnail = annotationFilePreview;
                    break;
                }
            }
            else
            {
                AnnotationThumbnailGroups = new ObservableCollection<AnnotationThumbnailGroup>();
                AnnotationFileDisplayed = null;
                this.selectedAnnotationThumbnail = null;
            }
        }

        /// <summary>
        /// The counter getters compute their values without notifying, so the bindings are told to
        /// re-read them after each rebuild. The selection is announced again because the groups it
        /// points into were replaced.
        /// </summary>
        void UpdateCounterBindings()
        {
            OnPropertyChanged(nameof(ScreenshotCount));
            OnPropertyChanged(nameof(PhotoCount));
            OnPropertyChanged(nameof(AudioCount));
            OnPropertyChanged(nameof(NoteCount));
            OnPropertyChanged(nameof(OtherCount));
            OnPropertyChanged(nameof(SelectedAnnotationThumbnail));
        }

        AnnotationThumbnail GetAnnotationThumbnail(AnnotationFile annotationFile)
        {
            
            // The thumbnail keeps only the icon or image path, the marker id and the filename;
            // filename equality is how it is matched back to its AnnotationFile everywhere in this
            // service.
            AnnotationThumbnail annotationThumbnail = new AnnotationThumbnail()
            {
                ImageUrl = GetAnnotationResizedImage(annotationFile, AnnotationResizedType.THUMBNAIL),
                MarkerId = annotationFile.MarkerId,
                Filename = annotationFile.Filename,
            };
            return annotationThumbnail;
        }

        /// <summary>
        /// Builds the target path for a new annotation. With an empty marker id it uses the last
        /// profile number, zero-padded to four digits with the "p_r_" prefix (for example 7 gives
        /// "p_r_0007"), and trace Int32.MaxValue. With a marker id it uses the current profile's
        /// name and the trace of the marker found in the surface list (id starting with "S") or the
        /// object list. The trace stays Int32.MaxValue if no marker matches.
        /// </summary>
        string GetAnnotationFilepath(string markerId, AnnotationFileType annotationsFileType)
        {
            var projectPath = projectService.GetCurrentProjectPath();
            string profileName = "p_r_" + string.Format("{0:D4}", GetGxPageViewModel().LastProfileNumber);
            int traceNumber = Int32.MaxValue;
            if (markerId != String.Empty)
            {
                profileName = projectService.CurrentProfile.Name;
                Marker marker = null;

                if (markerId != string.Empty)
                {
                    if (markerId.StartsWith("S", StringComparison.CurrentCulture))
                    {
                        marker = (GetGxPageViewModel().SurfaceMarkerBufferList.FindAll(mkr => mkr.Id == markerId)).FirstOrDefault();
                    }
                    else
                    {
                        marker = (GetGxPageViewModel().ObjectMarkerBufferList.FindAll(mkr => mkr.Id == markerId)).FirstOrDefault();
                    }
                    if (marker != null)
                    {
                        traceNumber = marker.Trace;
                    }
                }
            }
            return AnnotationFile.GetAnnotationFilepath(projectPath, profileName, traceNumber, markerId, annotationsFileType);
        }

        //Keeps the annotation preview visibilty correct
        void SetAnnotationPreviewVisibility()
        {
            // Called after a timed preview or a recording ends, to decide whether the preview
            // stays up. It does nothing while recording. It hides the preview with no selected
            // marker, points the index at the marker's last file, and shows arrows when there is
            // more than one file.
            var marker = SelectedMarker;
            if (recorder.IsRecording)
            {
                return;
            }
            if (marker == null)
            {
                ShowAnnotationsPreview = false;
                return;
            }
            annotationsPreviewIndex = marker.AnnotationFiles.Length - 1;
            if (AnnotationPreviewImage != null)
            {
                // A surface marker with a single file and a preview image is hidden here, while
                // other markers keep the preview open.
                if (marker.IsSurfaceMarker() && marker.AnnotationFiles.Length < 2)
                {
                    ShowAnnotationsPreview = false;
                    return;
                }
                if (marker.AnnotationFiles.Length > 1)
                {
                    ShowAnnotationsPreviewArrows = true;
                }
            }
            else
            {
                if (marker.AnnotationFiles.Length > 1)
                {
                    ShowAnnotationsPreviewArrows = true;
                }
            }
        }

        void SetMediaButtons(bool showStopButton, bool showPlayButton, bool showPauseButton)
        {
            ShowStopButton = showStopButton;
            ShowPlayButton = showPlayButton;
            ShowPauseButton = showPauseButton;
        }

        enum MediaButtonState
        {
            None,
            Play,
            Pause,
            Stop
        }

        /// <summary>
        /// The state names the one media button that is shown: Play shows only play, Pause only
        /// pause, Stop only stop, and None hides all three. The label text is set first in every
        /// case.
        /// </summary>
        void SetMediaButtonState(MediaButtonState mediaButtonState, string audioLabelState)
        {
            AudioLabelState = audioLabelState;
            switch (mediaButtonState)
            {
                case MediaButtonState.Play:
                    SetMediaButtons(false, true, false);
                    break;
                case MediaButtonState.Pause:
                    SetMediaButtons(false, false, true);
                    break;
                case MediaButtonState.Stop:
                    SetMediaButtons(true, false, false);
                    break;
                default:
                    SetMediaButtons(false, false, false);
                    break;
            }
        }

        /// <summary>
        /// Updates the label each second with the time elapsed since the start, as minutes and
        /// seconds; for example 75 seconds shows "01:15". Returning the negated stop flag ends the
        /// timer on the first tick after RecordAudio sets the flag.
        /// </summary>
        void StartAudioRecordTimer()
        {
            DateTime _recordStartTime = DateTime.UtcNow;
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                TimeSpan elapsed;
                elapsed = DateTime.UtcNow.Subtract(_recordStartTime);
                string timeString = elapsed.ToString(@"mm\:ss");
                AudioLabelPosition = timeString ?? "";
                return !stopAudioRecordTimer;
            });
        }
		
		
        string GetAnnotationFileWithPath(string fileName)
        {
            return Path.Combine(projectService.GetCurrentProjectPath(), fileName);
        }

        /// <summary>
        /// Notes have no image source and are skipped. Audio and video set the playable path. Other
        /// types set the image path, either through the property (with notification) or, with
        /// propertyUpdate false, only in the field, as SelectAnnotationFile does.
        /// </summary>
        void UpdateAnnotationImageSource(bool propertyUpdate = true)
        {
            if (annotationFileDisplayed == null || annotationFileDisplayed.Filetype == AnnotationFileType.NOTE.ToString())
            {
                return;
            }
            if (annotationFileDisplayed.Filetype == AnnotationFileType.AUDIO.ToString() || annotationFileDisplayed.Filetype == AnnotationFileType.VIDEO.ToString())
            {
                AnnotationsPlayableSource = Path.Combine(projectService.GetCurrentProjectPath(), annotationFileDisplayed.Filename);
            }
            else if (propertyUpdate)
            {
                AnnotationsImageSource = Path.Combine(projectService.GetCurrentProjectPath(), annotationFileDisplayed.Filename);
            }
            else
            {
                annotationsImageSource = Path.Combine(projectService.GetCurrentProjectPath(), annotationFileDisplayed.Filename);
            }
        }

        void SetAnnotationVisibility(bool photoAnnotation, bool audioAnnotation, bool noteAnnotation)
        {
            PhotoAnnotation = photoAnnotation;
            AudioAnnotation = audioAnnotation;
            NoteAnnotation = noteAnnotation;
        }

        /// <summary>
        /// Parses the file's type text and sets which of the three view flags is on, with photos
        /// and screenshots sharing the photo view. If the text does not parse, TryParse leaves the
        /// enum's zero value, and the switch treats it like any other value.
        /// </summary>
        AnnotationFileType SetAnnotationFileType(AnnotationFile annotationFile)
        {
            Enum.TryParse<AnnotationFileType>(annotationFile.Filetype, out AnnotationFileType annotationFileType);
            switch (annotationFileType)
            {
                case AnnotationFileType.AUDIO:
                    SetAnnotationVisibility(false, true, false);
                    break;
                case AnnotationFileType.SCREENSHOT:
                case AnnotationFileType.PHOTO:
                    SetAnnotationVisibility(true, false, false);
                    break;
                case AnnotationFileType.NOTE:
                    SetAnnotationVisibility(false, false, true);
                    break;
                case AnnotationFileType.VIDEO:
                    SetAnnotationVisibility(false, false, false);
                    break;
                default:
                    SetAnnotationVisibility(false, false, false);
                    break;
            }
            return annotationFileType;
        }

        /// <summary>
        /// Inserts the suffix before a dot; for example "x.jpg" becomes "x_thb.jpg" or "x_prv.jpg".
        /// The same names are used when resized copies are written and read back.
        /// </summary>
        string GetAnnotationResizedFilename(string annotationFilename, AnnotationResizedType annotationResizedType)
        {
            if (annotationResizedType == AnnotationResizedType.THUMBNAIL)
            {
                return annotationFilename.Replace(".", "_thb.");
            }
            else
            {
                return annotationFilename.Replace(".", "_prv.");
            }
        }

        //Catering for compatibilty with desktop and previewing thumbnails
        string GetAnnotationResizedImage(AnnotationFile annotationFile, AnnotationResizedType annotationResizedType)
        {
            // Audio and notes always map to a fixed icon. A photo maps to its preview copy in the
            // "previews" folder next to the file, unless icons are on and a thumbnail is asked
            // for. A screenshot maps to the full image file itself. Any other type returns an
            // empty string.
            Enum.TryParse<AnnotationFileType>(annotationFile.Filetype, out AnnotationFileType annotationFileType);
            string annotationFileNameWithPath = Path.Combine(projectService.GetCurrentProjectPath(), annotationFile.Filename);
            string previewFolder = Path.Combine(Path.GetDirectoryName(annotationFileNameWithPath), "previews");

            switch (annotationFileType)
            {
                case AnnotationFileType.AUDIO:
                    return "audio.png";
                case AnnotationFileType.PHOTO:
                    if (useIconThumbnails && annotationResizedType == AnnotationResizedType.THUMBNAIL)
                    {
                        return "photo.png";
                    }
                    string filename = Path.GetFileName(annotationFileNameWithPath);
                    string annotationFilenameResized = GetAnnotationResizedFilename(filename, AnnotationResizedType.PREVIEW);
                    return Path.Combine(previewFolder, annotationFilenameResized);
                case AnnotationFileType.SCREENSHOT:
                    if (useIconThumbnails && annotationResizedType == AnnotationResizedType.THUMBNAIL)
                    {
                        return "screenshot.png";
                    }
                    return annotationFileNameWithPath;
                case AnnotationFileType.NOTE:
                    return "notes.png";
                default:
                    return "";
            }
        }

        void SetAnnotationPreviewImage(AnnotationFile annotationFile)
        {
            AnnotationPreviewImage = GetAnnotationResizedImage(annotationFile, AnnotationResizedType.PREVIEW);
        }

        /// <summary>
        /// A null marker counts as having no annotations; otherwise any file in the marker's array
        /// counts.
        /// </summary>
        public bool MarkerHasAnnotations(Marker marker)
        {
            if (marker == null)
            {
                return false;
            }
            return (marker.AnnotationFiles.Length > 0);
        }

        /// <summary>
        /// A file with an empty marker id is registered with the project. Otherwise it is appended
        /// to the marker's array; the marker is then saved for the viewed profile, its buffer entry
        /// is replaced (removed and added back, so it moves to the end), and the map markers are
        /// reloaded. The surface list is searched before the object list.
        /// </summary>
        void AddAnnotationFile(string markerId, string path)
        {
            annotationsChangedSinceRefresh = true;

            //All annotations are stored in an earlier location and then filtered to what is required
            AnnotationFile annotationFile = AnnotationFile.GetAnnotationFileFromPath(path);
            ProjectAnnotationFiles.Add(annotationFile);
            // The list is kept sorted by filename, in place: it is the project service's own list.
            ProjectAnnotationFiles.Sort((a, b) => string.Compare(a.Filename, b.Filename));

            if (markerId == string.Empty)
            {
                projectService.AddProjectAnnotationFile(annotationFile);
            }
            else
            {
                Marker markerFound = null;
                markerFound = (GetGxPageViewModel().SurfaceMarkerBufferList.FindAll(mkr => mkr.Id == markerId)).FirstOrDefault();
                if (markerFound == null)
                {
                    markerFound = (GetGxPageViewModel().ObjectMarkerBufferList.FindAll(mkr => mkr.Id == markerId)).FirstOrDefault();
                }
                if (markerFound != null)
                {
                    // The marker holds a fixed array, so the file is added by copying to a list
                    // and assigning a new array, rather than changing the array in place.
                    List<AnnotationFile> annotationFileList = markerFound.AnnotationFiles.ToList();
                    annotationFileList.Add(annotationFile);
                    markerFound.AnnotationFiles = annotationFileList.ToArray();
                    projectService.UpdateMarker(markerFound, GetGxPageViewModel().ViewProfileNumber);
                    List<Marker> markerBufferList = markerFound.IsObjectMarker()? GetGxPageViewModel().ObjectMarkerBufferList : GetGxPageViewModel().SurfaceMarkerBufferList;
                    markerBufferList.RemoveAll(x => x.Id == markerId);
                    markerBufferList.Add(markerFound);
                    GetGxPageViewModel().ReloadMapMarkers();
                }
                else
                {
                    ActorSystem.Log(SEVERITY.Error, "AddAnnotationFile:  MarkerId: " + markerId + " not found in surface or object markers list");
                }
            }
        }

        string GetCurrentViewedProfileName(bool removePrefix = false)
        {
            return GetProfileName(removePrefix);
        }

        /// <summary>
        /// Builds the name of the profile being viewed from its number, zero-padded to four digits;
        /// for example 12 gives "0012", or "p_r_0012" when the prefix is kept.
        /// </summary>
        string GetProfileName(bool removePrefix = false)
        {
            string profileName = string.Format("{0:D4}", GetGxPageViewModel().ViewProfileNumber);
            if (removePrefix)
            {
                return profileName;
            }
            return "p_r_" + profileName;
        }
        /// <summary>
        /// The entry is removed from the project service before the file is deleted. If removal
        /// fails the file stays on disk and false is returned. An exception from either step is
        /// logged and also yields false.
        /// </summary>
        bool DeleteProjectGlobalAnnotation(AnnotationFile annotationFile)
        {
            bool deleted = false;
            try
            {
                string filenameWithPath = GetAnnotationFileWithPath(annotationFile.Filename);
                if (!projectService.RemoveProjectAnnotationFile(annotationFile))
                {
                    ActorSystem.Log(SEVERITY.Error, "DeleteProjectGlobalAnnotation:  RemoveProjectAnnotationFile failed");
                    return false;
                }
                File.Delete(filenameWithPath);
                deleted = true;
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "DeleteProjectGlobalAnnotation:  Unexpected exception: " + ex.ToString());
            }
            return deleted;
        }

        bool DeleteMarkerAnnotation(AnnotationFile annotationFile)
        {
            bool deleted = false;
            try
            {
                // A file from another profile makes the view switch to that profile first, and the
                // canvas is refreshed, so the combined marker buffer holds that profile's markers
                // before the marker is looked up.
                string currentProfileName = "p_r_" + string.Format("{0:D4}", GetGxPageViewModel().ViewProfileNumber);
                if (annotationFile.ProfileName != currentProfileName)
                {
                    GetGxPageViewModel().SwitchProfile(annotationFile.ProfileName, true);
                    GetGxPageViewModel().RefreshCanvasAfterUserInteraction(true);
                }

                Marker marker = GetGxPageViewModel().CombinedMarkerBufferList.FirstOrDefault(s => s.MrkFileId == annotationFile.MarkerId);
                if (marker == null)
                {
                    ActorSystem.Log(SEVERITY.Error, "DeleteMarkerAnnotation:  MarkerId=" + annotationFile.MarkerId + " not found in selected profile");
                    Helpers.HideGenericDialog();
                    return false;
                }
                AnnotationFile[] currentAnnotationFiles = marker.AnnotationFiles;
                var newAnnotationListFiles = new List<AnnotationFile>();
                bool found = false;

                // Rebuilds the marker's file list without the entry of that filename; found
                // records whether anything was left out, so a missing entry leaves the marker and
                // the disk untouched.
                foreach (AnnotationFile currentAnnotationFile in currentAnnotationFiles)
                {
                    if (currentAnnotationFile.Filename == annotationFile.Filename)
                    {
                        found = true;
                    }
                    else
                    {
                        newAnnotationListFiles.Add(currentAnnotationFile);
                    }

                }
                if (found)
                {
                    File.Delete(GetAnnotationFileWithPath(annotationFile.Filename));
                    // The file is deleted from disk before the marker is updated and saved.
                    // HasAnnotation is cleared only when no file remains.
                    marker.AnnotationFiles = newAnnotationListFiles.ToArray();
                    projectService.UpdateMarker(marker, GetGxPageViewModel().ViewProfileNumber);

                    if (newAnnotationListFiles.Count == 0)
                    {
                        marker.HasAnnotation = false;
                    }
                    deleted = true;
                }
                else
                {
                    ActorSystem.Log(SEVERITY.Error, "DeleteMarkerAnnotation:  AnnotationFile=" + annotationFile.Filename + " not found in MarkerId =" + annotationFile.MarkerId);
                }
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "DeleteMarkerAnnotation:  Unexpected exception: " + ex.ToString());
            }
            return deleted;
        }

        /// <summary>
        /// Shows or hides the preview and its arrows together. Hiding also clears the audio label
        /// and the note flag, so a later preview does not start in note mode.
        /// </summary>
        public void SetPreviewState(bool visible)
        {
            ShowAnnotationsPreview = visible;
            ShowAnnotationsPreviewArrows = visible;
            if (!visible)
            {
                AudioLabelPosition = "";
                NoteAnnotation = false;
            }
        }

        void PreviousPreviewAnnotation()
        {
            PreviousNextPreview(true);
        }

        void NextPreviewAnnotation()
        {
            PreviousNextPreview(false);
        }

        /// <summary>
        /// Stops playback without awaiting it, then hides the preview and its arrows.
        /// </summary>
        void ClosePreview()
        {
            StopAudio();
            ShowAnnotationsPreview = false;
            ShowAnnotationsPreviewArrows = false;
        }

        /// <summary>
        /// Deletes each of the marker's files from disk, even if a file has no entry in the project
        /// list. Only files found in the list are removed from the project service and from the
        /// list. The counters and groups are rebuilt once for each file removed.
        /// </summary>
        public void DeleteMarker(Marker marker)
        {
            if (marker.AnnotationFiles.Length > 0)
            {
                foreach (var annotationFile in marker.AnnotationFiles)
                {
                    File.Delete(Path.Combine(projectService.GetCurrentProjectPath(), annotationFile.Filename));

                    int index = -1;
                    var temporaryArray = ProjectAnnotationFiles.ToArray();
                    for (int i = 0; i < ProjectAnnotationFiles.Count; i++)
                    {
                        if (temporaryArray[i].Filename == annotationFile.Filename)
                        {
                            index = i;
                            break;
                        }
                    }
                    if (index > -1)
                    {
                        projectService.RemoveProjectAnnotationFile(annotationFile);
                        Enum.TryParse(annotationFile.Filetype, out AnnotationFileType annotationFileType);
                        // Counters stay in step with the removal; RefreshAnnotationThumbnails then
                        // recounts them from zero. An unknown type was counted as OTHER.
                        annotationTypeCounter[(int)(annotationFileType == AnnotationFileType.UNDEFINED ? AnnotationFileType.OTHER : annotationFileType)]--;
                        ProjectAnnotationFiles.RemoveAt(index);
                        RefreshAnnotationThumbnails();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first thumbnail with that filename, searching the groups in order, or null
        /// when no group shows it, for example because the filter hides its type.
        /// </summary>
        AnnotationThumbnail GetSelectedAnnotationThumbnail(string addedAnnotationFile)
        {
            AnnotationThumbnail annotationThumbnail = null;
            foreach (var annotationThumbnailgroup in AnnotationThumbnailGroups)
            {
                annotationThumbnail = annotationThumbnailgroup.AnnotationThumbnailList
                                    .FirstOrDefault(p => p.Filename == addedAnnotationFile);
                if (annotationThumbnail != null)
                {
                    break;
                }
            }
            return annotationThumbnail;
        }

        /// <summary>
        /// Selection is set before the displayed file, so the selection setter stops any audio
        /// before the displayed-file setter loads the new playable source. The selection may be
        /// null while the file is still shown in the preview.
        /// </summary>
        void UpdateAnnotationFileDisplayed(string addedAnnotationFile)
        {
            SelectedAnnotationThumbnail = GetSelectedAnnotationThumbnail(addedAnnotationFile);
            AnnotationFile annotationFile = ProjectAnnotationFiles.FirstOrDefault(p => p.Filename == addedAnnotationFile);
            AnnotationFileDisplayed = annotationFile;
        }

        /// <summary>
        /// Marker files are labelled by profile, where profile number 0 gets the project label and
        /// for example 3 gives "Profile 3". Other files get the project label, or in the
        /// chronological view a text formatted with the profile number plus one.
        /// </summary>
        string GetAnnotationGroupLabel(AnnotationFile annotationFile)
        {
            if (annotationFile.IsMarker())
            {
                if (Convert.ToInt32(annotationFile.GetProfileNumber()) == 0)
                {
                    return AppResources.Projectannotations;
                }
                return AppResources.Profile + " " + Convert.ToInt32(annotationFile.GetProfileNumber()).ToString();
            }
            if (detailedThumbnailList)
            {
                return string.Format(AppResources.Projectannotationsbeforeprofile, (Convert.ToInt32(annotationFile.GetProfileNumber()) + 1));
            }
            return AppResources.Projectannotations;
        }

        /// <summary>
        /// Counts every file by type before the filter is applied, so the counters show totals
        /// rather than visible files. The group takes its label and profile number from the first
        /// file that passes the filter. If no file passes, an empty group with a filter message is
        /// returned instead.
        /// </summary>
        AnnotationThumbnailGroup CreateAnnotationThumbnailGroup(string profileName, List<AnnotationFile> annotationFiles)
        {
            AnnotationThumbnailGroup annotationThumbnailGroup = null;
            ObservableCollection<AnnotationThumbnail> annotationThumbnailList = new ObservableCollection<AnnotationThumbnail>();
            AnnotationThumbnail annotationThumbnail = null;
            foreach (var annotationFile in annotationFiles)
            {
                AnnotationFileType annotationFileType = annotationFile.GetAnnotationFileType();
                // An unknown type (UNDEFINED, -1) has no slot of its own and counts as OTHER.
                if (annotationFileType == AnnotationFileType.UNDEFINED) annotationFileType = AnnotationFileType.OTHER;
                annotationTypeCounter[(int)annotationFileType]++;
                if (annotationTypeFilter.Any(f => f == true) && (annotationTypeFilter[(int)annotationFileType] == false))
                {
                    continue;
                }

                annotationThumbnail = GetAnnotationThumbnail(annotationFile);
                if (annotationThumbnailGroup == null)
                {
                    annotationThumbnailGroup = new AnnotationThumbnailGroup(GetAnnotationGroupLabel(annotationFile), annotationFile.GetProfileNumber());
                }
                annotationThumbnailList.Add(annotationThumbnail);
            }
            if (annotationThumbnailGroup != null)
            {
                annotationThumbnailGroup.AnnotationThumbnailList = annotationThumbnailList;
                // Height is one row per started block of eight thumbnails: 8 thumbnails give
                // (7/8+1)=1 row, or 56; 9 give (8/8+1)=2 rows, or 112. There is at least one
                // thumbnail here, so the count minus one is never negative.
                annotationThumbnailGroup.RowSize = rowHeight * ((annotationThumbnailList.Count - 1) / thumbnailsPerRow + 1);
            }
            else
            {
                annotationThumbnailGroup = CreateEmtpyThumbnailGroup(profileName, "Annotations not shown due to filter");
            }
            return annotationThumbnailGroup;
        }

        /// <summary>
        /// Rebuilds all groups from ProjectAnnotationFiles. In the default view, files without a
        /// marker come first, followed by one group per profile of marker files (or an empty
        /// group). The chronological view puts filenames containing "_0000_" first and adds each
        /// profile's files without a marker after that profile's marker group. Afterwards the
        /// selection, go-to color, image source and counters are refreshed, and any exception is
        /// logged.
        /// </summary>
        public void RefreshAnnotationThumbnails()
        {
            try
            {
                for (int i = 0; i < annotationTypeCounter.Length; i++)
                {
                    annotationTypeCounter[i] = 0;
                }

                if (ProjectAnnotationFiles.Count > 0)
                {
                    ObservableCollection<AnnotationThumbnailGroup> annotationThumbnailGroups = new ObservableCollection<AnnotationThumbnailGroup>();
                    List<AnnotationFile> annotationFiles = null;
                    ProjectInfo projectInfo = projectService.GetCurrentProject();

                    if (detailedThumbnailList)
                    {
                        annotationFiles = ProjectAnnotationFiles.Where(s => s.Filename.Contains("_0000_")).ToList();
                    }
                    else
                    {
                        annotationFiles = ProjectAnnotationFiles.Where(s => !s.IsMarker()).ToList();
                    }

                    if (annotationFiles.Count > 0)
                    {
                        AnnotationThumbnailGroup annotationThumbnailGroup = CreateAnnotationThumbnailGroup("p_r_0000", annotationFiles);
                        annotationThumbnailGroups.Add(annotationThumbnailGroup);
                    }

                    // This list only gets filled in the chronological view, so in the default view
                    // no second group per profile is added.
                    annotationFiles = new List<AnnotationFile>();
                    foreach (var profileInfo in projectInfo.Profiles)
                    {
                        // Profiles are matched by substring: a file belongs to each profile whose
                        // name, without extension, appears anywhere in its filename.
                        string profileName = Path.GetFileNameWithoutExtension(profileInfo.Name);
                        List<AnnotationFile> annotationFilesForProfilename = ProjectAnnotationFiles.Where(s => s.Filename.Contains(profileName)).ToList();
                        List<AnnotationFile> annotationFilesForMarkers = annotationFilesForProfilename.Where(s => s.IsMarker()).ToList();
                        if (detailedThumbnailList)
                        {
                            annotationFiles = annotationFilesForProfilename.Where(s => !s.IsMarker()).ToList();
                        }
                        if (annotationFilesForMarkers.Count == 0)
                        {
                            AnnotationThumbnailGroup annotationThumbnailGroup = CreateEmtpyThumbnailGroup(profileName, AppResources.Noannotationsinprofile);
                            annotationThumbnailGroups.Add(annotationThumbnailGroup);
                        }
                        else
                        {
                            AnnotationThumbnailGroup annotationThumbnailGroup = CreateAnnotationThumbnailGroup(profileName, annotationFilesForMarkers);
                            annotationThumbnailGroups.Add(annotationThumbnailGroup);
                        }
                        if (annotationFiles.Count > 0)
                        {
                            AnnotationThumbnailGroup annotationThumbnailGroup = CreateAnnotationThumbnailGroup(profileName, annotationFiles);
                            annotationThumbnailGroups.Add(annotationThumbnailGroup);
                        }
                    }
                    AnnotationThumbnailGroups = annotationThumbnailGroups;
                    UpdateSelectedAnnotationFileDisplayed();
                }
                else
                {
                    AnnotationThumbnailGroups = new ObservableCollection<AnnotationThumbnailGroup>();
                    AnnotationFileDisplayed = null;
                    selectedAnnotationThumbnail = null;
                }
                UpdateGotoLocationColor();
                UpdateAnnotationImageSource();
                UpdateCounterBindings();
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "RefreshAnnotationThumbnails: Unexpected error " + ex.ToString());
            }
        }

        AnnotationThumbnailGroup CreateEmtpyThumbnailGroup(string profileName, string noAnnotationsText)
        {
            AnnotationFile emtpyThumbnailAnnotationFile = new AnnotationFile()
            {
                ProfileName = profileName,//just needed for CreateAnnotationThumbnailGroup of empty annotations 
                MarkerId = "FakeMarker"
            };
            return new AnnotationThumbnailGroup(GetAnnotationGroupLabel(emtpyThumbnailAnnotationFile), emtpyThumbnailAnnotationFile.GetProfileNumber())
            {
                NoAnnotationsText = noAnnotationsText,
                AnnotationThumbnailList = new ObservableCollection<AnnotationThumbnail>()
            };
        }

        /// <summary>
        /// The go-to button is gray when the selected thumbnail has an empty marker id (a project
        /// annotation, which has no location) or while measuring. A null selection is compared as
        /// null, not as "", so it stays black unless measuring.
        /// </summary>
        void UpdateGotoLocationColor()
        {
            if (SelectedAnnotationThumbnail?.MarkerId == "" || Globals.Measuring)
            {
                GotolocationColor = Color.Gray;
            }
            else
            {
                GotolocationColor = Color.Black;
            }
        }

        /// <summary>
        /// The loading dialog is shown and the method yields briefly so the dialog can be drawn
        /// before the synchronous rebuild. The filter and its borders change only when the
        /// requested state differs, but the list is rebuilt either way.
        /// </summary>
        async Task UpdateAnnotationFilter(AnnotationFilterSetting annotationFilterSetting)
        {
            Helpers.ShowGenericDialog("Loading annotations...\n\n");
            await Task.Delay(10);

            if (annotationTypeFilter[(int)annotationFilterSetting.FilterType] != annotationFilterSetting.Enabled)
            {
                annotationTypeFilter[(int)annotationFilterSetting.FilterType] = annotationFilterSetting.Enabled;
                RefreshAnnotationTypeFilterBorder();
                annotationsChangedSinceRefresh = true;
            }
            RefreshAnnotationThumbnails();
            Helpers.HideGenericDialog();
        }

        void ResetAnnotationTypeFilter()
        {
            int numberOfEnums = Enum.GetNames(typeof(AnnotationFileType)).Length - 1;
            for (int i = 0; i < numberOfEnums; i++)
            {
                annotationTypeFilter[i] = false;
            }
            RefreshAnnotationTypeFilterBorder();
        }

        /// <summary>
        /// Enabled types get a black border and the others a transparent one. VIDEO and OTHER have
        /// no border property, and any other value in the range is logged.
        /// </summary>
        void RefreshAnnotationTypeFilterBorder()
        {
            int numberOfEnums = Enum.GetNames(typeof(AnnotationFileType)).Length - 1;
            for (int i = 0; i < numberOfEnums; i++)
            {
                AnnotationFileType annotationFileType = (AnnotationFileType)i;
                Color color = Color.Transparent;
                if (annotationTypeFilter[i])
                {
                    color = Color.Black;
                }
                switch (annotationFileType)
                {
                    case AnnotationFileType.VIDEO:
                    case AnnotationFileType.OTHER:
                        break;
                    case AnnotationFileType.AUDIO:
                        FilterAudioBorderColor = color;
                        break;
                    case AnnotationFileType.PHOTO:
                        FilterPhotoBorderColor = color;
                        break;
                    case AnnotationFileType.SCREENSHOT:
                        FilterScreenshotBorderColor = color;
                        break;
                    case AnnotationFileType.NOTE:
                        FilterNoteBorderColor = color;
                        break;
                    default:
                        ActorSystem.Log(SEVERITY.Error, $"RefreshAnnotationTypeFilterBorder: Unexpected annotationfileType: {annotationFileType}");
                        break;
                }
            }
        }

        /// <summary>
        /// When a filter is active and would hide the given type, that type is switched on so the
        /// displayed file appears in the list. The true result makes ShowAllAnnotationsFunc rebuild
        /// the groups.
        /// </summary>
        bool UpdateAnnotationTypeFilter(AnnotationFileType annotationFileType)
        {
            if (annotationFileType == AnnotationFileType.UNDEFINED) annotationFileType = AnnotationFileType.OTHER;
            if (annotationTypeFilter.Any(f => f == true) && (annotationTypeFilter[(int)annotationFileType] == false))
            {
                annotationTypeFilter[(int)annotationFileType] = true;
                RefreshAnnotationTypeFilterBorder();
                return true;
            }
            return false;
        }
        /// <summary>
        /// The displayed file and selection are cleared before the new list is loaded, so the
        /// rebuild selects the last thumbnail instead of keeping a file from the previous project.
        /// The check after the refresh drops a displayed file that is not in the new list. The note
        /// text is then read for the current context.
        /// </summary>
        public void SetupNewProject()
        {
            annotationsChangedSinceRefresh = true;
            AnnotationFileDisplayed = null;
            selectedAnnotationThumbnail = null;
            ProjectAnnotationFiles = projectService.GetProjectAnnotationFiles();
            ResetAnnotationTypeFilter();
            RefreshAnnotationThumbnails();
            if (AnnotationFileDisplayed != null)
            {
                var annotationFile = ProjectAnnotationFiles.FirstOrDefault(p => p.Filename == AnnotationFileDisplayed.Filename);
                if (annotationFile == null)
                {
                    ActorSystem.Log(SEVERITY.Info, "SwitchProfile: AnnotationFileDisplayed.Filename=" + AnnotationFileDisplayed.Filename + " not found in ProjectAnnotationFiles. Set it to null");
                    AnnotationFileDisplayed = null;
                }
            }
            SetAnnotationTextEntryFromMarker();
        }
        public async Task Screenshot(string markerId)
        {
            // Capture starts at once. The menu state is saved and the menu hidden, the preview
            // image is cleared so the timed preview waits, and after capture the menu is restored
            // and the canvas redrawn.
            Task<byte[]> screenshotTask = mediaService.CaptureScreenshotAsync();

            string annotationFilepath = GetAnnotationFilepath(markerId, AnnotationFileType.SCREENSHOT);
            string filename = Path.GetFileName(annotationFilepath);

            //Capture screenshot without menu
            bool annotationMenuVisibility = GetGxPageViewModel().AnnotationsMenuVisible;
            GetGxPageViewModel().AnnotationsMenuVisiblity = false;
            AnnotationPreviewImage = "";
            this.ShowAnnotationsPreviewAWhile();
            byte[] screenshotData = await screenshotTask;
            GetGxPageViewModel().AnnotationsMenuVisiblity = annotationMenuVisibility;
            GetGxPageViewModel().RefreshCanvasAfterUserInteraction(true);

            // Saving runs off the UI thread; the file is attached back on the caller's thread,
            // where the annotation lists, marker buffers and bound properties are used.
            string path = await Task.Run(() => projectService.SaveAsBinaryFile(filename, screenshotData));
            // Attaching the file and selecting it sets a new preview image through the
            // displayed-file setter, which releases the wait loop in ShowAnnotationsPreviewAWhile.
            AddAnnotationFile(markerId, path);
            UpdateAnnotationFileDisplayed(filename);
        }
        /// <summary>
        /// Runs on a pool thread. It shows the preview without arrows, waits until the preview
        /// image is no longer empty, then keeps it up for 3.5 seconds. With two captures one second
        /// apart the count reaches 2, the first run only lowers it to 1, and the second run
        /// restores visibility.
        /// </summary>
        void ShowAnnotationsPreviewAWhile()
        {
            _ = Task.Run(async () =>
            {
                previewDisplayCount++;
                ShowAnnotationsPreview = true;
                ShowAnnotationsPreviewArrows = false;
                while (AnnotationPreviewImage == "")//Await updating on screen before hidding
                {
                    await Task.Delay(100);
                }
                await Task.Delay(3500);
                if(--previewDisplayCount <= 0)
                {
                    SetAnnotationPreviewVisibility();
                }

                GetGxPageViewModel().RefreshCanvasAfterUserInteraction(true);//Removes blurry marker rendering after snapshot
            });
        }
        
        

        /// <summary>
        /// Pushes the displayed file's path to the image view with notification before switching
        /// from list to full view.
        /// </summary>
        void ShowFullView()
        {
            UpdateAnnotationImageSource(true);
            ShowListView = false;
            ShowInFullView = true;
        }

        /// <summary>
        /// Leaving a note shows the list again, but first the keyboard is hidden and the full
        /// annotations view closed, which also restores the note text to its last loaded value.
        /// </summary>
        void ShowInListView()
        {

            if (NoteAnnotation)
            {
                DependencyService.Get<IKeyboardHelper>().HideKeyboard();
                StopShowAllAnnotations();
            }
            ShowListView = true;
            ShowInFullView = false;
        }

        /// <summary>
        /// Makes the displayed file's type visible in the filter, rebuilds the groups if anything
        /// changed, and stops with a message when there are no files. It then reselects the
        /// displayed file, loads audio length (playing only for the auto-play command), opens the
        /// full view, closes the preview and deselects the map marker.
        /// </summary>
        async Task ShowAllAnnotationsFunc(bool withAutoPlay)
        {
            ShowListView = true;
            ShowInFullView = false;

            if ((AnnotationFileDisplayed != null) && this.UpdateAnnotationTypeFilter(AnnotationFileDisplayed.GetAnnotationFileType()))
            {
                this.annotationsChangedSinceRefresh = true;
            }

            if (this.annotationsChangedSinceRefresh)
            {
                Helpers.ShowGenericDialog(AppResources.Loadingannotations);
                await Task.Delay(10);
                RefreshAnnotationThumbnails();
            }
            if (ProjectAnnotationFiles == null || ProjectAnnotationFiles.Count == 0)
            {
                toaster.LongAlert(AppResources.Noannotationstoshow);
                Helpers.HideGenericDialog();
                return;
            }
            if (AnnotationFileDisplayed != null)
            {
                this.SelectedAnnotationThumbnail = GetSelectedAnnotationThumbnail(AnnotationFileDisplayed.Filename);
                lastSelectedAnnotationThumbnail = SelectedAnnotationThumbnail;
                this.OnPropertyChanged(nameof(SelectedAnnotationThumbnail));

            }
            UpdateAudioInformation();
            // Both conditions need the auto-play setting on and an audio file displayed; the plain
            // ShowAllAnnotations command passes false and never plays.
            if (autoPlayAnnotations && AudioAnnotation & withAutoPlay)
            {
                DelayAndPlayAudio();
            }
            ShowAnnotationsFullView = true;
            ShowAnnotationsPreview = false;
            ShowAnnotationsPreviewArrows = false;
            GetGxPageViewModel().DeselectMarker();
            UpdateGotoLocationColor();
            Helpers.HideGenericDialog();
            // Opening on a note switches the full view to the note editor context, so a save goes
            // back to the displayed file.
            if (AnnotationFileDisplayed != null && AnnotationFileDisplayed.GetAnnotationFileType() == AnnotationFileType.NOTE)
            {
                NoteAnnotation = true;
                textAnnotationOrigin = TextAnnotationOrigin.Fullview;
                SetAnnotationFileType(AnnotationFileDisplayed);
                SetAnnotationTextEntryFromMarker();
            }
            annotationsChangedSinceRefresh = false;
        }

        /// <summary>
        /// A null image returns before anything is saved. The resized copies, the list entry and
        /// the preview are made first, and then the full image is written under the same filename.
        /// </summary>
        public void SaveInstantPhoto(string markerId, byte[] image)
        {
            string annotationFilepath = GetAnnotationFilepath(markerId, AnnotationFileType.PHOTO);
            string filename = Path.GetFileName(annotationFilepath);
            if (image == null)
            {
                return;
            }
            SaveAnnotationAndShowPreview(filename, image, markerId, annotationFilepath);
            projectService.SaveAsBinaryFile(filename, image);
        }

        public async Task LongPressPhoto(string markerId)
        {
            string filepath = GetAnnotationFilepath(markerId, AnnotationFileType.PHOTO);
            string filename = Path.GetFileName(filepath);

            // Medium size, rotation and cropping are handled by the camera plugin; the shot is not
            // kept in the album, and the file it returns is copied into the project.
            var photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions()
            {
                PhotoSize = PhotoSize.Medium,
                Name = filename,
                RotateImage = true,
                SaveToAlbum = false,
                AllowCropping = true,
                DefaultCamera = CameraDevice.Rear
            });

            //if user cancels the action
            if (photo == null)
            {
                return;
            }
            // File.Copy without overwrite throws if the target already exists. The bytes for
            // resizing are read from the camera's file, not from the copy.
            File.Copy(photo.Path, filepath);
            var image = File.ReadAllBytes(photo.Path);
            SaveAnnotationAndShowPreview(filename, image, markerId, filepath);
        }

        /// <summary>
        /// Writes a 96x96 thumbnail and a 600x600 preview into the "previews" subfolder under the
        /// _thb and _prv names that GetAnnotationResizedImage reads back. The file is then
        /// attached, selected and shown in a timed preview.
        /// </summary>
        void SaveAnnotationAndShowPreview(string filename, byte[] annotation, string markerId, string filepath)
        {
            var annotationFilenameResized = GetAnnotationResizedFilename(filename, AnnotationResizedType.THUMBNAIL);
            var image = ImageResizer.ResizeImage(annotation, 96f, 96f, true);
            projectService.SaveAsBinaryFile($@"{"previews"}{Path.DirectorySeparatorChar}{annotationFilenameResized}", image);

            annotationFilenameResized = GetAnnotationResizedFilename(filename, AnnotationResizedType.PREVIEW);
            image = ImageResizer.ResizeImage(annotation, 600f, 600f, true);
            projectService.SaveAsBinaryFile($@"{"previews"}{Path.DirectorySeparatorChar}{annotationFilenameResized}", image);

            AddAnnotationFile(markerId, filepath);
            UpdateAnnotationFileDisplayed(filename);
            this.ShowAnnotationsPreviewAWhile();
        }

        /// <summary>
        /// Marker id captured when recording starts, so the stop call saves under the marker it
        /// began with, whatever id that call receives.
        /// </summary>
        string audioMarkerId;
        /// <summary>
        /// Works as a toggle. When idle it opens the preview in recording mode, shows only the stop
        /// button, starts the elapsed-time timer and starts recording. The next call stops the
        /// recorder and timer, copies the recording into the project and attaches it. After 3.5
        /// seconds it restores normal preview behaviour with the play button and the track length.
        /// </summary>
        public async Task RecordAudio(string markerId)
        {
            try
            {
                if (!recorder.IsRecording)
                {
                    ShowAnnotationsPreviewClose = false;
                    ShowAnnotationsPreview = true;
                    ShowAnnotationsPreviewArrows = false;
                    // A null preview image keeps the preview in its no-image branch while the
                    // recording is shown.
                    AnnotationPreviewImage = null;
                    AudioAnnotation = true;
                    audioMarkerId = markerId;
                    AudioLabelPosition = "00:00";

                    SetMediaButtonState(MediaButtonState.Stop, AppResources.Recording);
                    stopAudioRecordTimer = false;
                    StartAudioRecordTimer();
                    await recorder.StartRecording();
                    return;
                }
                string filepath = GetAnnotationFilepath(audioMarkerId, AnnotationFileType.AUDIO);
                await recorder.StopRecording(true);
                stopAudioRecordTimer = true;
                SetMediaButtonState(MediaButtonState.None, AppResources.Recordingstopped);

                File.Copy(recorder.FilePath, filepath);
                AddAnnotationFile(audioMarkerId, filepath);
                string filename = Path.GetFileName(filepath);
                UpdateAnnotationFileDisplayed(filename);
                audioMarkerId = string.Empty;
                await Task.Delay(3500);
                SetAnnotationPreviewVisibility();
                ShowAnnotationsPreviewClose = true;
                SetMediaButtonState(MediaButtonState.Play, "");
                UpdateAudioInformation();
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "RecordAudio failed:  Unexpected exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Playback is stopped first. Only an audio file gets a media item for its duration. The
        /// slider is reset to 0 with the guard flag set, so no seek happens, and the label shows
        /// the length, for example "Length: 01:05".
        /// </summary>
        async Task UpdateAudioInformation()
        {
            await StopAudio();

            if (string.IsNullOrEmpty(AnnotationsPlayableSource))
            {
                return;
            }

            if (AnnotationFile.GetAnnotationFileFromPath(AnnotationsPlayableSource).Filetype == AnnotationFileType.AUDIO.ToString())
            {
                var mediaItem = await CrossMediaManager.Current.Extractor.CreateMediaItem(AnnotationsPlayableSource);
                string durationFormat = @"hh\:mm\:ss";
                // Hours are shown only when the player's duration has an hour part; otherwise
                // minutes and seconds are enough.
                if (CrossMediaManager.Current.Duration.Hours <= 0)
                {
                    durationFormat = @"mm\:ss";
                }
                fromPositionChanged = true;
                AudioSliderPosition = 0;
                fromPositionChanged = false;
                var durationString = mediaItem.Duration.ToString(durationFormat);//Update duration upon UI opening
                AudioLabelPosition = AppResources.Length + ": " + durationString;
                audioSliderMaximum = mediaItem.Duration.Ticks;
            }
        }

        /// <summary>
        /// Turns each player position into label text and a whole-number slider percentage. For
        /// example 15 seconds of 60 gives 0.25, which becomes 25. The guard flag keeps that update
        /// from seeking. A position shown as 00:00/00:00 leaves the label unchanged.
        /// </summary>
        void AudioPositioning(object sender, PositionChangedEventArgs e)
        {
            TimeSpan position = e.Position;
            string durationFormat = @"hh\:mm\:ss";
            if (CrossMediaManager.Current.Duration.Hours <= 0)
            {
                durationFormat = @"mm\:ss";
            }
            var durationString = CrossMediaManager.Current.Duration.ToString(durationFormat);
            var audioPosition = position.ToString(durationFormat) + "/" + durationString;
            if (audioPosition != "00:00/00:00")
            {
                AudioLabelPosition = audioPosition;
            }
            audioSliderMaximum = CrossMediaManager.Current.Duration.Ticks;
            var sliderPosition = position.Ticks / (double)CrossMediaManager.Current.Duration.Ticks;
            fromPositionChanged = true;
            AudioSliderPosition = (int)(sliderPosition * 100);
            fromPositionChanged = false;
            // At the end of the track the play button comes back, and the length is reloaded so
            // the next press starts again from the beginning.
            if (AudioSliderPosition == 100)
            {
                SetMediaButtonState(MediaButtonState.Play, "");
                UpdateAudioInformation();
            }
        }

        /// <summary>
        /// An unprepared player loads and plays the current source. Otherwise play and pause
        /// toggle, and the visible button flips: if play was showing before the toggle, pause is
        /// shown next, and the reverse.
        /// </summary>
        async Task PlayPauseAudio()
        {
            try
            {
                if (!CrossMediaManager.Current.IsPrepared())
                {
                    await CrossMediaManager.Current.Play(AnnotationsPlayableSource);
                    SetMediaButtonState(MediaButtonState.Pause, "");
                }
                else
                {
                    await CrossMediaManager.Current.PlayPause();
                    if (ShowPlayButton)
                    {
                        SetMediaButtonState(MediaButtonState.Pause, "");
                    }
                    else
                    {
                        SetMediaButtonState(MediaButtonState.Play, "");
                    }
                }
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "AudioPositioning:  Unexpected exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Only a prepared player is touched. It is stopped unless already stopped, and the buttons
        /// return to play in either case.
        /// </summary>
        public async Task StopAudio()
        {
            try
            {
                if (CrossMediaManager.Current.IsPrepared())
                {
                    if (!CrossMediaManager.Current.IsStopped())
                    {
                        await CrossMediaManager.Current.Stop();
                    }
                    ShowPlayButton = true;
                    ShowPauseButton = false;
                }
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "StopAudio failed: Unexpected exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Waits 100 ms so the source and buttons set just before are in place, then starts
        /// playback without awaiting it.
        /// </summary>
        async Task DelayAndPlayAudio()
        {
            await Task.Delay(100);
            PlayPauseAudio();
        }

        /// <summary>
        /// Shows the preview for a marker that has files. With annotionFileSelected, the index is
        /// moved to the file whose full path equals the current image source; if none matches, the
        /// loop ends on the last file (for example index 2 of 3). Otherwise the first file is used.
        /// </summary>
        public void SelectMarker(Marker selectedMarker, bool annotionFileSelected)
        {
            if (selectedMarker.AnnotationFiles.Length == 0)
            {
                ShowAnnotationsPreview = false;
                return;
            }
            AnnotationsPreviewIndex = 0;

            if (annotionFileSelected)
            {
                var projectPath = projectService.GetCurrentProjectPath();
                for (int i = 0; i < selectedMarker.AnnotationFiles.Length; i++)
                {
                    AnnotationsPreviewIndex = i;
                    if (Path.Combine(projectPath, selectedMarker.AnnotationFiles[AnnotationsPreviewIndex].Filename) == AnnotationsImageSource)
                    {
                        break;
                    }
                }
            }

            AnnotationFileDisplayed = selectedMarker.AnnotationFiles[AnnotationsPreviewIndex];
            SetAnnotationPreviewImage(AnnotationFileDisplayed);

            ShowAnnotationsPreview = true;
            if (selectedMarker.AnnotationFiles.Length > 1)
            {
                ShowAnnotationsPreviewArrows = true;
            }
            else
            {
                ShowAnnotationsPreviewArrows = false;
            }
            if (AudioAnnotation && autoPlayAnnotations)
            {
                DelayAndPlayAudio();
            }
        }

        AnnotationFile GetSelectedNoteAnnotation()
        {
            AnnotationFile selectedAnnotationFile;
            // In full view the displayed file itself is used, without checking its type here.
            if (textAnnotationOrigin == TextAnnotationOrigin.Fullview)
            {
                selectedAnnotationFile = AnnotationFileDisplayed;
            }
            else
            {
                // Outside full view the note is found by marker id (the one the editor was opened
                // for, else the selected marker's), type NOTE and the viewed profile; an empty id
                // matches project notes.
                string selectedMarkerId = (textAnnotationOrigin == TextAnnotationOrigin.Marker ? textMarkerId : null) ?? SelectedMarker?.Id ?? "";
                selectedAnnotationFile = ProjectAnnotationFiles.FirstOrDefault(m => (m.MarkerId == selectedMarkerId)
                                                                    && (m.Filetype == AnnotationFileType.NOTE.ToString())
                                                                    && (m.ProfileName == GetCurrentViewedProfileName(false)));
            }
            return selectedAnnotationFile;
        }

        /// <summary>
        /// The text loaded here is also kept as the restore point that StopShowAllAnnotations puts
        /// back, which discards edits that were never saved.
        /// </summary>
        void SetAnnotationTextEntryFromMarker()
        {
            AnnotationFile selectedAnnotationFile = GetSelectedNoteAnnotation();
            if (selectedAnnotationFile != null)
            {
                AnnotationTextEntry = File.ReadAllText(Path.Combine(projectService.GetCurrentProjectPath(), selectedAnnotationFile.Filename));
            }
            else
            {
                AnnotationTextEntry = null;
            }
            restoreAnnotationTextEntry = AnnotationTextEntry;
        }

        /// <summary>
        /// Closes the editor and saves the text, with null saved as empty. With no existing note
        /// for the context, a new note file is named from the marker id chosen by origin, saved,
        /// attached and selected. An existing note is overwritten under its own filename and
        /// reselected.
        /// </summary>
        private void SaveTextAnnotation()
        {
            NoteAnnotation = false;
            NoteEditor = false;
            ShowAnnotationsFullView = false;
            AnnotationTextEntry = AnnotationTextEntry ?? "";
            string selectedMarkerId;
            if (textAnnotationOrigin == TextAnnotationOrigin.Project)
            {
                selectedMarkerId = string.Empty;
            }
            else if (textAnnotationOrigin == TextAnnotationOrigin.Marker)
            {
                // textMarkerId is null only when TextAnnotationMarker was called without an id;
                // then the selected marker is used.
                selectedMarkerId = textMarkerId ?? SelectedMarker.Id;
            }
            else
            {
                // From the full view, or with no origin set, the note belongs to the selected
                // thumbnail's marker.
                selectedMarkerId = SelectedAnnotationThumbnail.MarkerId;
            }
            AnnotationFile selectedAnnotationFile = GetSelectedNoteAnnotation();
            if (selectedAnnotationFile == null)
            {
                var filename = Path.GetFileName(GetAnnotationFilepath(selectedMarkerId, AnnotationFileType.NOTE));
                var noteBytes = Encoding.UTF8.GetBytes(AnnotationTextEntry);
                var path = projectService.SaveAsBinaryFile(filename, noteBytes);
                AddAnnotationFile(selectedMarkerId, path);
                UpdateAnnotationFileDisplayed(filename);
                return;
            }
            byte[] imageData = Encoding.UTF8.GetBytes(AnnotationTextEntry);
            projectService.SaveAsBinaryFile(selectedAnnotationFile.Filename, imageData);
            UpdateAnnotationFileDisplayed(selectedAnnotationFile.Filename);
        }

        /// <summary>
        /// Records which entry point opened the note editor; GetSelectedNoteAnnotation and
        /// SaveTextAnnotation use it to choose the note file and marker id.
        /// </summary>
        enum TextAnnotationOrigin
        {
            Project,
            Marker,
            Fullview,
            None
        }

        public void TextAnnotation()
        {
            textAnnotationOrigin = TextAnnotationOrigin.Project;
            OpenTextEditor();
        }

        string textMarkerId;
        AnnotationService.TextAnnotationOrigin textAnnotationOrigin;
        /// <summary>
        /// Refuses to open the editor, with a message, when no id is given and no marker is
        /// selected. A null id is stored as is, so the selected marker is looked up later.
        /// </summary>
        public void TextAnnotationMarker(string markerId = null)
        {
            if(markerId == null && SelectedMarker == null)
            {
                toaster.LongAlert(AppResources.Selectmarkertoeditnoteannotation);
                return;
            }
            textMarkerId = markerId;
            textAnnotationOrigin = TextAnnotationOrigin.Marker;
            OpenTextEditor();
        }

        void ShowNoteEditorFromFullView()
        {
            textAnnotationOrigin = TextAnnotationOrigin.Fullview;
            OpenTextEditor();
        }

        /// <summary>
        /// Switches to the note view and loads the note before showing the editor. The focus
        /// message is sent before the keyboard is shown.
        /// </summary>
        void OpenTextEditor()
        {
            SetAnnotationVisibility(false, false, true);
            SetAnnotationTextEntryFromMarker();
            ShowInFullView = false;
            ShowListView = false;
            ShowAnnotationsFullView = true;
            MessagingCenter.Send<MsgEditorFocus>(new MsgEditorFocus(true), "MsgEditorFocus");
            DependencyService.Get<IKeyboardHelper>().ShowKeyboard();
            NoteEditor = true;
        }

        /// <summary>
        /// A null thumbnail, as the list reports when its selection is cleared, restores the last
        /// choice. Otherwise the file is looked up by filename and displayed, its image path is set
        /// without notification, and its audio length or note text is loaded before the thumbnail
        /// is selected and remembered.
        /// </summary>
        void SelectAnnotationFile(AnnotationThumbnail annotationThumbnail)
        {
            if (this.ProjectAnnotationFiles.Count <= 0)
            {
                return;
            }
            if (annotationThumbnail == null)
            {
                if (lastSelectedAnnotationThumbnail != null)
                {
                    this.SelectedAnnotationThumbnail = lastSelectedAnnotationThumbnail;
                    this.OnPropertyChanged(nameof(SelectedAnnotationThumbnail));
                }
                return;
            }
            var selectedFile = annotationThumbnail.Filename;
            var selectedFileName = Path.GetFileName(selectedFile);
            AnnotationFile annotationFile = ProjectAnnotationFiles.FirstOrDefault(p => p.Filename == selectedFileName);
            if (annotationFile == null)
            {
                ActorSystem.Log(SEVERITY.Error, "SelectAnnotationFile: urlImage: " + selectedFile + " not found in ProjectAnnotationFiles");
                return;
            }

            AnnotationFileDisplayed = annotationFile;

            UpdateAnnotationImageSource(false);

            AnnotationFileType annotationFileType = annotationFile.GetAnnotationFileType();
            switch (annotationFileType)
            {
                case AnnotationFileType.AUDIO:
                    UpdateAudioInformation();
                    break;
                case AnnotationFileType.NOTE:
                    AnnotationTextEntry = File.ReadAllText(Path.Combine(projectService.GetCurrentProjectPath(), annotationFile.Filename));
                    break;
            }
            SelectedAnnotationThumbnail = annotationThumbnail;
            lastSelectedAnnotationThumbnail = SelectedAnnotationThumbnail;
        }

        /// <summary>
        /// Blocked while measuring and for project annotations, which have no marker. It closes the
        /// annotations view, switches to the file's profile, finds the marker by file id in the
        /// surface list (ids starting with "S") or the object list, and selects it. The dialog is
        /// hidden in every case.
        /// </summary>
        async Task LocateAnnotation()
        {
            try
            {
                if (Globals.Measuring)
                {
                    toaster.ShortAlert(AppResources.Cannotlocatemarkerduringmeasurement);
                    return;
                }
                AnnotationFile annotationFile = AnnotationFileDisplayed;
                if (annotationFile.MarkerId == string.Empty)
                {
                    toaster.ShortAlert(AppResources.Cannotlocateannotationmarker);
                    return;
                }
                Helpers.ShowGenericDialog(AppResources.Locatingmarker);
                await Task.Delay(10);

                StopShowAllAnnotations();
                GetGxPageViewModel().SwitchProfile(annotationFile.ProfileName, true);

                Marker marker = null;
                if (annotationFile.MarkerId.StartsWith("S", StringComparison.CurrentCulture))
                {
                    marker = GetGxPageViewModel().SurfaceMarkerBufferList.FirstOrDefault(m => m.MrkFileId == annotationFile.MarkerId);
                }
                else
                {
                    marker = GetGxPageViewModel().ObjectMarkerBufferList.FirstOrDefault(m => m.MrkFileId == annotationFile.MarkerId);
                }
                GetGxPageViewModel().SelectMarker(marker, null);
                GetGxPageViewModel().RefreshCanvasAfterUserInteraction(true);
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "LocateAnnotation: Unexpected exception: " + ex.ToString());
            }
            finally
            {
                Helpers.HideGenericDialog();
            }
        }

        /// <summary>
        /// After removal the display moves back one entry, or to the first when the removed file
        /// was first; for example removing index 3 shows the new index 2, and removing index 0
        /// shows index 0. When the list becomes empty the full view closes and the marker is
        /// deselected.
        /// </summary>
        void RemoveFromProjectAnnationFiles(string fileName)
        {
            int index = ProjectAnnotationFiles.FindIndex(f => f.Filename == fileName);
            if (index < 0)
            {
                ActorSystem.Log(SEVERITY.Error, "RemoveAnnotationFile:  Filename=" + fileName + " not found in ProjectAnnoationFiles");
                return;
            }
            ProjectAnnotationFiles.RemoveAt(index);
            if (ProjectAnnotationFiles.Count > 0)
            {
                //Set the preview back a file if available otherwise the top one in the list
                int previousIndex = --index;
                int useIndex = (previousIndex < 0) ? 0 : previousIndex;
                AnnotationFileDisplayed = ProjectAnnotationFiles[useIndex];
            }
            else
            {
                ShowAnnotationsFullView = false;
                AnnotationFileDisplayed = null;
                GetGxPageViewModel().DeselectMarker();
            }
            RefreshAnnotationThumbnails();
        }

        /// <summary>
        /// Deletes the displayed file from disk and from its owner (the project or a marker) before
        /// removing it from memory, so a failed delete leaves the list as it was. Early returns
        /// hide the dialog themselves and skip the menu reset and the change flag below.
        /// </summary>
        async Task RemoveAnnotationFile()
        {
            bool deleted = false;
            Helpers.ShowGenericDialog(AppResources.Deletingannotation);
            await Task.Delay(100);
            try
            {
                string fileName = AnnotationFileDisplayed.Filename;
                AnnotationFile annotationFile = ProjectAnnotationFiles.FirstOrDefault(f => f.Filename == fileName);
                if (annotationFile == null)
                {
                    Helpers.HideGenericDialog();
                    toaster.LongAlert(AppResources.UnexpectederrorannotationfileLocated);
                    ActorSystem.Log(SEVERITY.Error, $"RemoveAnnotationFile: AnnotationFile mismatch AnnotationsImageSource={AnnotationsImageSource} and ProjectAnnotationFiles.Count={ProjectAnnotationFiles.Count}");
                    return;
                }
                //Part A: Delete file from relevant storage
                if (annotationFile.MarkerId == string.Empty)
                {//Global annotation
                    deleted = DeleteProjectGlobalAnnotation(annotationFile);
                }
                else
                {//Marker annotation
                    deleted = DeleteMarkerAnnotation(annotationFile);
                }

                if (!deleted)
                {
                    Helpers.HideGenericDialog();
                    toaster.LongAlert(AppResources.Unexpectederrorfailedtodeletemarkerannotationfile);
                    return;
                }

                //Part B: Tidy up memory and screen to make it appear the annotation was deleted
                RemoveFromProjectAnnationFiles(fileName);
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "RemoveAnnotationFile:  Unexpected exception: " + ex.ToString());
            }
            Helpers.HideGenericDialog();
            AnnotationsWindowMenu = false;
            AnnotationsWindowMenuOrInformation = false;
            annotationsChangedSinceRefresh = true;
        }

        /// <summary>
        /// Menu and the combined overlay flag flip together, so they stay matched only while both
        /// start in the same state.
        /// </summary>
        void AnnotationsWindowMenuVisibility()
        {
            AnnotationsWindowMenu = !AnnotationsWindowMenu;
            AnnotationsWindowMenuOrInformation = !AnnotationsWindowMenuOrInformation;
        }

        /// <summary>
        /// Flips the settings menu, the overlay flag and the settings close button together.
        /// </summary>
        void ThumbnailSettingsVisibility()
        {
            ThumbnailSettingsMenu = !ThumbnailSettingsMenu;
            AnnotationsWindowMenuOrInformation = !AnnotationsWindowMenuOrInformation;
            ThumbnailSettingsMenuClose = !ThumbnailSettingsMenuClose;
        }

        void CloseThumbnailSettingsMenu()
        {
            ThumbnailSettingsMenu = false;
            ThumbnailSettingsMenuClose = false;
        }

        void CloseAnnotationMenuOrInformation()
        {
            AnnotationsWindowMenu = false;
            AnnotationsInformationVisible = false;
            AnnotationsWindowMenuOrInformation = false;
            ThumbnailSettingsMenu = false;
        }

        /// <summary>
        /// IconThumbnailStatus reads "on" when icons are off, because it reports whether real image
        /// thumbnails are shown.
        /// </summary>
        void UpdateThumbnailSettings()
        {
            AutoPlayStatus = AppResources.Autoplayaudio + " " + (autoPlayAnnotations ? AppResources.onSmallLetter : "off");
            DetailedListStatus = AppResources.Chronologicalview + " " + (detailedThumbnailList ? AppResources.onSmallLetter : "off");
            IconThumbnailStatus = AppResources.Showthumbnails + " " + (!useIconThumbnails ? AppResources.onSmallLetter : "off");
        }

        void SwitchAutoPlay()
        {
            autoPlayAnnotations = !autoPlayAnnotations;
            UpdateThumbnailSettings();
        }

        /// <summary>
        /// Switching the chronological view changes both the grouping and the labels, so the groups
        /// are rebuilt.
        /// </summary>
        void DetailedList()
        {
            detailedThumbnailList = !detailedThumbnailList;
            UpdateThumbnailSettings();
            RefreshAnnotationThumbnails();
        }

        /// <summary>
        /// Switching icons changes the image URL of every photo and screenshot thumbnail, so the
        /// groups are rebuilt.
        /// </summary>
        void IconThumbnails()
        {
            useIconThumbnails = !useIconThumbnails;
            UpdateThumbnailSettings();
            RefreshAnnotationThumbnails();
        }

        /// <summary>
        /// Opens the information panel and fills it with four lines for the displayed file: profile
        /// number with the "p_r_" prefix removed (for example "p_r_0003" becomes "0003"), marker id
        /// or no marker, trace, and local modified time.
        /// </summary>
        void AnnotationInformation()
        {
            AnnotationsWindowMenu = false;
            AnnotationsWindowMenuOrInformation = true;
            AnnotationsInformationVisible = true;

            var information = new StringBuilder("");
            AnnotationFile annotationFile = ProjectAnnotationFiles.FirstOrDefault(p => p.Filename == AnnotationFileDisplayed.Filename);            
            information.AppendLine("Profile : " + annotationFile.ProfileName.Replace("p_r_", ""));
            information.AppendLine((annotationFile.MarkerId == "") ? "Not connected to any marker" : "MarkerId : " + annotationFile.MarkerId);
            information.AppendLine("Trace : " + annotationFile.TraceNumber.ToString());
            information.AppendLine("Modified : " + DateTimeUtilities.ToLocalTimeString(annotationFile.ModifiedDate));
            AnnotationsInformation = information.ToString();
        }

        string restoreAnnotationTextEntry;
        /// <summary>
        /// Closes the full view with its menus, information and editor, stops audio, deselects the
        /// map marker, and puts the note text back to what was last loaded.
        /// </summary>
        public void StopShowAllAnnotations()
        {
            StopAudio();
            ShowAnnotationsFullView = false;
            AnnotationsWindowMenu = false;
            AnnotationsWindowMenuOrInformation = false;
            AnnotationsInformationVisible = false;
            ThumbnailSettingsMenu = false;
            ThumbnailSettingsMenuClose = false;
            NoteEditor = false;
            GetGxPageViewModel().DeselectMarker();
            AnnotationTextEntry = restoreAnnotationTextEntry;
        }
    }
}
