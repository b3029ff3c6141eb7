/*
 * Turns the current project's profiles, markers and live positions into named actions and sends
 * them to a hybrid web view that draws the map. Each public method builds a Map.Action (method
 * name plus payload) through GetAction and passes it to InvokeWebViewAction. Positions are first
 * turned into drawable GPS points through the project's coordinate reference. Each live position
 * restarts a two-second timer, and if no newer position arrives before it fires, the last one is
 * drawn again with no accuracy. Building markers also sets a global flag when a marker's trace has
 * no position, and that flag makes the next live position reload all markers.
 */
using RalroNex.Interfaces;
using RalroNex.Map;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Xamarin.Forms;

namespace RalroNex.Services
{
    public class MeasurementMap : BaseViewModel
    {
        private readonly IProjectService _projectService;
        private readonly HybridWebView _hybridWebView;
        private readonly IActorSystemService _actorSystemService;

        private PositionData _lastPosition;
        /// <summary>
        /// Shared by DrawCurrentPosition, which restarts it, and InvalidateCurrentPosition, which
        /// stops it; System.Timers.Timer raises Elapsed on a thread-pool thread, so the
        /// invalidation can run off the UI thread.
        /// </summary>
        private readonly Timer _invalidPosTimer = new();

        public MeasurementMap(HybridWebView hybridWebView, IActorSystemService actorSystemService)
        {
            // The project service comes from the Xamarin DependencyService; the web view and actor
            // system are passed in.
            _projectService = DependencyService.Get<IProjectService>();
            _hybridWebView = hybridWebView;
            _actorSystemService = actorSystemService;
            // The timer is configured here but not started; the first DrawCurrentPosition starts
            // it.
            InitInvalidPosTimer();
        }

        /// <summary>
        /// Each call attaches another Elapsed handler, so calling this again would run
        /// InvalidateCurrentPosition more than once per elapse.
        /// </summary>
        public void InitInvalidPosTimer()
        {
            // Set time to wait when after measurement stopped.
            _invalidPosTimer.Interval = 2000;
            _invalidPosTimer.Elapsed += delegate { InvalidateCurrentPosition(); };
        }

        // calls
        public void ReloadAndRedrawMarkers()
        {
            // Any exception, such as one from a project that is not loaded yet, is swallowed, and
            // then no markers are sent at all.
            try
            {
                var profiles = _projectService.GetCurrentProject().Profiles;
                var projectName = _projectService.GetCurrentProject().ProjectName;
                var markers = new List<Map.Marker>();
                foreach (var profile in profiles)
                {
                    // A profile with no positions adds no markers, because each marker needs its
                    // trace's position.
                    if (profile.Positions is null) continue;
                    markers.AddRange(GetMarkerList(projectName, profile, profile.Positions));
                }
                RedrawMarkers(markers);
            }
            catch (Exception)
            {
                // App may not be loaded yet.
            }
        }

        /// <summary>
        /// Unlike ReloadAndRedrawMarkers, errors from GetCurrentProject propagate here; only
        /// converting one profile's positions is caught, so that profile loses its line but keeps
        /// its markers, which were added before the try.
        /// </summary>
        public void RedrawProject()
        {
            var profiles = _projectService.GetCurrentProject().Profiles;
            var projectName = _projectService.GetCurrentProject().ProjectName;
            var markers = new List<Map.Marker>();
            var profilesData = new List<SiteMapProfile>();
            foreach (var profile in profiles)
            {
                if (profile.Positions is null) continue;

                markers.AddRange(GetMarkerList(projectName, profile, profile.Positions));
                try
                {
                    var points = profile.Positions.GetDrawableProfilePositions(GetCoordinateRef());
                    profilesData.Add(new SiteMapProfile { Id = profile.Id.ToString(), Positions = points });
                }
                catch (Exception e)
                {
                    _actorSystemService.Log(SEVERITY.Warn, "Could not create positions from " + profile.Name + ". " + e.Message);
                }
            }

            // Profiles are sent before markers, in two separate actions.
            RedrawProfiles(profilesData);
            RedrawMarkers(markers);
        }

