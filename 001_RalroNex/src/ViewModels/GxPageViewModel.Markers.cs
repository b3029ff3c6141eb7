/*
 * Handles markers on the profile canvas: adding surface markers tied to the current measurement
 * trace, adding object markers at a tapped trace and sample, selecting markers by tap,
 * recolouring, moving and deselecting them. It also routes drag, release and short-press gestures
 * between the marker mover, the hyperbola fitter and plain panning, and calibrates ground velocity
 * from a depth the user enters. Each marker change follows the same order: replace or add the
 * entry in the matching buffer list, update the project service, then redraw the map. The fields
 * _selectedMarker, _moveMarker, _moveMarkerStatus and _hyperbolaFittingStatus are shared across
 * these methods, and SelectMarker seeds the state that a later move tap uses.
 */
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Models.UserInteraction;
using RalroNex.Resx;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.UserControls.PopupPages;
using RalroNex.Utils;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Services;
using System.Text.Json;
using RalroNex.Views.Profile;
using MarkerMoverAction = RalroNex.Views.Profile.MarkerMoverAction;

namespace RalroNex.ViewModels
{
    public partial class GxPageViewModel : BaseViewModel, IGxPageViewModel
    {
        /// <summary>
        /// Returns null when not measuring or when no trace has been recorded yet. Returns the
        /// already stored marker when one exists at the same trace. Otherwise it returns the newly
        /// built marker after storing it.
        /// </summary>
        public Marker AddSurfaceMarker(string surfaceMarkerId = null, bool hasAnnotation = false)
        {
            // This method will adding a surface marker with a new id if surfaceMarkerId is null. Otherwise, it will add a surface marker with an id equal to surfaceMarkerId.
            Marker newMarker = null;
            if (Measuring)
            {
                newMarker = new Marker();
                if (_traceStore.HighestCurrentTraceNumber > 0)
                {
                    // Trigger selection 0 or 2 places the marker at the newest trace. Any other
                    // selection uses the wheel trace position, except when only trace 1 exists.
                    if (_measurementSettings.TriggerSelectionIndex == 0 || _measurementSettings.TriggerSelectionIndex == 2)
                    {
                        newMarker.Trace = (int)_traceStore.HighestCurrentTraceNumber;
                    }
                    else
                    {
                        newMarker.Trace = (int)(_traceStore.HighestCurrentTraceNumber == 1 ? 1 : _wheelTracePos);
                    }
                    newMarker.Sample = 0; // Not used for a surface marker

                    newMarker.MarkerOrigin = MarkerOriginType.SURFACE.ToString();

                    // Only one surface marker is kept per trace. A repeated request at the same
                    // trace returns the stored marker without advancing the id counter and without
                    // adding anything to the project.
                    Marker existingMarker = _surfaceMarkerBufferList.FirstOrDefault(s => s.Trace == newMarker.Trace);
                    if (existingMarker != null)
                    {
                        ActorSystem.Log(Services.Messages.SEVERITY.Debug, $"AddSurfaceMarker:  Marker exits at trace: {existingMarker.Trace} sample:{existingMarker.Sample}");
                        return existingMarker;
                    }

                    int maxNumber = 0;
                    if (_surfaceMarkerBufferList.Count > 0)
                    {
                        // Every MrkFileId in the buffer must be one letter followed by an integer,
                        // because the letter is cut off and the rest parsed. Any other form makes
                        // int.Parse throw.
                        maxNumber = _surfaceMarkerBufferList.Select(x => int.Parse((x.MrkFileId).Substring(1))).Max();
                    }
                    // The counter only moves upward. Example: buffer holds S3 and S7 and the
                    // stored counter is 5, so the counter becomes 7 and the new marker is S8. If
                    // the counter were 10 it would stay 10 and give S11.
                    _projectService.LastSurfaceMarkerId = maxNumber > _projectService.LastSurfaceMarkerId ? maxNumber : _projectService.LastSurfaceMarkerId;


                    // The pre-increment writes the new value back to the project service before it
                    // is used, so the next marker continues from it.
                    newMarker.MrkFileId = "S" + (++(_projectService.LastSurfaceMarkerId)).ToString();

                    if (surfaceMarkerId == null)
                    {
                        newMarker.Id = newMarker.MrkFileId;
                    }
                    else
                    {
                        newMarker.Id = surfaceMarkerId;
                    }
                    int i = 0;
                    // On an Id clash the suffix is added to the generated MrkFileId, not to the
                    // requested id. Example: requested "S2" already exists and MrkFileId is S8, so
                    // the Id becomes "S8 NEW0", then "S8 NEW1" if that is also taken.
                    while (_surfaceMarkerBufferList.Any(x => x.Id == newMarker.Id))
                    {
                        newMarker.Id = newMarker.MrkFileId + $" NEW{i++}";
                    }

                    newMarker.TemplateMarkerName = "NOTAPPLICABLE";
                    newMarker.ObjectId = Guid.NewGuid().ToString();

                    newMarker.TemplateMarkerName = "NOTAPPLICABLE";
                    // Surface markers carry no template style: an empty type id, a fixed shape,
                    // size 0 and a colour with zero alpha.
                    newMarker.TemplateMarkerTypeId = Guid.Empty.ToString();
                    newMarker.MarkerShape = MarkerShapeType.TRIANGLE.ToString();
                    newMarker.Color = "#00000000";
                    newMarker.Size = 0;
                    newMarker.Modified = DateTimeUtilities.ToUtcString(DateTime.UtcNow);
                    newMarker.HasAnnotation = hasAnnotation;


                    // The local buffer is filled first so later hit tests and id checks see the
                    // marker. Then the project stores it, and the map and canvas are redrawn.
                    _surfaceMarkerBufferList.Add(newMarker);
                    AddMarkerToProject(newMarker);
                    _map.ReloadAndRedrawMarkers();
                    RefreshCanvasAfterUserInteraction();
                }
                else
                {
                    ActorSystem.Log(Services.Messages.SEVERITY.Error, $"AddSurfaceMarker:  _traceStore.HighestCurrentTraceNumber) {_traceStore.HighestCurrentTraceNumber} <= 0 ");
                }
            }
            else
            {
                _toaster.LongAlert(AppResources.SurfaceMarkerMeasurement);
            }
            return newMarker;
        }
            
