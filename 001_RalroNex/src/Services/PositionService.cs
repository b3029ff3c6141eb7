/*
 * Keeps the latest position of each positioning source in a single process-wide instance that
 * every PositionService object shares, and uses incoming positions to set up the current project's
 * coordinate reference. Updates from a source other than the globally selected one are ignored.
 * For GNSS sources the first position with a fix sets a geo reference, and for None or
 * TotalStation it sets a draw offset. A stored position is replaced only by a newer timestamp.
 * Each update with a fix is broadcast through MessagingCenter as a MsgPosition.
 */
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services.Messages;
using Xamarin.Forms;

namespace RalroNex.Services
{
    public class PositionService : IPositionService
    {
        /// <summary>
        /// Static, so every PositionService reads and writes the same stored positions.
        /// </summary>
        private static PositionServiceInstance _instance = null;
        private static readonly object _instanceLock = new();
        private static bool _instanceInProgress = false;

        public PositionService()
        {
            // Only the first constructor creates the instance; if creation throws, the flag is
            // reset so a later constructor can retry, and until then _instance stays null and both
            // public methods throw NullReferenceException.
            lock (_instanceLock)
            {
                if (_instance == null && !_instanceInProgress)
                {
                    _instanceInProgress = true;
                    try
                    {
                        _instance = new PositionServiceInstance();
                    }
                    catch
                    {
                        _instanceInProgress = false;
                    }
                }
            }
        }

        public void UpdatePosition(PositionData positionData, PositioningSettingType type)
        {
            _instance.UpdatePosition(positionData, type);
        }

        public PositionData GetPosition(PositioningSettingType type)
        {
            return _instance.GetPosition(type);
        }

        private class PositionServiceInstance
        {
            private readonly PositionData[] _positionDatas;
            // for now this class is also a service because it must check the project
            private IProjectService _projectService;
            public PositionServiceInstance()
            {
                // Slots are indexed by (int)type, so their order must match the enum values, and a
                // type outside 0 to 3 throws IndexOutOfRangeException.
                _positionDatas = new PositionData[4];
                _positionDatas[0] = new PositionData(PositioningSettingType.None);
                _positionDatas[1] = new PositionData(PositioningSettingType.AntennaGnss);
                _positionDatas[2] = new PositionData(PositioningSettingType.ExernalGnss);
                _positionDatas[3] = new PositionData(PositioningSettingType.TotalStation);
                _projectService = DependencyService.Get<IProjectService>();
            }

            public void UpdatePosition(PositionData positionData, PositioningSettingType type)
            {
                if (Globals.PositioningSetting != type)
                    return;

                var project = _projectService.GetCurrentProject();

                // Set global references on first position set
                if (project is not null)
                {
                    bool isXYZPositioning = type == PositioningSettingType.None || type == PositioningSettingType.TotalStation;
                    // The reference is created on demand so the checks below can set its fields.
                    project.CoordinateReference ??= new CoordinateReference();

                    // A GNSS update on a project with no profiles clears both references, so the
                    // next position with a fix sets a fresh geo reference.
                    if (!isXYZPositioning
                        && project.Profiles.Count == 0
                        && project.CoordinateReference.GeoReference is not null)
                    {
                        // Messung wurde gelöscht
                        project.CoordinateReference.GeoReference = null;
                        project.CoordinateReference.CoordinateOffset = null;
                    }

                    if (positionData.Fix > 0)
                    {
                        if (!isXYZPositioning && project.CoordinateReference.CoordinateOffset is null)
                        {
                            // An existing geo reference is kept; only a missing one is taken from
                            // this position.
                            project.CoordinateReference.GeoReference = project.CoordinateReference.GeoReference ?? positionData.AsGeoRef();
                        }
                        if (isXYZPositioning && project.CoordinateReference.GeoReference is null)
                        {
                            // In this case the redraw will break due to null GeoReference. No fitting Points on non georeferenced coords
                            project.CoordinateReference.CoordinateOffset = project.CoordinateReference.CoordinateOffset ?? positionData.AsDrawOffset();
                        }
                    }
                }

                // A position with an equal or older timestamp is dropped, but a fix still triggers
                // the broadcast below.
                var oldPositionData = _positionDatas[(int)type];
                if (positionData.Timestamp > oldPositionData.Timestamp)
                {
                    // The stored object is updated in place, so objects returned earlier by
                    // GetPosition see the new values.
                    _positionDatas[(int)type].UpdatePosition(positionData);
                }

                // The broadcast carries the stored position, not the argument, so after a dropped
                // older update it repeats the newer stored value.
                if (positionData.Fix > 0) MessagingCenter.Send(new MsgPosition(GetPosition(type)), "MsgPosition");
            }

            public PositionData GetPosition(PositioningSettingType type)
            {
                return _positionDatas[(int)type];
            }
        }
    }
}