        /// <summary>
        /// Only the current profile's line is sent through drawProfile, but the markers of every
        /// profile are reloaded afterwards.
        /// </summary>
        public void RedrawCurrentProfile()
        {
            try
            {
                var profile = _projectService.CurrentProfile;
                // Returning here also skips the marker reload.
                if (profile.Positions is null) return;
                var points = profile.Positions.GetDrawableProfilePositions(GetCoordinateRef());
                RedrawProfile(new SiteMapProfile { Id = profile.Id.ToString(), Positions = points });
                ReloadAndRedrawMarkers();
            }
            catch (Exception e)
            {
                _actorSystemService.Log(SEVERITY.Warn, "Could not redraw current profile. " + e.Message);
            }
        }

        private CoordinateReference GetCoordinateRef()
        {
            return _projectService.GetCurrentProject().CoordinateReference;
        }

        private GpsPoint ToDrawableGpsPoint(PositionData pos)
        {
            // Positions go first to local coordinates based on the project's geo reference, then
            // to a drawable point through the full coordinate reference.
            var refPoint = pos.ToLocalCoords(_projectService.GetCurrentProject().CoordinateReference.GeoReference);
            return refPoint.AsDrawableGpsPoint(GetCoordinateRef());
        }

        /// <summary>
        /// Maps the integer fix to an accuracy radius in metres for the map; for example RTKFix
        /// gives 0.02, and any unlisted fix gives null, the same value InvalidateCurrentPosition
        /// sends.
        /// </summary>
        private double? GetPrecision(int fix)
        {
            switch ((NmeaFixLevelType)fix)
            {
                case NmeaFixLevelType.GPSFix:
                    // Accuraccy 3-5 m
                    return 5.0;
                case NmeaFixLevelType.DGPSFix:
                    return 3.0;
                case NmeaFixLevelType.PPSFix:
                    // Accuraccy 33 CM
                    return 0.4;
                case NmeaFixLevelType.RTKFix:
                    // Accuraccy 1-2 CM
                    return 0.02;
                case NmeaFixLevelType.FloatRTKFix:
                    // Accuraccy 20-50 CM  
                    return 0.30;
                case NmeaFixLevelType.TotalStation:
                    return 0.02;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds one marker per profile marker whose trace has a position in the given positions;
        /// markers whose trace has none are skipped and recorded in the global flag.
        /// </summary>
        private List<Map.Marker> GetMarkerList(string projectName, ProfileInfo profile, TracePositions positions)
        {
            List<Map.Marker> markers = new();
            var profileMarkers = profile.GetMarkers();
            var markerUnConformity = false;
            foreach (var mrkInfo in profileMarkers)
            {
                var trace = positions.GetTracePosition(mrkInfo.Trace);

                if (trace == null)
                {
                    markerUnConformity = true;
                    continue;
                }

                // The colour keeps the characters from index 3 onward behind a '#', so the stored
                // colour must have at least three characters; with no annotation files the file
                // type is null.
                markers.Add(new Map.Marker
                {
                    AnnotationCount = mrkInfo.AnnotationFiles.Length,
                    AnnotationFileType = mrkInfo.AnnotationFiles.FirstOrDefault()?.Filetype.ToLower(),
                    Color = '#' + mrkInfo.Color[3..],
                    IsSurface = mrkInfo.IsSurfaceMarker(),
                    MarkerId = mrkInfo.MrkFileId,
                    Position = trace.AsDrawableGpsPoint(GetCoordinateRef()),
                    ProfileId = profile.Id.ToString(),
                    Shape = mrkInfo.MarkerShape,
                    ProjectName = projectName
                });
            }

            // The flag is assigned rather than combined, so each call overwrites it; after a loop
            // over several profiles it reflects only the last profile.
            Globals.MarkerOnMapRefresh = markerUnConformity;

            return markers;
        }

        // actions
        public void DrawCurrentPosition(PositionData pos)
        {
            // Stop then Start resets the countdown, so invalidation happens only 2 seconds after
            // the most recent position.
            _invalidPosTimer.Stop();
            _invalidPosTimer.Start();
            _lastPosition = pos;
            // The flag was set when a marker's trace had no position yet; reloading retries those
            // markers and clears the flag once all are found.
            if (Globals.MarkerOnMapRefresh)
            {
                // Per default markers are redrawn when the profile has changed. 
                // There is a special case when a second position source is used after the raw 
                // positions where X, Y, Z is already calculated and saved to the file.
                ReloadAndRedrawMarkers();
            }

            var gpsPoint = ToDrawableGpsPoint(pos);
            gpsPoint.Accuracy = GetPrecision(pos.Fix);

            var action = GetAction("drawCurrentPosition", gpsPoint);
            _hybridWebView.InvokeWebViewAction(action);
        }

        /// <summary>
        /// Runs from the timer or when called directly; stopping keeps the timer from firing again
        /// every 2 seconds.
        /// </summary>
        public void InvalidateCurrentPosition()
        {
            _invalidPosTimer.Stop();
            // Nothing is drawn before the first position has arrived.
            if (_lastPosition is null) return;

            var gpsPoint = ToDrawableGpsPoint(_lastPosition);
            // The web view receives the same drawCurrentPosition action, with no accuracy.
            gpsPoint.Accuracy = null;

            var action = GetAction("drawCurrentPosition", gpsPoint);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void RedrawProfiles(List<SiteMapProfile> profiles)
        {
            var action = GetAction("drawProfiles", profiles);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void RedrawProfile(SiteMapProfile profile)
        {
            var action = GetAction("drawProfile", profile);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void RedrawMarkers(List<Map.Marker> markers)
        {
            var action = GetAction("drawMarkers", markers);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void PanToPosition(string profileId, int trace)
        {
            var proj = _projectService.GetCurrentProject().CoordinateReference;
            // Profiles are matched by the string form of their Id; an unknown id or a trace
            // without a position sends nothing.
            var profile = _projectService.GetCurrentProject().Profiles.FirstOrDefault(x => x.Id.ToString() == profileId);
            var gpsPoint = profile?.Positions.GetTracePosition(trace);
            if (gpsPoint is not null)
                PanToPosition(gpsPoint.AsDrawableGpsPoint(GetCoordinateRef()));
        }

        public void ZoomToProject()
        {
            var action = GetAction("zoomToProject");
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void RefreshMap()
        {
            var action = GetAction("refreshMap");
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void SelectMarker(string profileId, string markerName)
        {
            // The payload is an anonymous object with the properties profileId and markerName.
            var action = GetAction("setSelectedMarker", new { profileId, markerName });
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void PanToPosition(GpsPoint pos)
        {
            var action = GetAction("panToPosition", pos);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void PanToPosition(PositionData pos)
        {
            var action = GetAction("panToPosition", ToDrawableGpsPoint(pos));
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void SetSelectedProfile(string profileId)
        {
            var action = GetAction("setSelectedProfile", profileId);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void SetupMap()
        {
            // Without a geo reference the map is set up with Globals.FAKE_GEOREF.
            var action = GetAction("setupMap", GetCoordinateRef().GeoReference ?? Globals.FAKE_GEOREF);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void SetupMapbox(string token)
        {
            var action = GetAction("setupMapbox", token);
            _hybridWebView.InvokeWebViewAction(action);
        }

        // New profile
        public void AddProfilePoint(GpsPoint gpsPoint, Guid id)
        {
            // The payload pairs the profile id as a string with the point.
            var action = GetAction("addProfilePoint", new { id = id.ToString(), point = gpsPoint });
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void SetZoom(int zoomLevel)
        {
            var action = GetAction("setZoomLevel", zoomLevel);
            _hybridWebView.InvokeWebViewAction(action);
        }

        public void SetTileLayerEnabled(bool enabled)
        {
            var action = GetAction("setTileLayerEnabled", enabled);
            _hybridWebView.InvokeWebViewAction(action);
        }

        /// <summary>
        /// Parameterless actions such as zoomToProject and refreshMap leave Data null.
        /// </summary>
        private Map.Action GetAction(string method, object data = null)
        {
            return new Map.Action { Method = method, Data = data };
        }

    }
}