        private void AddMarkerToProject(Marker marker)
        {
            // Binds the marker to the profile number currently on view.
            _projectService.AddMarker(marker, _viewProfileNumber);
        }
        
        public void MarkerCommand(string surfaceMarkerId = null)
        {
            // The returned marker is discarded; callers only need the side effects.
            AddSurfaceMarker(surfaceMarkerId);
        }
        
        /// <summary>
        /// The lookup is by MrkFileId in the combined list, while the replacement in the per-origin
        /// buffer is by Id. Returns false for an unknown id, an empty colour or a surface marker
        /// (with a toast). newColor is matched against the colours of the current template marker
        /// set, and that entry supplies type id, colour and name.
        /// </summary>
        private bool MarkerChangeColor(string markerId, string newColor)
        {
            var selectedMarker = CombinedMarkerBufferList.FirstOrDefault(m => m.MrkFileId == markerId);
            if (selectedMarker == null)
            {
                ActorSystem.Log(Services.Messages.SEVERITY.Error, "MarkerChangeColor:  Failed to find markerId: "+ markerId);
                return false;
            }
            if (string.IsNullOrEmpty(newColor))
            {
                ActorSystem.Log(Services.Messages.SEVERITY.Error, $"MarkerChangeColor:  Invalid newcolor: null or empty");
                return false;
            }
            if (selectedMarker.MarkerOrigin == MarkerOriginType.SURFACE.ToString())
            {
                _toaster.LongAlert(AppResources.SurfaceMarkerTypeColor);
                return false;
            }

            // A copy is edited so the buffer slot is replaced as a whole instead of mutating the
            // stored instance.
            var temp = Marker.CopyMarker(selectedMarker, true);
            var markerStyle = _projectService.GetCurrentTemplateMarkerSet().TemplateMarkerTypes.FirstOrDefault(s => s.Color == newColor);
            temp.TemplateMarkerTypeId = markerStyle.ObjectID.ToString();
            temp.Color = markerStyle.Color;
            temp.TemplateMarkerName = markerStyle.Name;

            // Any origin other than a user object marker is looked for in the surface buffer.
            if (selectedMarker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
            {
                int i = _objectMarkerBufferList.FindIndex(item => item.Id == selectedMarker.Id);
                if (i < 0)
                {
                    ActorSystem.Log(Services.Messages.SEVERITY.Error, $"MarkerChangeColor: markerId: {markerId} not found in _objectMarkerBufferList");
                    return false;
                }
                _objectMarkerBufferList[i] = temp;
            }
            else 
            {
                int i = _surfaceMarkerBufferList.FindIndex(item => item.Id == selectedMarker.Id);
                if (i < 0)
                {
                    ActorSystem.Log(Services.Messages.SEVERITY.Error, $"MarkerChangeColor: markerId: {markerId} not found in _surfaceMarkerBufferList");
                    return false;
                }
                _surfaceMarkerBufferList[i] = temp;
            }
            // The project is updated only after the buffer slot was found and replaced.
            _projectService.UpdateMarker(temp, _viewProfileNumber);

            _map.ReloadAndRedrawMarkers();

            return true;
        }
        
        /// <summary>
        /// Returns false for a null marker or on any exception, and true once the menu, annotations
        /// service and map are updated. A null markerMenuPosition means the call did not come from
        /// a canvas tap. In that case the view is panned toward the marker and the marker's own
        /// canvas position is used for the menu.
        /// </summary>
        public bool SelectMarker(Marker selectedMarker, Geometry markerMenuPosition)
        {
            try
            {
                if (selectedMarker == null)
                {
                    return false;
                }

                ClearSelectedMarkerCommand(); // Clear anything previously selected before selecting something else !

                var displayWidth = DisplayWidth;
                var displayHeight = DisplayHeight;
                float menuWidth = 580 * DisplayDensity;

                // This flag is to identify in MakerSetSelect Function the position of marker if its ture marker is from overview screen marker touch and it false if marker coming from SetSelection page.
                bool markerSelFromOverview = false;

                if (markerMenuPosition == null)
                {
                   //Move marker into current screen view
                    var markerPosition = _bitmapService.ConvertToCanvasSurfaceXY(selectedMarker.Trace, selectedMarker.Sample);
                    // Feeds one-unit move actions to PanCanvas until the marker's canvas X is in
                    // the left half of the display. The loop stops early when a pan leaves X
                    // unchanged, such as at the profile edge, so it cannot spin forever.
                    while (markerPosition.X > displayWidth / 2)
                    {
                        PanCanvas(new MoveAction { StartXPosOfUserAction = 1, StopXPosOfUserAction = 0 });
                        var earlierMarkerPosition = markerPosition;
                        markerPosition = _bitmapService.ConvertToCanvasSurfaceXY(selectedMarker.Trace, selectedMarker.Sample);
                        if (markerPosition.X == earlierMarkerPosition.X)
                            break;
                    }
                    // Same approach vertically, bringing the marker's Y into the upper half or
                    // stopping when panning no longer changes it.
                    while (markerPosition.Y > displayHeight / 2)
                    {
                        PanCanvas(new MoveAction { StartYPosOfUserAction = 1, StopYPosOfUserAction = 0 });
                        var earlierMarkerPosition = markerPosition;
                        markerPosition = _bitmapService.ConvertToCanvasSurfaceXY(selectedMarker.Trace, selectedMarker.Sample);
                        if (markerPosition.Y == earlierMarkerPosition.Y)
                            break;
                    }

                    markerMenuPosition = new Geometry { XPos = markerPosition.X, YPos = markerPosition.Y };

                    markerSelFromOverview = true;
                    
                }

                // The menu row is pinned to Y 50 whatever was tapped, and X is clamped so the
                // density-scaled menu width fits. Example: display width 1000, density 1, tap X
                // 600: 600 + 580 > 1000, so X becomes 420.
                markerMenuPosition.YPos = 50;
                if (markerMenuPosition.XPos + menuWidth > displayWidth)
                {
                    markerMenuPosition.XPos = (float)displayWidth - menuWidth;
                }

                var serializedMenuPosition = JsonConvert.SerializeObject(markerMenuPosition);
                // The position is stored as JSON under a preferences key rather than passed
                // directly to the menu.
                Preferences.Set("MOVABLEMARKERMENUPOSITION", serializedMenuPosition);

                _selectedMarker = selectedMarker;
                ShowMarkerMenuSlideout(true);

                // Read after any panning above, so it reflects the final view.
                _selectedMarkerLocation = _bitmapService.ConvertToCanvasSurfaceXY(selectedMarker.Trace, selectedMarker.Sample);


                // Seeds the move marker with the selected position before any move starts.
                _moveMarker.Trace = selectedMarker.Trace;
                _moveMarker.Sample = selectedMarker.Sample;
                MarkerID = selectedMarker.Id;
                MarkerAnnotation = selectedMarker.Annotation;

                // Surface markers have no template colour, so the colour pickers keep their
                // previous values.
                if (!selectedMarker.IsSurfaceMarker())
                {
                    EditMarkerColor = MarkerColors.FirstOrDefault(mc => mc.Color == selectedMarker.Color);
                    _menuMarkerColor = EditMarkerColor;
                    MenuMarkerColor = _menuMarkerColor;
                }

                // If a surface point marker is selected, enable annotations view and move it to the appropriate location
                // If an object marker is selected, display a menu with choices such as change color, move, change shape, annotate, delete, etc.
                _annotationsService.SelectMarker(selectedMarker, markerSelFromOverview);

                ActorSystem.Log(Services.Messages.SEVERITY.Debug, $"SelectMarker: Id={SelectedMarkerId} Location={selectedMarker.Trace},{selectedMarker.Sample}");

                var profile = _projectService.CurrentProfile;
                // Mark it on the pano
                _map.SelectMarker(profile.Id.ToString(), selectedMarker.MrkFileId);

                return true;
            }
            catch (Exception ex)
            {
                ActorSystem.Log(Services.Messages.SEVERITY.Error, "SelectMarker: Unexpected exception: " + ex.ToString());
            }
            return false;
        }
        
        /// <summary>
        /// Returns false while a marker is being moved or when nothing lies under the tap. Surface
        /// markers are tried first and match when the tap X is within the tapping radius and the
        /// tap Y is at most 60 pixels, in the top band. Object markers are only tried when no
        /// surface marker matched, inside a square of twice the radius around the marker.
        /// </summary>
        private bool TrySelectMarker(ShortPressAction spa)
        {

            //Convert the pressed screen coordinates into trace and sample numbers
            SKPoint mrkrPoint = _bitmapService.ConvertToSampleNTraceNo(spa.StartXPosOfUserAction, spa.StartYPosOfUserAction);

            // Audio is stopped on every tap, even when the tap selects nothing.
            _annotationsService.StopAudio();

            try
            {
                if (_moveMarkerStatus)
                {
                    return false;
                }

                //Check the surface and object markers for a match
                List<Marker> markers = new List<Marker>();
                foreach (Marker m in _surfaceMarkerBufferList)
                {
                    var surfaceMarkerCanvasPoint = _bitmapService.ConvertToCanvasSurfaceXY(m.Trace, m.Sample);
                    if (((int)spa.StartXPosOfUserAction >= surfaceMarkerCanvasPoint.X - Constants.MARKER_TAPPING_RADIUS) && ((int)spa.StartXPosOfUserAction <= surfaceMarkerCanvasPoint.X + Constants.MARKER_TAPPING_RADIUS) && ((int)spa.StartYPosOfUserAction <= (60)))
                    {
                        markers.Add(m);
                       
                    }
                }
                if (markers == null || markers.Count == 0)
                {
                    foreach (Marker m in _objectMarkerBufferList)
                    {
                        var objectMarkerCanvasPoint = _bitmapService.ConvertToCanvasSurfaceXY(m.Trace, m.Sample);
                       
                        if (((int)spa.StartXPosOfUserAction >= objectMarkerCanvasPoint.X - Constants.MARKER_TAPPING_RADIUS) && ((int)spa.StartXPosOfUserAction <= objectMarkerCanvasPoint.X + Constants.MARKER_TAPPING_RADIUS)
                            &&
                            ((int)spa.StartYPosOfUserAction >= (objectMarkerCanvasPoint.Y - Constants.MARKER_TAPPING_RADIUS)) && ((int)spa.StartYPosOfUserAction <= (objectMarkerCanvasPoint.Y + Constants.MARKER_TAPPING_RADIUS))
                            )
                        {
                            markers.Add(m);

                        }

                    }
                    if (markers == null || markers.Count == 0)
                    {
                        return false;
                    }
                }

                //Take the first matching marker
                var foundMarker = markers[0];

                //Fix the marker position logging issue
                if (markers.Count > 1)
                {
                    // When several markers match, the nearest is picked in trace and sample units
                    // using the converted tap point. Example: tap at trace 100, sample 40; markers
                    // at (102,40) and (99,45) give distances 2 and about 5.1, so the first wins.
                    foundMarker = markers.OrderBy(s => Math.Sqrt(Math.Pow(s.Trace - mrkrPoint.X, 2) + Math.Pow(s.Sample - mrkrPoint.Y, 2))).FirstOrDefault();
                }

                // The tap point becomes the menu position; SelectMarker then overrides its Y and
                // clamps its X.
                Geometry markerMenuPosition = new Geometry { XPos = (float)spa.StartXPosOfUserAction, YPos = (float)spa.StartYPosOfUserAction };  // Cast to float since in Windows XAML setter you can ONLY cast to float

                return SelectMarker(foundMarker, markerMenuPosition);
            }
            catch (Exception ex)
            {
                ActorSystem.Log(Services.Messages.SEVERITY.Error, "TrySelectMarker: Unexpected exception: " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// The marker mover and hyperbola fitter can each claim a drag through doPanCorrection;
        /// when neither does, the canvas pans. If both modes are active, the fitter's result
        /// overwrites the mover's. Surface markers may only be dragged horizontally.
        /// </summary>
        public void EvaluateMoveAction(MoveAction moveAction)
        {
            var doPanCorrection = false;
            if (_moveMarkerStatus)
            {
                _markerMover.EvaluateMoveAction(moveAction, out doPanCorrection, allowVerticalMovement: !_selectedMarker.IsSurfaceMarker());
            }
            if (_hyperbolaFittingStatus)
            {
                _hyperbolaFitter.EvaluateMoveAction(moveAction, out doPanCorrection);
            }
            if (!doPanCorrection)
                PanCanvas(moveAction);
        }

        /// <summary>
        /// On release, the active tool's position is snapped to whole trace and sample values. The
        /// fitter is then also passed to HyperbolaFittingCommand.
        /// </summary>
        public void ReleaseAction(ReleaseAction releaseAction)
        {
            if (_moveMarkerStatus)
            {
                _markerMover.SnapToTraceSample();
            }
            if (_hyperbolaFittingStatus)
            {
                _hyperbolaFitter.SnapToTraceSample();
                HyperbolaFittingCommand(true, false);
            }
        }

        public void PanCanvas(MoveAction moveAction)
        {
            _bitmapService.Pan(moveAction);
        }

        public void ZoomCanvas(PinchAction pa)
        {
            _bitmapService.Zoom(pa);
        }

        public void SaveZoomSettings()
        {
            _bitmapService.SaveZoomSettings();
        }

        /// <summary>
        /// Resets the axis and requests a redraw without rebuilding the bitmap.
        /// </summary>
        public void OnAxisCompleteReset()
        {
            _bitmapService.OnAxisCompleteReset();
            RefreshCanvasAfterUserInteraction();
        }

        /// <summary>
        /// The marker menu and the controls slideout are never shown together. When showing, the
        /// selected marker decides the layout, falling back to _marker, and surface markers get the
        /// narrower menu. Hiding turns the annotation preview off.
        /// </summary>
        private void ShowMarkerMenuSlideout(bool visible)
        {
            MarkerMenuSlideOutVisible = visible;
            ControlsSlideOutVisible = !visible;
            if (visible)
            {
                var marker = _selectedMarker == null ? _marker : _selectedMarker;
                if (marker.IsSurfaceMarker())
                {
                    IsObjectMarker = false;
                    MarkerMenuLayoutBounds = new Rectangle(1, 0, 230, 1);
                    MarkerMenuFrameWidth = 130;
                }
                else
                {
                    IsObjectMarker = true;
                    MarkerMenuLayoutBounds = new Rectangle(1, 0, 350, 1);
                    MarkerMenuFrameWidth = 260;
                }
            }
            else
            {
                _annotationsService.SetPreviewState(false);
            }
        }
     
        /// <summary>
        /// Clears selection and move mode, hides the menu, and clears the map highlight with empty
        /// ids. It then rebuilds the bitmap before redrawing, and any exception is logged.
        /// </summary>
        public void DeselectMarker()
        {
            try
            {
                _selectedMarker = null;
                _moveMarkerStatus = false;
                ShowMarkerMenuSlideout(false);

                _map?.SelectMarker("", "");
                RefreshCanvasAfterUserInteraction(true);

            }
            catch (Exception ex)
            {
                ActorSystem.Log(Services.Messages.SEVERITY.Error, "DeselectMarker failed.  Unexpected exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the stored marker from _marker at the truncated MarkerLocation, with style looked
        /// up by the currently chosen colour in the template set. Ids follow the same scheme as
        /// surface markers but with an "O" prefix and the LastObjectMarkerId counter. Example: O2
        /// and O4 in the buffer with counter 3 gives O5.
        /// </summary>
        private void AddObjectMarker()
        {
            _marker.Trace = (int)MarkerLocation.X;
            _marker.Sample = (int)MarkerLocation.Y;
            _marker.MarkerOrigin = MarkerOriginType.MARKERFILE_USER_OBJECT.ToString();

            var markerStyle = _projectService.GetCurrentTemplateMarkerSet().TemplateMarkerTypes.FirstOrDefault(s => s.Color == _markerColor.Color);
            _marker.TemplateMarkerTypeId = markerStyle.ObjectID.ToString();
            _marker.Color = markerStyle.Color;
            _marker.TemplateMarkerName = markerStyle.Name;
            _marker.MarkerShape = MarkerType.MarkerShapeType.ToString();

            int maxNumber = 0;
            if (_objectMarkerBufferList.Count > 0)
            {
                maxNumber = _objectMarkerBufferList.Select(x => int.Parse((x.MrkFileId).Substring(1))).Max();
            }
            _projectService.LastObjectMarkerId = maxNumber > _projectService.LastObjectMarkerId ? maxNumber : _projectService.LastObjectMarkerId;
            

            _marker.MrkFileId = "O" + (++(_projectService.LastObjectMarkerId)).ToString();
            _marker.Id = _marker.MrkFileId;

            int i = 0;
            while (_objectMarkerBufferList.Any(x => x.Id == _marker.Id))
            {
                _marker.Id = _marker.MrkFileId + $" NEW{i++}";
            }
            _marker.Size = (int)MarkerSize;

            // The buffer and project get a copy with its own ObjectId, so _marker stays reusable
            // as the template for the next tap without altering stored markers.
            var temp = Marker.CopyMarker(_marker, true);
            temp.ObjectId = Guid.NewGuid().ToString();
            temp.Size = (int)MarkerSize;
            _objectMarkerBufferList.Add(temp);
            AddMarkerToProject(temp);
            _map.ReloadAndRedrawMarkers();
        }
        /// <summary>
        /// Writes MarkerLocation into _moveMarker and replaces the buffer entry with the same Id by
        /// a copy. Object markers replace every entry with that Id; surface markers have their
        /// sample forced back to 0. Afterwards move mode and selection are cleared and _moveMarker
        /// is reset to a fresh instance.
        /// </summary>
        private void MoveMarker()
        {
            _moveMarker.Trace = (int)MarkerLocation.X;
            _moveMarker.Sample = (int)MarkerLocation.Y;
            
            if (_moveMarker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
            {
                var temp = Marker.CopyMarker(_moveMarker, true);
                for (int i = 0; i < _objectMarkerBufferList.Count;++i)
                {
                    if (_objectMarkerBufferList[i].Id == _moveMarker.Id)
                    {
                        _objectMarkerBufferList[i] = temp;
                    }
                }

                _projectService.UpdateMarker(temp, _viewProfileNumber);
            }
            else
            {
                var temp = Marker.CopyMarker(_moveMarker, true);
                temp.Sample = 0;
                var i = _surfaceMarkerBufferList.FindIndex(item => item.Id == _moveMarker.Id);
                _surfaceMarkerBufferList[i] = temp;
                _projectService.UpdateMarker(temp, _viewProfileNumber);
            }
            _moveMarkerStatus = false;
            _selectedMarker = null;
            _moveMarker = new Marker();
            _map.ReloadAndRedrawMarkers();
        }
     
        /// <summary>
        /// Taps are handled in priority order. They are ignored during annotation. Next comes a
        /// selection attempt when neither moving nor fitting. Then the mover or fitter handles taps
        /// inside its area, and taps are ignored while fitting. An open menu is closed. Finally an
        /// object marker is added, or a pending move completed, if the location lies within the
        /// data.
        /// </summary>
        public void ShortPressCanvas(ShortPressAction spa)
        {
            var isMarkerMoveOk = false;
            if (_annotationInProgress)
                return;
            if (!_hyperbolaFittingStatus && !_moveMarkerStatus && TrySelectMarker(spa))
                return;

            // && binds tighter than ||, so this matches either an active mover hit or an active
            // fitter hit.
            if (_moveMarkerStatus && _markerMover.EncapsulatesPoint((float)spa.StartXPosOfUserAction, (float)spa.StartYPosOfUserAction) ||
                _hyperbolaFittingStatus && _hyperbolaFitter.EncapsulatesPoint((float)spa.StartXPosOfUserAction, (float)spa.StartYPosOfUserAction))
            {
                MarkerMoverAction markerMoverAction = MarkerMoverAction.None;
                if (_selectedMarker != null)
                {
                    // Ok only flags the move; the move itself happens below after the bounds
                    // check. Cancel leaves move mode with the marker unchanged.
                    markerMoverAction = _markerMover.EvaluateShortPressAction(spa, allowVerticalMovement: !_selectedMarker.IsSurfaceMarker());
                    switch (markerMoverAction)   // Process the user's IP Marker interaction when triggered through the user's press on the marker
                    {
                        case MarkerMoverAction.Ok:
                            isMarkerMoveOk = true;
                            break;
                        case MarkerMoverAction.Cancel:
                            _moveMarkerStatus = false;
                            _selectedMarker = null;
                            return;
                    }

                }

                // The fitter is asked whichever area was hit, and its Ok or Cancel ends fitting.
                MarkerMoverAction hyperbolaFittingAction = _hyperbolaFitter.EvaluateShortPressAction(spa);

                switch (hyperbolaFittingAction)     // Process the user's Hyperbola Fitting interaction when triggered through the user's press on the hyperbola
                {
                    case MarkerMoverAction.Ok:
                        // Ok broadcasts the slider velocity as the new setting, while Cancel below
                        // puts the slider back to the current velocity.
                        MessagingCenter.Send(new MsgMeasurementSettings(SliderVelocity), MsgMeasurementSettings.MsgMeasurementSettingChanged);
                        HyperbolaFittingCommand(false, true);
                        return;     // No action required as the hyperbola fitter deals with the professional user's hyperbola fitting interaction
                    case MarkerMoverAction.Cancel:
                        UpdateSliderVelocity(); // the slider goes back to the velocity in force
                        HyperbolaFittingCommand(false, true);
                        return;     // No action required as the hyperbola fitter deals with the professional user's hyperbola fitting interaction
                }

                // A tap inside the area that neither tool treats as an action is consumed without
                // further effect.
                if (hyperbolaFittingAction == MarkerMoverAction.None && markerMoverAction == MarkerMoverAction.None)
                    return;
            }

            if (_hyperbolaFittingStatus)
                return;

            // With the menu open, a tap only closes it, first passing the selected id to
            // SetAnnotationCommand. The selection survives when in move mode so the move can
            // continue.
            if (MarkerMenuSlideOutVisible)
            {
                SetAnnotationCommand(SelectedMarkerId);
                if (!_moveMarkerStatus)
                {
                    _selectedMarker = null; // If the state of the marker is in move marker mode, do not deselect the marker as it will stop the movement mode
                    _map.SelectMarker("", "");
                }

                ShowMarkerMenuSlideout(false);

                return;
            }

            // In move mode the target is the mover's current location, not the tap point.
            MarkerLocation = _moveMarkerStatus ? _bitmapService.ConvertToSampleNTraceNo(_markerMover.Location.X, _markerMover.Location.Y) :
                                                 _bitmapService.ConvertToSampleNTraceNo(spa.StartXPosOfUserAction, spa.StartYPosOfUserAction);
            // The trace must be at most ProfileWidth - 1: with width 500, trace 499 passes and 500
            // is rejected. The sample must lie between ZeroLevel and ProfileHeight, except when a
            // surface marker is being moved, where the sample is ignored.
            if ((int)MarkerLocation.X <= _bitmapService.ProfileWidth - 1)
            {
                if (((_moveMarkerStatus && _selectedMarker.IsSurfaceMarker())) ||
                    ( (int)MarkerLocation.Y >= ZeroLevel && (int)MarkerLocation.Y <= _bitmapService.ProfileHeight))
                {
                    // Outside move mode the tap adds an object marker. In move mode the marker
                    // moves only if the mover returned Ok in this same tap; otherwise nothing
                    // changes.
                    if (!_moveMarkerStatus)
                    {
                        AddObjectMarker();
                    }
                    else if (isMarkerMoveOk)
                    {
                        MoveMarker();
                    }
                }
                else
                {
                    _toaster.LongAlert(Resx.AppResources.MarkerOutsideData);
                }

            }
            else
            {
                _toaster.LongAlert(Resx.AppResources.MarkerOutsideData);
            }

            // Reached by every tap that got this far, including out-of-bounds ones.
            _annotationsService.SetPreviewState(false);
        }

        /// <summary>
        /// Does nothing while the page is not on view. Passing true rebuilds the bitmap before the
        /// redraw request.
        /// </summary>
        public void RefreshCanvasAfterUserInteraction(bool profileDataOrFiltersUpdated = false)
        {
            if (!IsPageViewed)
                return;

            if (profileDataOrFiltersUpdated)
                _bitmapService.UpdateBitmap();

            TriggerCanvasRerender();
        }

        public void TriggerCanvasRerender()
        {
            // Only raises the flag; the redraw happens when the flag is consumed.
            RerenderCanvas = true;  // Prepare for rendering through the touch event
        }

        /// <summary>
        /// Only samples greater than ZeroLevel are accepted. The popup is prefilled with the depth
        /// at that sample under the current velocity, in the display unit, together with the
        /// velocity. A confirmed positive depth is handed to SetVelocity. The result is always 0.
        /// </summary>
        private async Task<int> UpdateKnownDepth(int sampleNr)
        {
            if (sampleNr > ZeroLevel)
            {
                var unit = ((_measurementSettings.MeasurementUnitsSelectionIndex == 1) ? "feet" : "m");
                var conversion = (_measurementSettings.MeasurementUnitsSelectionIndex == 0) ? 1.0f : Constants.METRICTOIMPERIAL_FACTOR; // from metric (default to meter)
                uint samplingFq = GetSamplingFrequency();
                var depth = DepthVelocityConverter.GetDepth(sampleNr, ZeroLevel, samplingFq, 0, Globals.Vg) * conversion;

                // Globals.Vg is kept per second; dividing by 1e6 gives the per-microsecond figure.
                // Example in metres: Vg 1.0e8 shows "100.0  m/µs".
                string velocity = ((float)(Globals.Vg / 1e+06) * conversion).ToString("F1") + ((_measurementSettings.MeasurementUnitsSelectionIndex == 0) ? "  m/µs" : "  ft/µs");
                var popup = new SetKnownDepthPopupPage(depth.ToString("F2"), unit, velocity);
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(popup);

                // A false result means the popup was dismissed, so no velocity change is made.
                bool popupclosed = await popup.PopupClosedTask;

                if (!popupclosed)
                {
                    return 0;
                }
                var knownDepth = popup.Depth;
                if (!String.IsNullOrWhiteSpace(knownDepth))
                {
                    try
                    {
                        // Commas become dots so both decimal styles parse: "1,5" gives 1.5. Input
                        // such as "1.234,5" becomes "1.234.5", throws, and ends in the failure
                        // toast.
                        var dpth = Convert.ToDouble(knownDepth.Replace(",", "."), CultureInfo.InvariantCulture);
                        if (dpth > 0)
                        {
                            SetVelocity(sampleNr, dpth);
                        }
                        else
                        {
                            _toaster.LongAlert(AppResources.KnownDepthMoreThan0);
                        }
                    }
                    catch (Exception ex)
                    {
                        ActorSystem.Log(Services.Messages.SEVERITY.Error, "Background velocity update failed:  Unexpected exception: " + ex.ToString());
                        _toaster.LongAlert(AppResources.VelocityFailed);
                    }
                }
            }
            else
            {
                _toaster.LongAlert(AppResources.KnownDepthBelowZeroLevel);
            }
            return 0;
        }


        /// <summary>
        /// depthAtSample arrives in the display unit and is converted back before computing
        /// velocity. The result is clamped to the configured range, with a toast reporting the
        /// clamped value in display units, truncated to an integer. The result is stored in
        /// Globals.Vg, after which display settings are refreshed and the display-unit velocity is
        /// broadcast.
        /// </summary>
        private void SetVelocity(int sampleNr, double depthAtSample)
        {
            try
            {
                // depthAtSample is in display units !!!! 
                var conversion = (_measurementSettings.MeasurementUnitsSelectionIndex == 0) ? 1.0f : Constants.METRICTOIMPERIAL_FACTOR; // from metric (default to meter)
                var mstring = (_measurementSettings.MeasurementUnitsSelectionIndex == 0) ? " m/µs" : " ft/µs";

                // Dividing by the same factor used for display undoes the unit conversion, so the
                // converter always works in metres.
                depthAtSample /= conversion;

                uint samplingFq = GetSamplingFrequency();

                double velocity = DepthVelocityConverter.GetVelocity(sampleNr, ZeroLevel, samplingFq, 0, depthAtSample);
                // The converter returns a per-second value; the limits are compared per
                // microsecond.
                velocity /= 1e+06;
                if (velocity > Constants.MAX_VELOCITY)
                {
                    velocity = Constants.MAX_VELOCITY;
                    int val = (int)(velocity * conversion);
                    _toaster.LongAlert("Ground velocity maximum limit exceeded. Set to  " + val.ToString() + mstring);
                }
                else if (velocity < Constants.MIN_VELOCITY)
                {
                    velocity = Constants.MIN_VELOCITY;
                    int val = (int)(velocity * conversion);
                    _toaster.LongAlert("Ground velocity minimum limit exceeded. Set to " + val.ToString() + mstring);
                }
                else
                {
                    _toaster.LongAlert("Background velocity updated based on known depth");
                }
          
                // Stored back per second, the unit the depth calculation in UpdateKnownDepth
                // reads.
                Globals.Vg = velocity * 1e+06;
              
                UpdateDisplaySettings();

                MessagingCenter.Send(new MsgMeasurementSettings((float)velocity * conversion), MsgMeasurementSettings.MsgMeasurementSettingChanged);

            }
            catch (Exception ex)
            {
                ActorSystem.Log(Services.Messages.SEVERITY.Error, "SetVelocity: Unexpected exception: " + ex.ToString());
            }
        }
     
        private double GetAntennaSeparation()
        {
            // Comes from the rad file of the current profile.
            return _projectService.CurrentProfile.radFile.ANTENNA_SEPARATION;
        }
    
        /// <summary>
        /// Draws a red filled circle with a one-pixel black outline and white "AI" text at the
        /// marker's canvas position. The text is sized at 1.2 times the radius, and its baseline is
        /// shifted down half a radius so the label sits near the centre. New paints are created on
        /// each call.
        /// </summary>
        private void DrawAiMarker(SKCanvas localCanvas, Marker aiMarker, float markerSize)
        {
            SKPaint fillPaint = new SKPaint { Color = SKColors.Red };

            SKPaint outlinePaint = new SKPaint
            {
                Color = SKColors.Black,
                StrokeWidth = 1,
                Style = SKPaintStyle.Stroke
            };

            SKPaint textPaint = new SKPaint
            {
                Color = SKColors.White,
                TextSize = markerSize * 1.2f,
                TextAlign = SKTextAlign.Center,
                IsAntialias = true,
                Style = SKPaintStyle.StrokeAndFill,
                StrokeWidth = 1
            };

            var mrkrPoint = _bitmapService.ConvertToCanvasSurfaceXY(aiMarker.Trace, aiMarker.Sample);
            SKPoint drawingPoint = new SKPoint(mrkrPoint.X, mrkrPoint.Y);
            localCanvas.DrawCircle(drawingPoint, markerSize, fillPaint);
            localCanvas.DrawCircle(drawingPoint, markerSize, outlinePaint);
            localCanvas.DrawText("AI", drawingPoint.X, drawingPoint.Y + markerSize / 2, textPaint);
        }
    }
}
