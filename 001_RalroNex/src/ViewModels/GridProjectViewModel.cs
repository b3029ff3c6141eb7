/*
 * Runs the 3D grid page: it starts and stops lines, tracks their lengths and draws the grid. A
 * start press goes through MeasuringGrid to StartLine, which numbers the line, adds its profile
 * and starts the antenna. Each trace then reaches OnTrace, which lengthens the line in progress. A
 * stop runs StopLine, which reloads the project and rebuilds the list in LoadGrid. _lines and
 * _currentLine are shared under _linesLock with FitAxes (through AllLines) and with PaintGrid,
 * which scales metres into the axis range FitAxes sets, converted with UnitFactor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Resx;
using RalroNex.Services.Messages;
using RalroNex.ViewModels.Interfaces;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using static RalroNex.Services.Cu4ComLib;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The 3D grid page: lines are measured in two directions, horizontal lines (p_h_NNNN) lying
    /// along the horizontal axis at the horizontal line spacing from each other, vertical lines
    /// (p_v_NNNN) along the vertical axis at the vertical line spacing. Spacings and lengths are
    /// kept in metres; the axes and the UI spacings are in the selected units.
    /// </summary>
    public class GridProjectViewModel : BaseViewModel, IGridProjectViewModel
    {
        private const double FeetPerMetre = Constants.METRICTOIMPERIAL_FACTOR;
        /// <summary>
        /// The axes show at least this many metres.
        /// </summary>
        private const double MinimumAxisExtent = 10.0;
        /// <summary>
        /// During a line, live axis fits and redraws happen at most once per this many
        /// milliseconds.
        /// </summary>
        private const int LiveRedrawMs = 200;

        /// <summary>
        /// Length is in metres from the line's start. Number counts from 1 and gives the line's
        /// offset, (Number - 1) times the spacing of its direction.
        /// </summary>
        private class GridLine
        {
            public ProfileDirection Direction;
            public int Number;
            public double Length;
        }

        private readonly IGridProjectPageService Service;
        private readonly IAntennaService _antenna;
        private readonly IProjectService _projectService;
        private readonly IMeasurementSettingsViewModel _measurementSettings;

        private readonly object _linesLock = new object();
        /// <summary>
        /// Lines read from the project. LoadGrid replaces the whole list under the lock rather than
        /// changing it in place.
        /// </summary>
        private List<GridLine> _lines = new List<GridLine>();
        /// <summary>
        /// The line being measured, null between lines. It is a separate object and is never part
        /// of _lines.
        /// </summary>
        private GridLine _currentLine;
        /// <summary>
        /// Traces counted for the current line since its start. The length is derived from it.
        /// </summary>
        private uint _currentLineTraces;
        private DateTime _lastLiveRedraw = DateTime.MinValue;

        private AntennaProp _antennaProp;
        private ProfileDirection _direction = ProfileDirection.Horizontal;
        private bool _lineInProgress;
        /// <summary>
        /// Guards the start/stop command, so a second press while a start or stop is awaited is
        /// dropped.
        /// </summary>
        private bool _busy;

        private bool _connected;
        private uint _samples;
        private float _contrast;
        private string _horizontalAxisUnits = "[m]";
        private string _verticalAxisUnits = "[m]";
        private double _horizontalAxisStart;
        private double _horizontalAxisEnd = MinimumAxisExtent;
        private double _verticalAxisStart;
        private double _verticalAxisEnd = MinimumAxisExtent;
        private string _hlsLabel;
        private string _vlsLabel;
        private float _horizontalLineSpacing;
        private float _uiHorizontalLineSpacing;
        private float _verticalLineSpacing;
        private float _uiVerticalLineSpacing;
        private int _horizontalLineCount;
        private int _verticalLineCount;
        private bool _rerenderGridCanvas;
        private bool _isPageViewed;

        public ICommand MeasuringGridCmd { get; private set; }
        public ICommand OrientationCmd { get; private set; }
        public ICommand LineUndoCmd { get; private set; }

        public GridProjectViewModel()
        {
            MeasuringGridCmd = new Command(async () => await MeasuringGrid());
            OrientationCmd = new Command(ChangeOrientation);
            LineUndoCmd = new Command(LineUndo);

            Service = DependencyService.Get<IGridProjectPageService>();
            _antenna = DependencyService.Get<IAntennaService>();
            _projectService = DependencyService.Get<IProjectService>();
            _measurementSettings = DependencyService.Get<IMeasurementSettingsViewModel>();

            // The "CONTRAST" preference is the same key the Contrast setter writes.
            _contrast = Preferences.Get("CONTRAST", Constants.DEFAULT_CONTRAST);
            UpdateUnits();

            // The latest settings report is kept so AddNewProfile receives it when a line starts.
            _antenna.OnAntennaSettings(props =>
            {
                _antennaProp = props;
                Samples = props.filesamples;
            });

            Service.OnConnect(x => Connected = true);
            Service.OnDisconnect(() => Connected = false);
            Service.OnTrace(OnTrace);
            Service.OnMeasuringStopped(() => RerenderGridCanvas = true);
            // Read after the connect and disconnect handlers are registered.
            Connected = _antenna.IsConnected();
        }

        #region Commands

        /// <summary>
        /// Starts a line in the current direction, or stops the line being measured. A press while
        /// a start or stop is still under way is ignored.
        /// </summary>
        private async Task MeasuringGrid()
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            try
            {
                if (_lineInProgress)
                {
                    await StopLine();
                }
                else
                {
                    StartLine();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown. The finally block still clears _busy, so
                // the button works again.
                await Service.Log("MeasuringGridCmd: Unexpected exception: " + ex.ToString());
            }
            finally
            {
                _busy = false;
            }
        }

        private void StartLine()
        {
            // Without a connection a press does nothing and shows no notice.
            if (!Connected)
            {
                return;
            }

            // 3D lines are placed by distance, so only the wheel trigger can measure them.
            if (Service.TrigType != TRIGTYPE.Wheel)
            {
                Toast(AppResources.OnlyDistanceIn3d);
                return;
            }

            var direction = _direction;
            // Lines are numbered per direction, one past the highest number in that direction.
            int lineNumber = _projectService.GetLastProfileNumber(direction) + 1;
            double offset = (lineNumber - 1) * SpacingOf(direction);

            // A 3D line has no GNSS; the antenna's link writes its positions on the grid.
            Globals.UsePositioning = false;
            Guid profileId = Guid.NewGuid();
            lock (_linesLock)
            {
                // The count and the line are replaced together under the lock, so OnTrace never
                // lengthens a new line with an old count.
                _currentLineTraces = 0;
                _currentLine = new GridLine { Direction = direction, Number = lineNumber, Length = 0 };
            }
            _lineInProgress = true;
            OnPropertyChanged(nameof(MeasuringGridText));
            // The profile is added before the antenna starts. If the start fails, the profile is
            // deleted again, the current line cleared and the button returns to its start text.
            _projectService.AddNewProfile(profileId, direction, _antennaProp, false);

            if (!_antenna.StartMeasuring(direction, profileId, lineNumber, offset))
            {
                _projectService.DeleteProfile(direction, lineNumber);
                lock (_linesLock)
                {
                    _currentLine = null;
                }
                _lineInProgress = false;
                OnPropertyChanged(nameof(MeasuringGridText));
                Toast(AppResources.FailedToStartMeasurement);
            }
            // Redrawn whether the start worked or not.
            RerenderGridCanvas = true;
        }

        private async Task StopLine()
        {
            // _lineInProgress stays true while the stop is awaited, so traces that arrive
            // meanwhile still lengthen the line.
            await Service.StopMeasuring();
            GridLine finished;
            lock (_linesLock)
            {
                finished = _currentLine;
                _currentLine = null;
            }
            _lineInProgress = false;
            OnPropertyChanged(nameof(MeasuringGridText));

            // The files are read back so the project lists the new line.
            await _projectService.ReloadCurrentProjectAsync();
            // The finished line is passed on, so its counted length is kept if its files give a
            // shorter one.
            LoadGrid(finished);
        }

        private void ChangeOrientation()
        {
            if (_lineInProgress)
            {
                Toast(AppResources.Pleasestopmeasurementtochangedirection);
                return;
            }
            // Only horizontal and vertical alternate here; the direction never becomes random.
            _direction = _direction == ProfileDirection.Horizontal ? ProfileDirection.Vertical : ProfileDirection.Horizontal;
            OnPropertyChanged(nameof(OrientationProperty));
            RerenderGridCanvas = true;
        }

        /// <summary>
        /// Deletes the files of the highest-numbered line in the current direction.
        /// </summary>
        private void LineUndo()
        {
            if (_lineInProgress)
            {
                Toast(AppResources.Pleasestopmeasurementtoundoline);
                return;
            }
            // A result of 0 means the direction has no lines to undo.
            int lastLine = _projectService.GetLastProfileNumber(_direction);
            if (lastLine == 0)
            {
                Toast(AppResources.NoLinestoundointhisdirection);
                return;
            }
            _projectService.DeleteProfile(_direction, lastLine);
            // The grid, counts and axes are rebuilt from the project after the deletion.
            LoadGrid(null);
        }

        #endregion

        /// <summary>
        /// The platform's toaster is looked up when needed, so the one registered last shows it.
        /// </summary>
        private static void Toast(string message)
        {
            DependencyService.Get<IToaster>()?.LongAlert(message);
        }

        private void OnTrace()
        {
            // Traces outside a line, or after StopLine has cleared it, are ignored.
            if (!_lineInProgress)
            {
                return;
            }
            lock (_linesLock)
            {
                if (_currentLine == null)
                {
                    return;
                }
                _currentLineTraces++;
                // The first trace is at 0 m. For example, 11 traces at a 0.1 m interval give (11 -
                // 1) * 0.1 = 1.0 m.
                _currentLine.Length = (_currentLineTraces - 1) * Service.DistanceInterval;
            }
            // Live fits and redraws happen only while the page is shown, and at most once every
            // LiveRedrawMs. Skipped traces are still counted in the length.
            if (IsPageViewed && (DateTime.UtcNow - _lastLiveRedraw).TotalMilliseconds >= LiveRedrawMs)
            {
                _lastLiveRedraw = DateTime.UtcNow;
                FitAxes();
                RerenderGridCanvas = true;
            }
        }

        /// <summary>
        /// Reads the project's lines, spacings and counts. A line just measured keeps the length
        /// counted from its traces when its files do not tell more yet.
        /// </summary>
        private void LoadGrid(GridLine justMeasured)
        {
            var project = _projectService.GetCurrentProject();
            var lines = new List<GridLine>();
            if (project?.Profiles != null)
            {
                foreach (var profile in project.Profiles.ToList())
                {
                    // Only horizontal and vertical profiles belong to the grid; any other
                    // direction is skipped.
                    if (profile.Direction != ProfileDirection.Horizontal && profile.Direction != ProfileDirection.Vertical)
                    {
                        continue;
                    }
                    // A profile without a .rad file gets an interval of 0, so a length of 0.
                    double interval = profile.radFile?.DISTANCE_INTERVAL ?? 0;
                    var line = new GridLine
                    {
                        Direction = profile.Direction,
                        Number = profile.ProfileNumber,
                        Length = Math.Max(0, profile.Traces - 1) * interval
                    };
                    if (justMeasured != null && justMeasured.Direction == line.Direction && justMeasured.Number == line.Number)
                    {
                        // Example: files with 5 traces at 0.1 m give 0.4 m, but 9 counted traces
                        // gave 0.8 m, so the line keeps 0.8 m.
                        line.Length = Math.Max(line.Length, justMeasured.Length);
                    }
                    lines.Add(line);
                }
            }
            lock (_linesLock)
            {
                _lines = lines;
            }

            if (project != null)
            {
                // Spacings read from the project are set without saving, so the above-zero check
                // does not apply to them.
                SetSpacing(ProfileDirection.Horizontal, project.HorizontalLinespacing, false);
                SetSpacing(ProfileDirection.Vertical, project.VerticalLinespacing, false);
            }
            HorizontalLineCountProperty = lines.Count(l => l.Direction == ProfileDirection.Horizontal);
            VerticalLineCountProperty = lines.Count(l => l.Direction == ProfileDirection.Vertical);
            // Axes are fitted after the spacings are set, because line offsets depend on them.
            FitAxes();
            RerenderGridCanvas = true;
        }

        /// <summary>
        /// Axes from 0 to a little past the measured grid, at least MinimumAxisExtent metres.
        /// </summary>
        private void FitAxes()
        {
            double width = 0;
            double height = 0;
            foreach (var line in AllLines())
            {
                // A horizontal line adds its length to the width and its offset to the height; a
                // vertical line does the reverse.
                double offset = (line.Number - 1) * SpacingOf(line.Direction);
                if (line.Direction == ProfileDirection.Horizontal)
                {
                    width = Math.Max(width, line.Length);
                    height = Math.Max(height, offset);
                }
                else
                {
                    width = Math.Max(width, offset);
                    height = Math.Max(height, line.Length);
                }
            }
            double factor = UnitFactor;
            HorizontalAxisStart = 0;
            // Example: a 20 m line gives an axis end of 22 m, multiplied by the factor in feet. An
            // 8 m grid still gets the 10 m minimum.
            HorizontalAxisEnd = Math.Max(MinimumAxisExtent, width * 1.1) * factor;
            VerticalAxisStart = 0;
            VerticalAxisEnd = Math.Max(MinimumAxisExtent, height * 1.1) * factor;
        }

        private List<GridLine> AllLines()
        {
            lock (_linesLock)
            {
                // Copied under the lock, together with a copy of the current line, so FitAxes
                // works on a fixed snapshot while traces keep arriving.
                var all = _lines.ToList();
                if (_currentLine != null)
                {
                    all.Add(new GridLine { Direction = _currentLine.Direction, Number = _currentLine.Number, Length = _currentLine.Length });
                }
                return all;
            }
        }

        private void UpdateUnits()
        {
            // Feet are assumed whenever the factor is not 1.
            bool feet = UnitFactor != 1.0;
            HorizontalAxisUnits = feet ? "[ft]" : "[m]";
            VerticalAxisUnits = feet ? "[ft]" : "[m]";
            HlsLabel = feet ? AppResources.HorizontalLineSpacingft : AppResources.HorizontalLineSpacingm;
            VlsLabel = feet ? AppResources.VerticalLineSpacingft : AppResources.VerticalLineSpacingm;
        }

        /// <summary>
        /// Metres to the selected units: 1, or feet per metre when feet are selected.
        /// </summary>
        private double UnitFactor =>
            (_measurementSettings?.MeasurementUnitsSelectionIndex ?? 0) != 0 ? FeetPerMetre : 1.0;

        private double SpacingOf(ProfileDirection direction) =>
            direction == ProfileDirection.Horizontal ? _horizontalLineSpacing : _verticalLineSpacing;

        /// <summary>
        /// Sets a spacing in metres and its UI form; with save the project file keeps it, and a
        /// spacing not above zero is refused.
        /// </summary>
        private void SetSpacing(ProfileDirection direction, float metres, bool save)
        {
            // !(metres > 0) also refuses NaN. Loads from the project, where save is false, accept
            // any value.
            if (save && !(metres > 0))
            {
                return;
            }
            // The UI value is derived from metres here, so storing it does not go back through the
            // UI setters.
            float ui = (float)(metres * UnitFactor);
            if (direction == ProfileDirection.Horizontal)
            {
                _horizontalLineSpacing = metres;
                _uiHorizontalLineSpacing = ui;
                OnPropertyChanged(nameof(HorizontalLineSpacing));
                OnPropertyChanged(nameof(UIHorizontalLineSpacing));
            }
            else
            {
                _verticalLineSpacing = metres;
                _uiVerticalLineSpacing = ui;
                OnPropertyChanged(nameof(VerticalLineSpacing));
                OnPropertyChanged(nameof(UIVerticalLineSpacing));
            }

            var project = _projectService.GetCurrentProject();
            // Only a saved change writes the project, refits the axes and redraws; LoadGrid does
            // its own fit.
            if (save && project != null)
            {
                if (direction == ProfileDirection.Horizontal)
                    project.HorizontalLinespacing = metres;
                else
                    project.VerticalLinespacing = metres;
                _projectService.UpdateProjectInfo(project);
                FitAxes();
                RerenderGridCanvas = true;
            }
        }

        /// <summary>
        /// Draws the grid on the canvas: the axes in the selected units, the measured lines
        /// (horizontal orange, vertical blue) and the line being measured in red.
        /// </summary>
        public void PaintGrid(SKCanvas canvas)
        {
            var bounds = canvas.DeviceClipBounds;
            canvas.Clear(SKColors.White);

            // Margins in pixels, leaving room for the tick labels and unit text.
            const float left = 60, bottom = 40, top = 15, right = 20;
            float plotWidth = bounds.Width - left - right;
            float plotHeight = bounds.Height - top - bottom;
            // A canvas too small for the margins is left white.
            if (plotWidth <= 0 || plotHeight <= 0)
            {
                return;
            }

            double xStart = HorizontalAxisStart, xEnd = HorizontalAxisEnd;
            double yStart = VerticalAxisStart, yEnd = VerticalAxisEnd;
            // An empty or reversed axis range draws only the white background, so the scaling
            // below never divides by zero.
            if (xEnd <= xStart || yEnd <= yStart)
            {
                return;
            }
            double factor = UnitFactor;
            // Metres to canvas pixels; the vertical axis grows upwards.
            float X(double metres) => left + (float)((metres * factor - xStart) / (xEnd - xStart) * plotWidth);
            // Example: with an axis of 0..10 m on a 400 px wide plot and a factor of 1, X(5) = 60
            // + 5 / 10 * 400 = 260.
            float Y(double metres) => top + plotHeight - (float)((metres * factor - yStart) / (yEnd - yStart) * plotHeight);

            using (var axisPaint = new SKPaint { Color = SKColors.DimGray, StrokeWidth = 1, IsAntialias = true, Style = SKPaintStyle.Stroke })
            using (var tickPaint = new SKPaint { Color = SKColors.LightGray, StrokeWidth = 1, Style = SKPaintStyle.Stroke })
            using (var textPaint = new SKPaint { Color = SKColors.DimGray, TextSize = 14, IsAntialias = true })
            {
                // Six grid lines per axis, at each fifth of the range, labelled in the selected
                // units.
                for (int i = 0; i <= 5; i++)
                {
                    double xValue = xStart + (xEnd - xStart) * i / 5;
                    float x = left + plotWidth * i / 5;
                    canvas.DrawLine(x, top, x, top + plotHeight, tickPaint);
                    canvas.DrawText(xValue.ToString("0.#"), x - 8, top + plotHeight + 18, textPaint);

                    double yValue = yStart + (yEnd - yStart) * i / 5;
                    float y = top + plotHeight - plotHeight * i / 5;
                    canvas.DrawLine(left, y, left + plotWidth, y, tickPaint);
                    canvas.DrawText(yValue.ToString("0.#"), 5, y + 5, textPaint);
                }
                canvas.DrawRect(left, top, plotWidth, plotHeight, axisPaint);
                canvas.DrawText(HorizontalAxisUnits, left + plotWidth - 30, top + plotHeight + 34, textPaint);
                canvas.DrawText(VerticalAxisUnits, 5, top + 30, textPaint);
            }

            canvas.Save();
            // A line on an axis is drawn whole.
            canvas.ClipRect(new SKRect(left - 3, top - 3, left + plotWidth + 3, top + plotHeight + 3));
            List<GridLine> measured;
            GridLine current;
            // Taken under the lock, so the measured lines and the line in progress come from the
            // same moment.
            lock (_linesLock)
            {
                measured = _lines.ToList();
                current = _currentLine;
            }
            using (var horizontalPaint = new SKPaint { Color = new SKColor(0xF4, 0x7C, 0x1B), StrokeWidth = 4, IsAntialias = true, StrokeCap = SKStrokeCap.Round })
            using (var verticalPaint = new SKPaint { Color = new SKColor(0x1E, 0x64, 0xC8), StrokeWidth = 4, IsAntialias = true, StrokeCap = SKStrokeCap.Round })
            using (var currentPaint = new SKPaint { Color = SKColors.Red, StrokeWidth = 4, IsAntialias = true, StrokeCap = SKStrokeCap.Round })
            {
                foreach (var line in measured)
                {
                    DrawLine(line, line.Direction == ProfileDirection.Horizontal ? horizontalPaint : verticalPaint);
                }
                if (current != null)
                {
                    // The line in progress is drawn last, on top of the measured lines.
                    DrawLine(current, currentPaint);
                }
            }
            canvas.Restore();

            void DrawLine(GridLine line, SKPaint paint)
            {
                // Horizontal lines run along X at their offset on Y; vertical lines run along Y at
                // their offset on X.
                double offset = (line.Number - 1) * SpacingOf(line.Direction);
                if (line.Direction == ProfileDirection.Horizontal)
                    canvas.DrawLine(X(0), Y(offset), X(line.Length), Y(offset), paint);
                else
                    canvas.DrawLine(X(offset), Y(0), X(offset), Y(line.Length), paint);
            }
        }

        #region Bindable properties

        public bool Connected
        {
            get => _connected;
            private set
            {
                _connected = value;
                OnPropertyChanged();
            }
        }

        public uint Samples
        {
            get => _samples;
            private set
            {
                _samples = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The same contrast setting as the 2D page's; values outside 0..1 are ignored.
        /// </summary>
        public float Contrast
        {
            get => _contrast;
            set
            {
                // Out-of-range values are dropped without saving or a change notification.
                if (value > 1f || value < 0f) return;
                _contrast = value;
                Preferences.Set("CONTRAST", _contrast);
                OnPropertyChanged();
                RerenderGridCanvas = true;
            }
        }

        public string HorizontalAxisUnits
        {
            get => _horizontalAxisUnits;
            private set
            {
                _horizontalAxisUnits = value;
                OnPropertyChanged();
            }
        }

        public double HorizontalAxisStart
        {
            get => _horizontalAxisStart;
            set
            {
                _horizontalAxisStart = value;
                OnPropertyChanged();
            }
        }

        public double HorizontalAxisEnd
        {
            get => _horizontalAxisEnd;
            set
            {
                _horizontalAxisEnd = value;
                OnPropertyChanged();
            }
        }

        public string VerticalAxisUnits
        {
            get => _verticalAxisUnits;
            private set
            {
                _verticalAxisUnits = value;
                OnPropertyChanged();
            }
        }

        public double VerticalAxisStart
        {
            get => _verticalAxisStart;
            set
            {
                _verticalAxisStart = value;
                OnPropertyChanged();
            }
        }

        public double VerticalAxisEnd
        {
            get => _verticalAxisEnd;
            set
            {
                _verticalAxisEnd = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The direction the next line is measured in.
        /// </summary>
        public string OrientationProperty => _direction.ToString();

        /// <summary>
        /// The start/stop button shows what a press does now, as the measurement page's does.
        /// </summary>
        public string MeasuringGridText => _lineInProgress ? AppResources.Stopmeasurement : AppResources.Start;

        public string HlsLabel
        {
            get => _hlsLabel;
            set
            {
                _hlsLabel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Metres; saved in the project.
        /// </summary>
        public float HorizontalLineSpacing
        {
            get => _horizontalLineSpacing;
            set
            {
                // A new value in metres is saved through SetSpacing, which also refreshes the UI
                // value and the axes.
                if (value != _horizontalLineSpacing)
                    SetSpacing(ProfileDirection.Horizontal, value, true);
            }
        }

        /// <summary>
        /// In the selected units.
        /// </summary>
        public float UIHorizontalLineSpacing
        {
            get => _uiHorizontalLineSpacing;
            set
            {
                // An entry writing back what it shows changes nothing.
                if (value != _uiHorizontalLineSpacing)
                    SetSpacing(ProfileDirection.Horizontal, (float)(value / UnitFactor), true);
            }
        }

        public string VlsLabel
        {
            get => _vlsLabel;
            set
            {
                _vlsLabel = value;
                OnPropertyChanged();
            }
        }

        public float VerticalLineSpacing
        {
            get => _verticalLineSpacing;
            set
            {
                if (value != _verticalLineSpacing)
                    SetSpacing(ProfileDirection.Vertical, value, true);
            }
        }

        public float UIVerticalLineSpacing
        {
            get => _uiVerticalLineSpacing;
            set
            {
                // The value is divided by UnitFactor back to metres before saving; in metres the
                // factor is 1, so nothing changes.
                if (value != _uiVerticalLineSpacing)
                    SetSpacing(ProfileDirection.Vertical, (float)(value / UnitFactor), true);
            }
        }

        public int VerticalLineCountProperty
        {
            get => _verticalLineCount;
            private set
            {
                _verticalLineCount = value;
                OnPropertyChanged();
            }
        }

        public int HorizontalLineCountProperty
        {
            get => _horizontalLineCount;
            private set
            {
                _horizontalLineCount = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each set raises PropertyChanged, even when the value is unchanged, so setting true again
        /// still notifies.
        /// </summary>
        public bool RerenderGridCanvas
        {
            get => _rerenderGridCanvas;
            set
            {
                _rerenderGridCanvas = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When the page comes on screen the grid is read from the open project and the antenna
        /// is asked for its settings, so a trigger changed elsewhere is known before a start.
        /// </summary>
        public bool IsPageViewed
        {
            get => _isPageViewed;
            set
            {
                _isPageViewed = value;
                OnPropertyChanged();
                if (value)
                {
                    UpdateUnits();
                    // While a line is measured, the list is not reloaded; StopLine reloads it when
                    // the line ends.
                    if (!_lineInProgress)
                    {
                        LoadGrid(null);
                    }
                    if (Connected && !_lineInProgress)
                    {
                        // The settings request runs on a worker task, not on the thread that set
                        // the property.
                        Task.Run(() => _antenna.GetAntennaSettings());
                    }
                }
            }
        }

        #endregion
    }
}
