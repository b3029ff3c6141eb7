/*
 * Manages survey projects stored as folders on the device's public external storage, and the
 * profiles, positions and markers inside them. Every ProjectService object forwards to one shared
 * ProjectServiceInstance, which is built by the first constructor call and holds the current
 * project, the current profile name, the current project folder, the active template marker set
 * and a cached list of all projects. A project folder holds one JSON ".proj" file and pairs of
 * ".rad"/".rd7" profile files, plus optional position files (".coa", ".tts", ".cob", ".cor",
 * ".corc") and marker files (".mrk", ".mrkj"). OpenProject or CreateNewProject must run first,
 * because they set the folder and project that profile, marker and save calls use. Most failures
 * are logged through the actor system and returned as false, an empty string or null rather than
 * thrown.
 */
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using System.Text.Json;
using RalroNex.Utils;
using System.Threading.Tasks;
using RalroNex.Services.Messages;

namespace RalroNex.Services
{
    /// <summary>
    /// Public facade that can be constructed many times; all construction goes through the lock
    /// below, and every member relies on the one shared instance already existing.
    /// </summary>
    public class ProjectService : IProjectService
    {
        /// <summary>
        /// Shared by all ProjectService objects; it stays null until the first successful
        /// construction, and the forwarding members dereference it without a check.
        /// </summary>
        private static ProjectServiceInstance _instance = null;
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Set before the instance is built and left true after success, so later constructors skip
        /// creation; it is reset only when the constructor throws, which lets a later construction
        /// try again.
        /// </summary>
        private static bool _instanceInProgress = false;

        /// <summary>
        /// Holds all mutable project state; only the outer class reaches it, through the static
        /// _instance.
        /// </summary>
        private class ProjectServiceInstance
        {

            /// <summary>
            /// Reset to 0 when a project is created and overwritten by GetNewProfileFilename; the
            /// file name is always formatted from the index passed in, not from this field.
            /// </summary>
            private int _profileIndex;

            /// <summary>
            /// Full path of the current project folder, empty until CreateNewProject, OpenProject
            /// or a position-parsing CreateProfiles sets it; .proj saves, marker reads and writes,
            /// and SaveAsBinaryFile all build their paths from it.
            /// </summary>
            private string _currentProjectFolderName = "";
            /// <summary>
            /// Only GetNewProfileFilename writes this, so it reflects the last name generated, not
            /// necessarily a profile that exists.
            /// </summary>
            private string _currentProfilePath = "";
            /// <summary>
            /// Null until a project is created or opened, and set back to null when the current
            /// project is deleted; many members dereference it directly, so they throw (and usually
            /// log) without one.
            /// </summary>
            private ProjectInfo _currentProjectInfo;
            /// <summary>
            /// Read by the .mrk reader for its "UNDEFINED" marker type and passed by reference to
            /// the .mrkj parser, which may replace it; its ObjectID is written into every .mrkj
            /// file.
            /// </summary>
            private TemplateMarkerSet _currentTemplateMarkerSet;
            private IActorSystemService ActorSystem;

            /// <summary>
            /// One ProjectInfo per project folder, first filled without profiles at construction;
            /// ReloadCurrentProjectAsync and AddNewProfile swap the entry that matches by
            /// ProjectName.
            /// </summary>
            private List<ProjectInfo> _projectInfoList;
            /// <summary>
            /// CurrentProfile looks this name up on every access; null or a name that is no longer
            /// in the list both make CurrentProfile null.
            /// </summary>
            private string _currentProfileName;
            /// <summary>
            /// Annotation files found on disk in an opened 2D project, sorted by file name; reset
            /// to empty on every create and open.
            /// </summary>
            private List<AnnotationFile> _projectAnnotationFileList = new List<AnnotationFile>();
            /// <summary>
            /// The order matters: ActorSystem must be assigned before InitProjectInfoList runs,
            /// because parsing logs through it.
            /// </summary>
            public ProjectServiceInstance()
            {
                // Starts with the same set that SetCurrentTemplateMarkerSet picks for every
                // defined type other than AU, and that legacy project files without a set receive.
                _currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet(new Guid("C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2"));
                ActorSystem = DependencyService.Get<IActorSystemService>(DependencyFetchTarget.GlobalInstance);
                _projectInfoList = InitProjectInfoList();
            }

            public ProjectInfo GetCurrentProject()
            {
                return _currentProjectInfo;
            }

            /// <summary>
            /// Only switches the name used by CurrentProfile; it returns false and logs when there
            /// is no project, no profiles, or no profile of that exact name.
            /// </summary>
            public bool SetCurrentProfile(string profileName)
            {

                if (_currentProjectInfo == null)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, $"SetCurrentProfile({profileName}) failed.  _currentProjectInfo is null");
                    return false;
                }
                if (_currentProjectInfo.Profiles.Count == 0)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, $"SetCurrentProfile({profileName}) failed.  Profiles is null or 0");
                    return false;
                }
                // The match is an exact, case-sensitive string compare; with duplicate names the
                // first profile in the list wins.
                var profile = _currentProjectInfo.Profiles.FirstOrDefault(p => p.Name == profileName);
                if (profile == null)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, $"SetCurrentProfile({profileName}) failed.  ProfileName not found in profilelist");
                    return false;
                }
                _currentProfileName = profileName;
                return true;
            }

            /// <summary>
            /// Searched again on every access, so values cached by a caller can go stale after a
            /// reload, a delete or a new profile.
            /// </summary>
            public ProfileInfo CurrentProfile
            {
                get
                {
                    if (_currentProjectInfo == null || _currentProjectInfo.Profiles == null)
                        return null;
                    else
                        return _currentProjectInfo.Profiles.FirstOrDefault(p => p.Name == _currentProfileName);
                }

            }

            /// <summary>
            /// Rebuilds the current project from disk, including positions, and swaps it into both
            /// the current slot and the cached list.
            /// </summary>
            public async Task ReloadCurrentProjectAsync()
            {
                try
                {
                    // markers are present but not all traces and positions, so wait for positions filed close
                    var cnt = 0;
                    // Polls every 100 ms and gives up after 20 polls, about two seconds, then
                    // parses anyway even if the position files are still open.
                    while (Globals.PositionFilesOpen)
                    {
                        if (cnt < 20)
                        {
                            await Task.Delay(100);
                            cnt++;
                        }
                        else
                        {
                            break;
                        }
                    }



                    // On success _currentProjectInfo becomes a new object, so references to the
                    // old ProjectInfo or its ProfileInfo objects no longer reflect the current
                    // state; _currentProfileName is kept, so CurrentProfile finds the same name in
                    // the new list.
                    if (ParseProjectInfo(_currentProjectInfo.ProjectFolderPath, true, true, out ProjectInfo projectInfo))
                    {
                        // If no cached entry matches, Remove is called with null and simply
                        // returns false, so the new object is still added.
                        ProjectInfo existingPi = _projectInfoList.FirstOrDefault(p => p.ProjectName == _currentProjectInfo.ProjectName);
                        _projectInfoList.Remove(existingPi);
                        _currentProjectInfo = projectInfo;
                        _projectInfoList.Add(_currentProjectInfo);
                    }
                    else
                    {
                        ActorSystem.Log(Messages.SEVERITY.Error, $"ReloadCurrentProject: ParseProjectInfo returned false, failed");
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "ReloadCurrentProject: Exception: " + ex.ToString());
                }
            }

            /// <summary>
            /// Adds a profile to the current project, makes it the current profile and persists the
            /// .proj file; the current project and its folder must already be set.
            /// </summary>
            public void AddNewProfile(Guid id, ProfileDirection profileDirection, Cu4ComLib.AntennaProp antennaProp, bool ppsUsed)
            {
                try
                {
                    // Antenna GNSS positioning uses no time shift; otherwise a PPS signal selects
                    // OneSecondFix and its absence selects BufferStart.
                    var gpsTimeShift = Globals.PositioningSetting == PositioningSettingType.AntennaGnss ? 
                        GpsTimeShift.None : ppsUsed ? 
                        GpsTimeShift.OneSecondFix : 
                        GpsTimeShift.BufferStart;

                    // Positions exist only while positioning is enabled; the global GPS offset is
                    // applied once here, before any position arrives.
                    TracePositions positions = Globals.UsePositioning ? new TracePositions(gpsTimeShift) : null;
                    positions?.ApplyOffset(new Position(Globals.GpsOffset));

                    // The next number is the highest existing number in the same direction plus
                    // one. For example, horizontal profiles 1, 2 and 5 give 6, and vertical
                    // profiles do not affect it; with none the number is 1.
                    int newProfileNumber = 1;
                    var lastProfile = _currentProjectInfo.Profiles
                        .Where(p => p.Direction == profileDirection)
                        .OrderBy(n => n.ProfileNumber).LastOrDefault();
                    if (lastProfile != null)
                    {
                        newProfileNumber = lastProfile.ProfileNumber + 1;
                    }
                    string profileName = Utils.ProfileNameHelper.GetProfileName(profileDirection, newProfileNumber);
                    // The name comes from the direction and number, and the path is the project
                    // folder plus that name plus ".rd7".
                    string profilePath = Path.Combine(_currentProjectInfo.ProjectFolderPath, profileName) + ".rd7";

                    var samples = (int)antennaProp.filesamples;
                    // Traces starts at 0; AddTraceTimeData raises it as traces arrive.
                    var profileInfo = new ProfileInfo()
                    {
                        Id = id,
                        ProfilePath = profilePath,
                        Name = profileName,
                        ProfileNumber = newProfileNumber,
                        Direction = profileDirection,
                        Samples = samples,
                        Traces = 0,
                        GpsOffset = Globals.GpsOffset,
                        MeasuredDate = DateTime.UtcNow,
                        CorFile = null,
                        Positions = positions
                    };
                    profileInfo.radFile = RadFile.InitRadFile(antennaProp);

                    // The profile is added to the same ProjectInfo object that is already cached,
                    // so the remove-and-add below just moves that entry to the end of the list.
                    _currentProjectInfo.Profiles.Add(profileInfo);
                    ProjectInfo existingPi = _projectInfoList.FirstOrDefault(p => p.ProjectName == _currentProjectInfo.ProjectName);
                    _projectInfoList.Remove(existingPi);
                    _projectInfoList.Add(_currentProjectInfo);
                    _currentProfileName = profileInfo.Name;

                    // Writes to _currentProjectFolderName, which CreateNewProject or OpenProject
                    // must have set.
                    SaveProjectInfoFile();
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "AddNewProfile: Exception: " + ex.ToString());
                }
            }


            /// <summary>
            /// Applies the same direction filter and ordering as AddNewProfile but returns the
            /// highest number itself; it returns 0 when there are no profiles in that direction or
            /// when an exception is logged.
            /// </summary>
            public int GetLastProfileNumber(ProfileDirection profileDirection)
            {
                try
                {
                    int lastProfileNumber = 0;
                    var lastProfile = _currentProjectInfo.Profiles
                        .Where(p => p.Direction == profileDirection)
                        .OrderBy(n => n.ProfileNumber).LastOrDefault();
                    if (lastProfile != null)
                    {
                        lastProfileNumber = lastProfile.ProfileNumber;
                    }
                    return lastProfileNumber;

                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "GetLastProfileNumber: Exception: " + ex.ToString());
                }
                return 0;
            }

            /// <summary>
            /// Records the latest trace number and its antenna time on the current profile; an
            /// exception, including a missing current profile, is logged and swallowed.
            /// </summary>
            public void AddTraceTimeData(uint traceNr, DateTime anntennaTraceTime, bool isPps)
            {
                try
                {
                    // if we can handle the ppsInfo and this is not a positionInfo of type PPS, we cant add it
                    // (every caller should know which message he is calling this function from)
                    if (CurrentProfile.Positions != null && CurrentProfile.Positions.PpsLock() != isPps)
                    {
                        return;
                    }

                    // The count is set to the reported number rather than incremented, so a lower
                    // number arriving later lowers it.
                    CurrentProfile.Traces = (int)traceNr;
                    // Skipped without positions; otherwise the trace is stored with its timestamp
                    // in ticks so positions can later be matched to traces.
                    CurrentProfile.Positions?.AddTrace(new TraceWithTimeStamp(anntennaTraceTime.Ticks, (int)traceNr));
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error,"AddTraceTimeData: Exception: " + ex.ToString());
                }
            }
            /// <summary>
            /// Converts a raw position to local coordinates, stores it on the current profile, and
            /// in some cases notifies subscribers with a drawable point.
            /// </summary>
            public void AddPositionData(PositionData posData, bool fakePosition = false)
            {
                try
                {
                    {
                        // With no current profile or no positions, nothing happens; this is the
                        // case whenever positioning was off when the profile was created.
                        if (CurrentProfile == null ||
                           CurrentProfile.Positions == null)
                        {
                            return;
                        }

                        CoordinateReference coordinateReference = _currentProjectInfo.CoordinateReference;

                        // Uses the current project's GeoReference for the conversion, so positions
                        // depend on what CreateProfiles or CreatePositions set there.
                        PositionWithTime positionWithTime = Utils.Helpers.ToLocalCoords(posData, coordinateReference.GeoReference);
                        // Compares with the newest position already stored; an older one is still
                        // stored below but never triggers a message.
                        bool isOlderPosition = positionWithTime.Timestamp < CurrentProfile.Positions.TimeOfLatestPositon();

                        // A message is sent only when the last thing added was a trace, processed
                        // positions already exist, the position is real and it is not older than
                        // the latest one.
                        bool sendNewProfilePosition = CurrentProfile.Positions.TraceAddedLast &&
                                                      CurrentProfile.Positions.HaveProcessedPositions() &&
                                                      !fakePosition &&
                                                      !isOlderPosition;

                        // AddPos runs in every case that gets this far, including fake and
                        // out-of-order positions; only the message depends on the flag above.
                        GpsPoint gpsPos = CurrentProfile.Positions.AddPos(positionWithTime).
                                            AsDrawableGpsPoint(coordinateReference);
                        if (sendNewProfilePosition && gpsPos != null)
                        {
                            // Sent with the profile Id and the drawable point under the key
                            // "MsgProfilePosition".
                            MessagingCenter.Send(new MsgProfilePosition(CurrentProfile.Id, gpsPos), "MsgProfilePosition");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "AddPositionData: Exception: " + ex.ToString());
                }
            }

            public TemplateMarkerSet GetCurrentTemplateMarkerSet()
            {
                return _currentTemplateMarkerSet;
            }

            /// <summary>
            /// Returns false for an int outside TemplateMarkerSetType; the AU value picks its own
            /// set and every other defined value picks the default set used at construction.
            /// </summary>
            public bool SetCurrentTemplateMarkerSet(int templateMarkerSetID)
            {
                if (Enum.IsDefined(typeof(TemplateMarkerSetType), templateMarkerSetID))
                {
                    if (templateMarkerSetID == (int)TemplateMarkerSetType.AU)
                    {
                        return SetTemplateMarkerSet(new Guid("A278C688-E1D6-4AFE-814E-39CC7765EB1B"));
                    }
                    else
                    {
                        return SetTemplateMarkerSet(new Guid("C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2"));
                    }
                }
                return false;
            }

            /// <summary>
            /// Always reports success; the set returned by GetTemplateMarkerSet is stored without
            /// being checked.
            /// </summary>
            private bool SetTemplateMarkerSet(Guid templateMarkerSetID)
            {
                _currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet(templateMarkerSetID);
                return true;
            }

            public string GetPublicExternalFolder()
            {
                // The file system handler is fetched again on every call, and so is the folder
                // path, which many members rebuild through GetProjectPath.
                var fsHandler = DependencyService.Get<IFsHandler>(DependencyFetchTarget.GlobalInstance);
                return fsHandler.GetPublicExternalFolder();
            }


            public string GetProjectId()
            {
                if (_currentProjectInfo != null)
                    return _currentProjectInfo.ProjectId;
                return "";
            }

            public string GetProjectName()
            {
                if (_currentProjectInfo != null)
                    return _currentProjectInfo.ProjectName;
                return "";
            }

            /// <summary>
            /// The stored type is a string; a value that does not parse leaves projectType at the
            /// enum's default value, which is what gets returned.
            /// </summary>
            public ProjectType GetProjectType()
            {
                if (_currentProjectInfo == null)
                    return ProjectType.Undefined;
                Enum.TryParse(_currentProjectInfo.ProjectType, out ProjectType projectType);
                return projectType;
            }

            public void SetProjectTypeUndefined()
            {
                if (_currentProjectInfo != null)
                    _currentProjectInfo.ProjectType = ProjectType.Undefined.ToString();
            }

            /// <summary>
            /// Creates the controller folder and its projects subfolder on every call, so any
            /// member that needs a project path can also create these folders;
            /// Directory.CreateDirectory does nothing for folders that exist.
            /// </summary>
            private string GetProjectPath()
            {
                Directory.CreateDirectory(Path.Combine(GetPublicExternalFolder(), "OBNEVANController"));
                var projectsFolder = Path.Combine(GetPublicExternalFolder(), "OBNEVANController", "projects");
                Directory.CreateDirectory(projectsFolder);
                return projectsFolder;
            }

            /// <summary>
            /// Checks only for a folder named after the project, not for a .proj file inside it;
            /// exceptions are logged and reported as false.
            /// </summary>
            public bool ProjectExists(ProjectInfo projectInfo)
            {
                bool success = false;
                try
                {
                    if (Directory.Exists(Path.Combine(GetProjectPath(), projectInfo.ProjectName)))
                        return true;
                    return false;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "ProjectService.ProjectExists Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// The folder is set as current before CreateProjectFile runs, because
            /// SaveProjectInfoFile writes the .proj file there; a "previews" subfolder is created
            /// alongside it.
            /// </summary>
            public bool CreateNewProject(ProjectInfo projectInfo)
            {
                bool success = false;
                try
                {
                    _currentProjectFolderName = Path.Combine(GetProjectPath(), projectInfo.ProjectName);
                    Directory.CreateDirectory(_currentProjectFolderName);
                    Directory.CreateDirectory(Path.Combine(_currentProjectFolderName, "previews"));
                    // The caller's object carries the folder path into CreateProjectFile, which
                    // copies it onto the new ProjectInfo.
                    projectInfo.ProjectFolderPath = _currentProjectFolderName;

                    _projectAnnotationFileList = new List<AnnotationFile>();

                    success = CreateProjectFile(projectInfo);

                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, 
                        "ProjectService.CreateNewProject Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Writes the current project as JSON to "&lt;ProjectName&gt;.proj" in the current
            /// folder; Created is filled only if empty and Modified is stamped with the same UTC
            /// time on every save.
            /// </summary>
            private bool SaveProjectInfoFile()
            {
                bool success = false;
                try
                {
                    string projProjFile = Path.Combine(_currentProjectFolderName, _currentProjectInfo.ProjectName + ".proj");

                    // update modified time, and set created if not set
                    DateTime dt = DateTime.UtcNow;
                    if(string.IsNullOrEmpty(_currentProjectInfo.Created) == true)
                        _currentProjectInfo.Created = DateTimeUtilities.ToUtcString(dt);
                    _currentProjectInfo.Modified = DateTimeUtilities.ToUtcString(dt);

                    string projectJson = JsonSerializer.Serialize(_currentProjectInfo);
                    File.WriteAllText(projProjFile, projectJson);

                    success = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "SaveProjectInfoFile: Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Copies the array to a list, appends, and stores a new array; no duplicate check is
            /// made, and the .proj file is saved at once, so the result is the save result.
            /// </summary>
            public bool AddProjectAnnotationFile(AnnotationFile annotationFile)
            {
                bool success = false;
                try
                {
                    var aFiles = _currentProjectInfo.AnnotationFiles.ToList();
                    aFiles.Add(annotationFile);
                    _currentProjectInfo.AnnotationFiles = aFiles.ToArray();
                    success = SaveProjectInfoFile();
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "AddProjectAnnotationFile: Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Removes only the first entry whose Filename matches; with no match nothing is saved
            /// and false is returned.
            /// </summary>
            public bool RemoveProjectAnnotationFile(AnnotationFile annotationFile)
            {
                bool success = false;
                try
                {
                    var aFiles = _currentProjectInfo.AnnotationFiles.ToList();
                    int foundIndex = -1;
                    if (aFiles.Count > 0)
                    {
                        foreach( AnnotationFile af in _currentProjectInfo.AnnotationFiles)
                        {
                            if(af.Filename == annotationFile.Filename)
                            {
                                // The list is a copy in the same order as the array, so the array
                                // index found here is also the list index removed below.
                                foundIndex = Array.IndexOf(_currentProjectInfo.AnnotationFiles, af);
                                break;
                            }
                        }
                        if (foundIndex > -1)
                        {
                            aFiles.RemoveAt(foundIndex);
                        }
                    }
                    if (foundIndex > -1)
                    {
                        _currentProjectInfo.AnnotationFiles = aFiles.ToArray();
                        success = SaveProjectInfoFile();
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "RemoveProjectAnnotationFile: Exception: " + ex.ToString());
                }
                return success;
            }


            /// <summary>
            /// Every assignment rewrites the .proj file, so setting both counters costs two saves;
            /// both throw without a current project.
            /// </summary>
            public int LastSurfaceMarkerId
            {
                get { return _currentProjectInfo.LastSurfaceMarkerId; }
                set
                {
                    _currentProjectInfo.LastSurfaceMarkerId = value;
                    SaveProjectInfoFile();
                }
            }

            public int LastObjectMarkerId
            {
                get { return _currentProjectInfo.LastObjectMarkerId; }
                set
                {
                    _currentProjectInfo.LastObjectMarkerId = value;
                    SaveProjectInfoFile();
                }
            }
            /// <summary>
            /// Builds a fresh ProjectInfo from selected fields of the argument, gives it a new GUID
            /// that is also published to Globals.ProjectID, caches it, makes it current and saves
            /// it.
            /// </summary>
            private bool CreateProjectFile(ProjectInfo projectInfo)
            {
                bool success = false;
                try
                {
                    ProjectInfo info = new ProjectInfo();
                    info.Version = "1.0.0";
                    info.ProjectId = Guid.NewGuid().ToString();
                    Globals.ProjectID = info.ProjectId;
                    info.ProjectName = projectInfo.ProjectName;
                    info.ProjectType = projectInfo.ProjectType;

                    info.HorizontalLinespacing = projectInfo.HorizontalLinespacing;
                    info.VerticalLinespacing = projectInfo.VerticalLinespacing;

                    info.TemplateMarkerSetId = projectInfo.TemplateMarkerSetId;
                    // Both marker counters start at 0 and the annotation list starts empty, so
                    // later appends never meet a null array.
                    info.LastSurfaceMarkerId = 0;
                    info.LastObjectMarkerId = 0;
                    info.AnnotationFiles = new AnnotationFile[] { };

                    _profileIndex = 0;
                    info.Profiles = new List<ProfileInfo>();
                    info.ProjectFolderPath = projectInfo.ProjectFolderPath;
                    info.CoordinateReference = new CoordinateReference();
                    info.Geocode = string.Empty;
                    if(Globals.CurrentLocation != null)
                    {
                        // Formatted with six decimals in the current culture; for example,
                        // 47.1234567 becomes "47.123457". Without a known location both fields are
                        // empty strings.
                        info.Latitude = Globals.CurrentLocation.Latitude.ToString("0.000000");
                        info.Longitude = Globals.CurrentLocation.Longitude.ToString("0.000000");
                    }
                    else
                    {
                        info.Latitude = string.Empty;
                        info.Longitude = string.Empty;
                    }
                    _currentProjectInfo = info;
                    _projectInfoList.Add(_currentProjectInfo);

                    success = SaveProjectInfoFile();
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "CreateProjectFile: Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// A path relative to the storage root for display; with no project the name part is
            /// empty and only the projects folder path remains.
            /// </summary>
            public string GetCurrentProjectPathReadable()
            {
                string projectName = _currentProjectInfo == null ? "" : _currentProjectInfo.ProjectName;
                return Path.Combine("OBNEVANController","projects",projectName);
            }

            /// <summary>
            /// Returns the live list, so callers see the swap that the next create or open makes,
            /// and any change they make affects this state.
            /// </summary>
            public List<AnnotationFile> GetProjectAnnotationFiles()
            {
                return _projectAnnotationFileList;
            }           

            public string GetCurrentProjectPath()
            {
                return _currentProjectFolderName;
            }

            public string GetCurrentProfilePath()
            {
                return _currentProfilePath;
            }

            /// <summary>
            /// Serializes the given object over the current project's .proj file, named from the
            /// current project, only if that file already exists; neither _currentProjectInfo nor
            /// the timestamps are updated.
            /// </summary>
            public bool UpdateProjectInfo(ProjectInfo projectInfo)
            {
                bool success = false;
                try
                {
                    string projProjFile = Path.Combine(_currentProjectFolderName, _currentProjectInfo.ProjectName + ".proj");
                    if (File.Exists(projProjFile))
                    {
                        string projectJson = JsonSerializer.Serialize<ProjectInfo>(projectInfo);
                        File.WriteAllText(projProjFile, projectJson);
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "ProjectService.UpdateProjectInfo Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Writes the bytes into the current project folder and returns the full path, or ""
            /// after logging a failure.
            /// </summary>
            public string SaveAsBinaryFile(string filename, byte[] buffer)
            {
                try
                {
                    string configFile = Path.Combine(_currentProjectFolderName, filename);
                    File.WriteAllBytes(configFile, buffer);
                    return configFile;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(Messages.SEVERITY.Error, "ProjectService.SaveAsBinaryFile Exception: " + ex.ToString());
                }
                return "";
            }

            /// <summary>
            /// The CREATE DATE header (UTC) in display format; without one, the second field of an
            /// APPINFO comment; otherwise the file system creation time.
            /// </summary>
            private string GetDateFromRadFile(string filename)
            {
                // Providing the file creation time as a fallback which is not perfect but still better than nothing
                FileInfo fileInfo = new FileInfo(filename);
                // The file's creation time is formatted first, so it is the result whenever the
                // RAD file cannot be read or has neither date source.
                string creationDate = DateTimeUtilities.ToDisplayFormat(fileInfo.CreationTime);

                RadFile radFile = RadFile.ReadRadFile(filename);
                if (radFile == null)
                {
                    return creationDate;
                }
                if (!string.IsNullOrEmpty(radFile.CREATE_DATE))
                {
                    // CREATE_DATE is parsed as a UTC string and converted to the display format.
                    creationDate = DateTimeUtilities.ToDisplayFormat(DateTimeUtilities.FromUtcString(radFile.CREATE_DATE));
                }
                else if (radFile.COMMENT.StartsWith("APPINFO#") && radFile.COMMENT.Contains(";"))
                {
                    // An "APPINFO#" comment is split on ';' and its second field is taken as the
                    // date.
                    string[] value = radFile.COMMENT.Split(';');
                    // The second field is returned exactly as stored, without being parsed or
                    // reformatted like the other two sources.
                    creationDate = value[1];
                }
                return creationDate;
            }

            public List<ProjectInfo> GetProjectInfoList()
            {
                return _projectInfoList;
            }

            /// <summary>
            /// The public overload never parses positions, so profiles read through it have no
            /// Positions, CorFile or markers.
            /// </summary>
            public bool ParseProjectInfo(string projectFolderName, bool parseProfiles, out ProjectInfo projectInfo)
            {
                return ParseProjectInfo(projectFolderName, parseProfiles, false, out projectInfo);
            }
            private bool ParseProjectInfo(string projectFolderName, bool parseProfiles, bool parsePositions, out ProjectInfo projectInfo)
            {
                bool success = false;
                projectInfo = null;
                try
                {
                    // A project folder must contain exactly one file ending in ".proj", in any
                    // letter case; otherwise the count is logged and projectInfo stays null.
                    List<string> projFiles = Directory.GetFiles(projectFolderName).Where(f => f.ToLower().EndsWith(".proj")).ToList();
                    if (projFiles.Count != 1)
                    {
                        ActorSystem.Log(Messages.SEVERITY.Error, string.Format("ProjectService.GetProjectInfo Found {0} project files for {1}", projFiles.Count, projectFolderName));
                        return success; // error not found / too many !        
                    }
                    string projectFilePath = projFiles[0];
                    var jsonString = File.ReadAllText(projectFilePath);
                    projectInfo = JsonSerializer.Deserialize<ProjectInfo>(jsonString);

                    // The display form of the minimum DateTime, used for files that have no
                    // timestamps and no RAD file to derive them from.
                    string defaultDisplayDate = DateTimeUtilities.ToDisplayFormat(new DateTime(0));
                    if (string.IsNullOrEmpty(projectInfo.Created) == true)
                    {
                        // older project files have no created or modified property, so derive them from the files
                        projectInfo.Created = defaultDisplayDate;
                        projectInfo.Modified = defaultDisplayDate;
                        // The first and last ".rad" files in the order Directory.GetFiles returns
                        // them, unsorted here, give Created and Modified; without RAD files both
                        // use the .proj file's creation time.
                        List<string> radFiles = Directory.GetFiles(projectFolderName).Where(f => f.ToLower().EndsWith(".rad")).ToList();
                        if (radFiles.Count > 0)
                        {
                            projectInfo.Created = GetDateFromRadFile(radFiles[0]);
                            projectInfo.Modified = GetDateFromRadFile(radFiles[radFiles.Count - 1]);
                        }
                        else
                        {
                            FileInfo fileInfo = new FileInfo(projectFilePath);
                            DateTime dt = fileInfo.CreationTime;
                            projectInfo.Created = DateTimeUtilities.ToDisplayFormat(dt);
                            projectInfo.Modified = DateTimeUtilities.ToDisplayFormat(dt);
                        }
                    }

                    //////////////////////////////////////////
                    // Backward compatibility
                    if (projectInfo.Version == null)
                    {
                        ProjectInfoV1 currentProject = JsonSerializer.Deserialize<ProjectInfoV1>(jsonString);
                        // Create a new project info structur
                        projectInfo.Version = "1.0.0";
                        // The converted project gets a new random ProjectId, and its marker
                        // counters and annotation list are reset.
                        projectInfo.ProjectId = Guid.NewGuid().ToString();
                        projectInfo.ProjectName = currentProject.ProjectName;
                        projectInfo.ProjectType = currentProject.ProjectType;
                        projectInfo.VerticalLinespacing = currentProject.VerticalLinespacing;
                        projectInfo.HorizontalLinespacing = currentProject.HorizontalLinespacing;

                        projectInfo.TemplateMarkerSetId = currentProject.TemplateMarkerSetId;
                        // A file without a template set gets the default one.
                        if (currentProject.TemplateMarkerSetId == null)
                            projectInfo.TemplateMarkerSetId = "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2";

                        projectInfo.LastSurfaceMarkerId = 0;
                        projectInfo.LastObjectMarkerId = 0;
                        projectInfo.AnnotationFiles = new AnnotationFile[] { };

                        string projectJson = JsonSerializer.Serialize<ProjectInfo>(projectInfo);
                        File.WriteAllText(projectFilePath, projectJson);
                    }

                    // Later code calls ToList and foreach on this array, so a null one is replaced
                    // with an empty one.
                    if (projectInfo.AnnotationFiles == null)
                        projectInfo.AnnotationFiles = new AnnotationFile[] { };

                    // The folder path, profiles and coordinate reference are always rebuilt from
                    // disk rather than taken from the JSON.
                    projectInfo.ProjectFolderPath = projectFolderName;
                    projectInfo.Profiles = new List<ProfileInfo>();
                    projectInfo.CoordinateReference = new CoordinateReference();

                    if (parseProfiles == false)
                    {
                        DirectoryInfo dir = new DirectoryInfo(projectFolderName);
                        // For a listing, Size is the total bytes of top-level files and
                        // ProfileCount is the number of ".rd7" files, whether or not they have a
                        // matching RAD file.
                        projectInfo.Size = dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(file => file.Length);
                        projectInfo.ProfileCount = dir.EnumerateFiles("*.rd7", SearchOption.TopDirectoryOnly).Count();

                    }
                    else
                    {
                        DirectoryInfo dir = new DirectoryInfo(projectFolderName);
                        // With profiles parsed, ProfileCount counts only the profiles
                        // CreateProfiles built, so an ".rd7" without a readable ".rad" is not
                        // counted.
                        projectInfo.Size = dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(file => file.Length);

                        (List<ProfileInfo> profiles, CoordinateReference cr) = CreateProfiles(projectFolderName, parsePositions);
                        projectInfo.CoordinateReference = cr;
                        projectInfo.Profiles = profiles;
                        projectInfo.ProfileCount = profiles.Count;
                    }
                    success = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.ReadProjectFile Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Builds one ProfileInfo per ".rad" file that has a matching ".rd7", and returns them
            /// with the coordinate reference that the first profiles with position data establish.
            /// </summary>
            private (List<ProfileInfo> Profiles, CoordinateReference CoordinateRef) CreateProfiles
                (string projectFolderName, bool createPositions)
            {
                List<ProfileInfo> profileInfoList = new List<ProfileInfo>();
                CoordinateReference coordinateReference = new CoordinateReference();
                List<string> allFiles = Directory.GetFiles(projectFolderName).ToList();

                // RAD files are sorted by full path, so profile order follows file names; for
                // example, "p_h_0002" sorts before "p_r_0001".
                List<string> radFiles = allFiles.Where(f => f.ToLower().EndsWith(".rad")).OrderBy(s => s).ToList();
                List<string> rd7Files = allFiles.Where(f => f.ToLower().EndsWith(".rd7")).ToList();

                // Opening or reloading a project (createPositions) makes its folder current, as the
                // marker reads below need; a folder parsed only for its details stays a listing.
                if (createPositions)
                    _currentProjectFolderName = projectFolderName;
                ActorSystem.Log(SEVERITY.Info, $"ProjectService.CreateProfiles Number of radFiles is {radFiles.Count}");
                foreach (var radFile in radFiles)
                {
                    ActorSystem.Log(SEVERITY.Info, $"ProjectService.CreateProfiles checking {radFile}");
                    var profileName = Path.GetFileNameWithoutExtension(radFile);

                    // The ".rd7" partner must have the same folder and base name, compared without
                    // regard to case.
                    string rd7File = rd7Files
                        .FirstOrDefault(f => f.ToLower() == Path.Combine(projectFolderName, profileName + ".rd7").ToLower());

                    if (rd7File == null)
                    {
                        ActorSystem.Log(SEVERITY.Error, $"ProjectService.CreateProfiles rd7File is null for {radFile}");
                    }
                    else
                    {
                        ProfileInfo profileInfo = new ProfileInfo
                        {
                            ProfilePath = rd7File,
                            Name = profileName,
                            ProfileNumber = Utils.ProfileNameHelper.GetProfileNumber(profileName),
                            Direction = Utils.ProfileNameHelper.GetProfileDirection(profileName),
                        };

                        RadFile radFileContents = RadFile.ReadRadFile(radFile);
                        if (radFileContents == null)
                        {
                            ActorSystem.Log(SEVERITY.Error, $"ProjectService.CreateProfiles Failed parsing radfile {radFile}");
                            continue;
                        }

                        // A missing GPS_OFFSET is logged and replaced by a default Geometry, so
                        // the profile still loads.
                        Geometry gpsOffset = Geometry.Decode(radFileContents.GPS_OFFSET);
                        if(gpsOffset == null)
                        {
                            gpsOffset = new Geometry();
                            ActorSystem.Log(SEVERITY.Error, $"ProjectService.CreateProfiles GPS_OFFSET missing in radfile {radFile}");
                        }

                        profileInfo.radFile = radFileContents;
                        profileInfo.GpsOffset = gpsOffset;
                        profileInfo.Traces = (int)radFileContents.LAST_TRACE;
                        profileInfo.Samples = (int)radFileContents.SAMPLES;
                        // A PROFILE_ID that is not a GUID gets a fresh random one, so such a
                        // profile has a different Id after every parse.
                        if (!Guid.TryParse(radFileContents.PROFILE_ID, out Guid profileId))
                            profileId = Guid.NewGuid();
                        profileInfo.Id = profileId;
                        
                        // Taken from the ".rd7" path; ReadMarkersFromFile always turns it into a
                        // "p_r_" name in the current folder.
                        var profileNumber = Utils.ProfileNameHelper.GetProfileNumber(rd7File);
                        if (createPositions)
                        {
                            // Markers are read from _currentProjectFolderName, which is why that
                            // field is set above whenever positions are created.
                            List<Marker> markers = ReadMarkersFromFile(profileNumber);

                            profileInfo.AddManyMarkers(markers);

                            // The coordinate reference is passed by reference, so the first
                            // profile with position data sets it and later profiles reuse it.
                            TracePositions tracePositions = CreatePositions
                                (projectFolderName, ref coordinateReference,
                                profileName, profileInfo, profileInfo.radFile.POSITION_TYPE == 3);
                            if (tracePositions != null)
                            {
                                profileInfo.Positions = tracePositions;
                                // The profile's own offset from its RAD header is applied to the
                                // positions built from files.
                                profileInfo.Positions.ApplyOffset(new Position(profileInfo.GpsOffset));
                            }
                            else
                            {
                                ActorSystem.Log(SEVERITY.Debug,$"ProjectService.CreateProfiles positions is null");
                            }
                        }
                        profileInfoList.Add(profileInfo);
                    }
                }
                return (profileInfoList, coordinateReference);
            }

            /// <summary>
            /// Picks the first usable position source: ".coa" with more than one ".tts" entry
            /// (OneSecondFix), then ".coa" with more than one ".cob" entry (BufferStart), then a
            /// ".cor" or ".corc" file with more than one item (no shift); otherwise it returns
            /// null.
            /// </summary>
            public static TracePositions CreatePositions
                (string projectFolderName, ref CoordinateReference coordinateRef,
                string profileName, ProfileInfo newProfile, bool pseudoGga)
            {
                var coaFile = Utils.Helpers.GetCorrespodingFile(projectFolderName, profileName, ".coa");
                if (coaFile != null)
                {
                    // May fill in coordinateRef as a side effect, even when neither timing file
                    // turns out to be usable and the code falls through to the COR file.
                    var coords = Utils.Helpers.GetPositionsFromCoaFile(ref coordinateRef, coaFile, pseudoGga);
                    var ttsParsed = Utils.Helpers.OpenAndParseTtsFile(projectFolderName, profileName);
                    if (ttsParsed.Count > 1)
                    {
                        return new TracePositions(coords, ttsParsed, GpsTimeShift.OneSecondFix);
                    }
                    else
                    {
                        var cobParsed = Utils.Helpers.OpenAndParseCobFile(projectFolderName, profileName);
                        if (cobParsed.Count > 1)
                        {
                            return new TracePositions(coords, cobParsed, GpsTimeShift.BufferStart);
                        }
                    }
                }

                // The pseudoGga flag selects the ".corc" file instead of ".cor".
                var corId = pseudoGga ? ".corc" : ".cor";
                var corFile = Utils.Helpers.GetCorrespodingFile(projectFolderName, profileName, corId);
                if(corFile != null)
                {
                    var matrix = CorFileItems.ReadCorFile(corFile);
                    // Sorts and rereads the file first if its trace numbers go backwards, so the
                    // conversion below sees traces in order.
                    matrix = RepairCorIfNeeded(corFile, matrix);

                    if (matrix.CorFileItemList.Count > 1)
                    {
                        newProfile.CorFile = matrix;
                        // Only the first profile that reaches here sets the reference; in
                        // pseudoGga mode the first item's longitude becomes X and its latitude Y
                        // of the offset, otherwise its latitude and longitude become the
                        // GeoReference with rotation and elevation 0.
                        if (pseudoGga)
                        {
                            coordinateRef.CoordinateOffset = coordinateRef.CoordinateOffset ?? new CoordinateOffset { X = matrix.CorFileItemList[0].Longitude, Y = matrix.CorFileItemList[0].Latitude };
                        }
                        else
                        {
                            coordinateRef.GeoReference = coordinateRef.GeoReference ?? 
                                new GeoReference
                                {
                                    Latitude = matrix.CorFileItemList[0].Latitude,
                                    Longitude = matrix.CorFileItemList[0].Longitude,
                                    Rotation = 0,
                                    Elevation = 0
                                };
                        }


                        (List<PositionWithTime> positions, List<TraceWithTimeStamp> traces) =
                            matrix.ToPositionAndTraceWithTimeList(coordinateRef);

                        return new TracePositions(positions, traces, GpsTimeShift.None);
                    }
                }
                return null;
            }

            /// <summary>
            /// Looks for any item whose trace number is lower than the one before it; index 0
            /// compares with itself and never triggers. For example, traces 1, 2, 5, 4 trigger at
            /// the fourth item, the file is sorted on disk and read again.
            /// </summary>
            private static CorFileItems RepairCorIfNeeded(string file, CorFileItems parsedFile)
            {
                var list = parsedFile.CorFileItemList;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].TraceNo < list[Math.Max(i - 1, 0)].TraceNo)
                    {
                        Actors.CorFileActor corFileActor = new Actors.CorFileActor();
                        corFileActor.SortCorFile(file);
                        parsedFile = CorFileItems.ReadCorFile(file);
                        break;
                    }
                }

                return parsedFile;
            }

            /// <summary>
            /// Parses every subfolder of the projects folder as a listing; folders that fail are
            /// left out after their own log entry, and an exception keeps the projects found so
            /// far.
            /// </summary>
            private List<ProjectInfo> InitProjectInfoList()
            {
                List<ProjectInfo> pInfoList = new List<ProjectInfo>();
                try
                {
                    List<String> dirs = Directory.GetDirectories(GetProjectPath()).ToList();
                    foreach (var dir in dirs)
                    {
                        if (ParseProjectInfo(dir, false, false, out ProjectInfo info) == true)
                        {
                            pInfoList.Add(info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.GetProjectInfos Exception: " + ex.ToString());
                }
                return pInfoList;
            }

            /// <summary>
            /// Returns full folder paths, not project names; null after a logged error.
            /// </summary>
            public string[] GetProjects()
            {
                try
                {
                    return Directory.GetDirectories(GetProjectPath());
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.GetProjects Exception: " + ex.ToString());
                    return null;
                }
            }
            
            /// <summary>
            /// The count newest folders by creation time, newest first; a count above the total
            /// returns all of them, and exceptions are not caught here.
            /// </summary>
            public string[] GetLatestProjects(int count)
            {
                return Directory
                    .GetDirectories(GetProjectPath())
                    .OrderByDescending(v => Directory.GetCreationTime(v))
                    .Take(count).ToArray();
            }


            /// <summary>
            /// Needs both the folder and a cached entry of that name; the cache entry and, if it
            /// matches, the current project are cleared before the folder and everything in it is
            /// deleted.
            /// </summary>
            public bool DeleteProject(string projectName)
            {
                bool success = false;
                try
                {
                    var projectFolderName = Path.Combine(GetProjectPath(), projectName);
                    if (Directory.Exists(projectFolderName) == false)
                    {
                        return false;
                    }

                    ProjectInfo existingPi = _projectInfoList.FirstOrDefault(p => p.ProjectName == projectName);
                    if(existingPi == null)
                    {
                        return false;
                    }
                    _projectInfoList.Remove(existingPi);

                    // Only the current ProjectInfo is cleared; the current folder and profile name
                    // keep their old values.
                    if(_currentProjectInfo != null && _currentProjectInfo.ProjectName == projectName)
                    {
                        _currentProjectInfo = null;
                    }

                    Directory.Delete(projectFolderName, true);
                    success = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.DeleteProject Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Makes the named project current: it parses the project with profiles and positions,
            /// then for 2D and 3D projects checks their RAD files, and for 2D projects also
            /// collects annotation files and rebuilds the profiles.
            /// </summary>
            public bool OpenProject(string projectName)
            {
                bool success = false;
                try
                {
                    // Cleared before any check, so even a failed open leaves the annotation list
                    // empty.
                    _projectAnnotationFileList = new List<AnnotationFile>();
                    var projectFolderName = Path.Combine(GetProjectPath(), projectName);
                    if (Directory.Exists(projectFolderName) == false)
                    {
                        return false;
                    }
                    if (Directory.Exists(Path.Combine(projectFolderName, "previews")) == false)
                    {
                        Directory.CreateDirectory(Path.Combine(projectFolderName, "previews"));
                    }
                    // Parsing with positions also sets _currentProjectFolderName through
                    // CreateProfiles.
                    if (ParseProjectInfo(projectFolderName, true, true, out ProjectInfo projectInfo) == false)
                    {
                        return false;
                    }

                    _currentProjectInfo = projectInfo;
                    Enum.TryParse(_currentProjectInfo.ProjectType, out ProjectType projectType);
                    Globals.ProjectID = _currentProjectInfo.ProjectId;
                    // new Guid throws on a missing or malformed id, which ends in the catch below
                    // with false returned, after _currentProjectInfo has already been replaced.
                    SetTemplateMarkerSet(new Guid(_currentProjectInfo.TemplateMarkerSetId));

                    _currentProjectFolderName = projectFolderName;

                    var projectFileType = GetProjectType();
                    // Project types other than 2D and 3D only get the state set above.
                    switch (projectFileType)
                    {
                        case Models.Enums.ProjectType.Project2D:
                            // "p_r_" RAD data files, leaving out any whose path contains "missed".
                            string[] radProfiles = Directory.GetFiles(_currentProjectFolderName, "p_r_*.rd7")
                                .Where(f => !f.Contains("missed")).ToArray();
                            foreach (var radProfile in radProfiles)
                            {
                                // Splitting on '_' and '.' gives the number as the third token;
                                // for example, "p_r_0007.rd7" gives p, r, 0007, rd7, so the number
                                // is 7.
                                int profileNumber = Convert.ToInt32(Path.GetFileName(radProfile).Split("_.".ToCharArray())[2]);
                                // Reading the RAD file is only for error reporting / cehcking / logging 
                                var radFileName = Path.Combine(_currentProjectFolderName, "p_r_" + string.Format("{0:D4}", profileNumber) + ".rad");
                                var radFile = Models.RadFile.ReadRadFile(radFileName);
                                if (radFile == null)
                                {
                                    ActorSystem.Log(SEVERITY.Warn, "OpenProject: Failed to read RAD: " + radFileName + ". Skipping profile");
                                    continue;
                                }
                            }

                            // Every file that matches the annotation wildcard and parses is kept,
                            // sorted by file name.
                            string [] annotationFiles = Directory.GetFiles(_currentProjectFolderName, Models.AnnotationFile.GetWildcardFileFormat());
                            var list = new List<AnnotationFile>();
                            foreach (var annotationFile in annotationFiles)
                            {
                                var af = Models.AnnotationFile.GetAnnotationFileFromPath(annotationFile);
                                if (af != null) list.Add(af);
                            }
                            _projectAnnotationFileList = list.OrderBy(p => p.Filename).ToList();

                            // Check files against the projectinfo file for non correct references
                            var mismatchFileAnnotations = _projectAnnotationFileList.Where(p => p.MarkerId == string.Empty);
                            foreach (var annotationFile in mismatchFileAnnotations)
                            {
                                var af = _currentProjectInfo.AnnotationFiles.FirstOrDefault(s => s.Filename != annotationFile.Filename);
                                if(af == null)
                                {
                                    ActorSystem.Log(SEVERITY.Warn, $"OpenProject: Mismatch File {annotationFile.Filename} not defined in projectInfo file");
                                }
                            }

                            foreach (var annotationFile in _currentProjectInfo.AnnotationFiles)
                            {
                                var af = mismatchFileAnnotations.FirstOrDefault(s => s.Filename != annotationFile.Filename);
                                if (af == null)
                                {
                                    ActorSystem.Log(SEVERITY.Warn, $"OpenProject: Mismatch File {annotationFile.Filename} defined in projectInfo file but no physical file found in folder");
                                }
                            }

                            (List<ProfileInfo> profiles, CoordinateReference cr) = CreateProfiles(projectFolderName, true);
                            _currentProjectInfo.CoordinateReference = cr;
                            _currentProjectInfo.Profiles = profiles == null ? new List<ProfileInfo>() : profiles;
                            _currentProfileName = profiles.Count > 0 ? profiles.Last().Name : "";
                            break;
                        case Models.Enums.ProjectType.Project3D:
                            // 3D projects get the same RAD file check with the "p_h_" prefix;
                            // their profiles stay as ParseProjectInfo built them, and the current
                            // profile name is not changed.
                            string[] radFiles3d = Directory.GetFiles(_currentProjectFolderName, "p_h_*.rd7")
                                .Where(f => !f.Contains("missed")).ToArray();
                            foreach (var radFile in radFiles3d)
                            {
                                int profileNumber = Convert.ToInt32(Path.GetFileName(radFile).Split("_.".ToCharArray())[2]);
                                // Reading the RAD file is only for error reporting / cehcking / logging 
                                var radFilename = Path.Combine(_currentProjectFolderName, "p_h_" + string.Format("{0:D4}", profileNumber) + ".rad");
                                var radFileRead = Models.RadFile.ReadRadFile(radFilename);
                                if (radFileRead == null)
                                {
                                    ActorSystem.Log(SEVERITY.Warn, "OpenProject: Failed to read RAD: " + radFilename + ". Skipping profile");
                                    continue;
                                }
                            }
                            break;
                    }
                    success = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.OpenProject Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Returns the new profile's full path without an extension and stores the same path
            /// with ".rd7" as the current profile path; for example, a 2D project with index 12
            /// gives ".../p_r_0012" and ".../p_r_0012.rd7".
            /// </summary>
            public string GetNewProfileFilename(Models.Enums.ProfileDirection direction, int profileIndex)
            {
                string profileFile = "";
                try
                {
                    // A project with an empty name gets an empty result, and the current profile
                    // path is left unchanged.
                    if (_currentProjectInfo.ProjectName == "")
                        return profileFile; // "Project not selected";

                    _profileIndex = profileIndex;
                    string projectFolderName = Path.Combine(GetProjectPath(), _currentProjectInfo.ProjectName);
                    // If the project folder does not exist, the result is empty and the current
                    // profile path keeps its old value.
                    if (Directory.Exists(projectFolderName) == true)
                    {
                        switch (GetProjectType())
                        {
                            case ProjectType.Project2D:
                                profileFile = Path.Combine(projectFolderName, "p_r_" + string.Format("{0:D4}", _profileIndex));
                                break;
                            case ProjectType.Project3D:
                                profileFile = Path.Combine(projectFolderName,
                                    (direction == ProfileDirection.Horizontal ? "p_h_" : "p_v_")
                                    + string.Format("{0:D4}", _profileIndex));
                                break;
                            default:
                                break;
                        }
                        _currentProfilePath = profileFile + ".rd7";
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.GetNewProfileFilename Exception: " + ex.ToString());
                    profileFile = "";
                }
                return profileFile;
            }

            /// <summary>
            /// Builds the ".rd7" path the same way GetNewProfileFilename does, except that any
            /// non-2D type uses the h/v prefixes, and then deletes by path.
            /// </summary>
            public void DeleteProfile(Models.Enums.ProfileDirection direction, int profileIndex)
            {
                // A 2D project's profiles use the "p_r_" prefix, a 3D project's "p_h_" or "p_v_".
                string projectFolderName = Path.Combine(GetPublicExternalFolder(), "OBNEVANController", "projects", _currentProjectInfo.ProjectName);
                string profileFile = Path.Combine(projectFolderName,
                    (GetProjectType() == ProjectType.Project2D ? "p_r_" : direction == ProfileDirection.Horizontal ? "p_h_" : "p_v_") + string.Format("{0:D4}", profileIndex)) + ".rd7";

                DeleteProfile(profileFile);
            }

            /// <summary>
            /// Deletes every file matching the pattern unless its name contains excludeIfContains;
            /// a failure on one file is logged and the rest are still deleted, but a missing folder
            /// makes the enumeration throw to the caller.
            /// </summary>
            private void DeleteFilesInFolder(DirectoryInfo directory, string searchPattern, string excludeIfContains)
            {
                foreach (var file in directory.EnumerateFiles(searchPattern))
                {
                    if (!file.Name.Contains(excludeIfContains))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            ActorSystem.Log(SEVERITY.Error,
                                $"ProjectService.DeleteFilesInFolder({directory},{searchPattern},{excludeIfContains}) for {file.Name} Exception: {ex.ToString()}");
                        }
                    }
                }
            }

            /// <summary>
            /// Nothing happens unless the path exactly equals a stored ProfilePath; the stored path
            /// is the one Directory.GetFiles returned or AddNewProfile built.
            /// </summary>
            public void DeleteProfile(string profileRd7Path)
            {
                ProfileInfo existingPi = _currentProjectInfo.Profiles.FirstOrDefault(p => p.ProfilePath == profileRd7Path);
                if (existingPi != null)
                {
                    // Removes every file starting with the profile's base name, such as its
                    // ".rad", ".rd7", marker and position files, but keeps names containing "_"
                    // followed by int.MaxValue and "_".
                    string searchpattern = Path.GetFileNameWithoutExtension(profileRd7Path) + "*";
                    var excludestring = "_" + int.MaxValue.ToString() + "_";
                    var profileFolder = Path.GetDirectoryName(profileRd7Path);

                    var currentProfileFolderInfo = new DirectoryInfo(profileFolder);
                    DeleteFilesInFolder(currentProfileFolderInfo, searchpattern, excludestring);

                    // Delete previews
                    var previewFolderInfo = new DirectoryInfo(Path.Combine(profileFolder,"previews"));
                    DeleteFilesInFolder(previewFolderInfo, searchpattern, excludestring);
                    // The current profile name is cleared only if this profile was current; the
                    // profile is removed from memory but the .proj file is not saved.
                    if(existingPi.Name == _currentProfileName)
                    {
                        _currentProfileName = null;
                    }
                    _currentProjectInfo.Profiles.Remove(existingPi);
                }
            }

            /// <summary>
            /// Writes an empty ".mrkj" file for the profile, replacing any existing one; no ".mrk"
            /// file is created.
            /// </summary>
            public bool CreateIndividualMarkerFile(int profileIndex)
            {
                bool success = false;
                try
                {
                    var filename = Path.Combine(_currentProjectFolderName, "p_r_" + string.Format("{0:D4}", profileIndex) + ".mrkj");

                    List<Marker> markersList = new List<Marker>();
                    WriteMarkersToJsonMRKFile(markersList, filename);
                    success = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.CreateIndividualMarkerFile Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Reads the profile's markers, appends the new one, sorts by Trace and rewrites both
            /// marker files; CurrentProfile.AddMarker then runs whether or not the write succeeded,
            /// on the current profile rather than the one named by profileIndex.
            /// </summary>
            public bool AddMarker(Marker marker, int profileIndex)
            {
                bool success = false;
                try
                {
                    List<Marker> currentMarkerList = ReadMarkersFromFile(profileIndex);
                    currentMarkerList.Add(marker);
                    List<Marker> updatedMarkerList = currentMarkerList.OrderBy(o => o.Trace).ToList();
                    success = WriteMarkersToFile(updatedMarkerList, profileIndex);
                    CurrentProfile.AddMarker(marker);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.AddMarker Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Every marker with a matching Id is dropped from the file, and each is removed from
            /// the current profile by its MrkFileId; with no match nothing is written and false is
            /// returned.
            /// </summary>
            public bool DeleteMarker(string markerId, int profileIndex)
            {
                bool success = false;
                try
                {
                    List<Marker> currentMarkerList = ReadMarkersFromFile(profileIndex);
                    List<Marker> updatedMarkerList = new List<Marker>();
                    int i = 0;
                    for (i = 0; i < currentMarkerList.Count; i++)
                    {
                        Marker cMarker = currentMarkerList[i];
                        if (cMarker.Id == markerId)
                        {
                            success = true;
                            CurrentProfile.DeleteMarker(cMarker.MrkFileId);
                        }
                        else
                        {
                            updatedMarkerList.Add(cMarker);
                        }
                    }
                    if (success == true)
                    {
                        updatedMarkerList = updatedMarkerList.OrderBy(o => o.Trace).ToList();
                        success = WriteMarkersToFile(updatedMarkerList, profileIndex);
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.DeleteMarker Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Replaces the marker that has the same MrkFileId, re-sorts by Trace and rewrites both
            /// files; the current profile is updated only after a successful write.
            /// </summary>
            public bool UpdateMarker(Marker marker, int profileIndex)
            {
                try
                {
                    List<Marker> currentMarkerList = ReadMarkersFromFile(profileIndex);
                    if(currentMarkerList.FirstOrDefault(m => m.MrkFileId == marker.MrkFileId) == null)
                    {
                        ActorSystem.Log(SEVERITY.Error, $"ProjectService.UpdateMarker marker.MrkFileId {marker.MrkFileId} not found in markers file, cannot update marker");
                        return false;
                    }
                    List<Marker> updatedMarkerList = currentMarkerList.Where(m => m.MrkFileId != marker.MrkFileId).ToList();

                    updatedMarkerList.Add(marker);
                    List<Marker> orderedMarkerList = updatedMarkerList.OrderBy(o => o.Trace).ToList();
                    if (!WriteMarkersToFile(orderedMarkerList, profileIndex))
                    {
                        ActorSystem.Log(SEVERITY.Error, $"ProjectService.UpdateMarker marker.MrkFileId {marker.MrkFileId} failed in WriteMarkersToFile");
                        return false;
                    }
                    CurrentProfile.UpdateMarker(marker);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.UpdateMarker Exception: " + ex.ToString());
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Always uses the "p_r_" prefix, so every marker file name follows the 2D profile
            /// naming, whatever the project type.
            /// </summary>
            private string GetProfileName(int profileNumber)
            {
                return "p_r_" + string.Format("{0:D4}", profileNumber);
            }

            /// <summary>
            /// Prefers the ".mrkj" file and falls back to ".mrk"; with neither it logs and returns
            /// an empty list, and any exception returns null.
            /// </summary>
            private List<Marker> ReadMarkersFromFile(int profileNumber)
            {
                var markers = new List<Marker>();
                try
                {
                    string profileName = GetProfileName(profileNumber);
                    string markerFilename = Path.Combine(_currentProjectFolderName, profileName + ".mrk");
                    string markerJsonFilename = Path.Combine(_currentProjectFolderName, profileName + ".mrkj");
                    if (File.Exists(markerJsonFilename))
                    {
                        markers = ReadMarkersFromJsonMRKFile(markerJsonFilename, profileNumber);
                    }
                    else
                    {
                        ActorSystem.Log(SEVERITY.Warn, $"ProjectService.ReadMarkersFromFile markerJsonFilename {markerJsonFilename} not found, trying MRK file");
                        if(File.Exists(markerFilename))
                        {
                            markers = ReadMarkersFromMRKFile(markerFilename);
                        }
                        else
                        {
                            ActorSystem.Log(SEVERITY.Error, $"ProjectService.ReadMarkersFromFile markerFilename {markerFilename} not found either.");
                        }
                    }

                    if (markers == null)
                        return markers;

                    // If any SURFACE marker has a non-zero sample, every SURFACE marker is moved
                    // to sample 0.
                    if (markers.Any(x => x.MarkerOrigin == MarkerOriginType.SURFACE.ToString() && x.Sample != 0))
                    {
                        foreach (var m in markers)
                        {
                            if (m.MarkerOrigin == MarkerOriginType.SURFACE.ToString())
                                m.Sample = 0;
                        }
                    }

                    // If any marker lacks a file id, all surface and user-object markers are
                    // renumbered in list order, even those that had ids; for example, surface,
                    // object, surface become S1, O1, S2.
                    if (markers.Any(x => x.MrkFileId == ""))
                    {
                        int surfaceMarkerId = 1;
                        int userMarkerId = 1;
                        foreach (var marker in markers)
                        {
                            if (marker.MarkerOrigin == RalroNex.Models.Enums.MarkerOriginType.SURFACE.ToString())
                            {
                                marker.MrkFileId = string.Format("{0}{1}", "S", surfaceMarkerId++);
                            }
                            if (marker.MarkerOrigin == RalroNex.Models.Enums.MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
                            {
                                marker.MrkFileId = string.Format("{0}{1}", "O", userMarkerId++);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.ReadMarkersFromFile Exception: " + ex.ToString());
                    markers = null;
                }
                return markers;
            }

            /// <summary>
            /// Parses the tab-separated text format: trace, sample, origin code and an optional id;
            /// lines with fewer than three fields are skipped.
            /// </summary>
            private List<Marker> ReadMarkersFromMRKFile(string markerFilename)
            {
                var markers = new List<Marker>();
                try
                {
                    if (!File.Exists(markerFilename))
                    {
                        return markers;
                    }

                    // The active set must contain an "UNDEFINED" type (case-insensitive); without
                    // one, the first marker line throws and the method returns null.
                    TemplateMarkerType templateMarkerType = _currentTemplateMarkerSet.TemplateMarkerTypes.FirstOrDefault(s => s.Name.ToUpper() == "UNDEFINED");
                    var linesInFile = File.ReadAllLines(markerFilename);
                    //Skip first line HEADER VERSION:101
                    for (int i = 1; i < linesInFile.Length; i++)
                    {
                        var markerValues = linesInFile[i].Split("\t".ToCharArray());
                        if (markerValues.Count() > 2)
                        {
                            var marker = new Marker();
                            marker.Trace = Convert.ToInt32(markerValues[0]);
                            marker.Sample = Convert.ToInt32(markerValues[1]); // this way our DX2 and DX3 units will work
                            // Code 104 means a surface marker and any other code a user object,
                            // matching what WriteMarkersToMRKFile writes.
                            if (Convert.ToInt32(markerValues[2]) != 104)
                                marker.MarkerOrigin = RalroNex.Models.Enums.MarkerOriginType.MARKERFILE_USER_OBJECT.ToString();
                            else
                                marker.MarkerOrigin = RalroNex.Models.Enums.MarkerOriginType.SURFACE.ToString();
                            marker.MrkFileId = markerValues.Count() > 3 ? markerValues[3] : "";
                            // The file id doubles as Id, and a new random ObjectId and a fresh
                            // Modified time are assigned on every read.
                            marker.Id = marker.MrkFileId;
                            marker.MarkerShape = RalroNex.Models.Enums.MarkerShapeType.SQUARE.ToString();
                            marker.TemplateMarkerName = templateMarkerType.Name;
                            marker.Color = templateMarkerType.Color;
                            marker.TemplateMarkerTypeId = templateMarkerType.ObjectID.ToString();
                            marker.ObjectId = Guid.NewGuid().ToString();
                            marker.Modified = DateTimeUtilities.ToUtcString(DateTime.UtcNow);
                            markers.Add(marker);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.ReadMarkersFromMRKFile Exception: " + ex.ToString());
                    markers = null;
                }
                return markers;
            }

            /// <summary>
            /// Parses the ".mrkj" JSON; the template set is passed by reference, and a null result
            /// means the parser rejected the file.
            /// </summary>
            private List<Marker> ReadMarkersFromJsonMRKFile(string markerFilename, int profileNumber)
            {
                List<Marker> markers = null;
                string profileName = GetProfileName(profileNumber);
                try
                {
                    var jsonString = File.ReadAllText(markerFilename);
                    markers = MarkerArray.ParseMarkerJsonFile(jsonString, ref _currentTemplateMarkerSet);
                    if (markers == null)
                    {
                        ActorSystem.Log(SEVERITY.Error, $"ProjectService.ReadMarkersFromJsonMRKFile ParseMarkerJsonFile failed indicating unsupported mrkj version");
                        return markers;
                    }

                    foreach (Marker m in markers)
                    {
                        if (m.AnnotationFiles != null && m.AnnotationFiles.Length > 0)
                        {
                            // Each attached annotation file is tagged with its marker's file id
                            // and the "p_r_" profile name built from profileNumber.
                            foreach (AnnotationFile aFile in m.AnnotationFiles)
                            {
                                aFile.MarkerId = m.MrkFileId;
                                aFile.ProfileName = profileName;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.ReadMarkersFromJsonMRKFile Exception: " + ex.ToString());
                    markers = null;
                }
                return markers;
            }

            /// <summary>
            /// Rewrites the ".mrk" file and then the ".mrkj" file; if the first write throws, the
            /// second is not attempted.
            /// </summary>
            private bool WriteMarkersToFile(List<Marker> markers, int profileIndex)
            {
                bool success = false;
                try
                {
                    string markerFilename = Path.Combine(_currentProjectFolderName, "p_r_" + string.Format("{0:D4}", profileIndex) + ".mrk");
                    string markerJsonFilename = Path.Combine(_currentProjectFolderName, "p_r_" + string.Format("{0:D4}", profileIndex) + ".mrkj");
                    // Both formats are rewritten on every change. Each writer logs its own error
                    // and passes it on, so a failed write returns false here.
                    WriteMarkersToMRKFile(markers, markerFilename);
                    WriteMarkersToJsonMRKFile(markers, markerJsonFilename);
                    success = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.WriteMarkersToFile Exception: " + ex.ToString());
                }
                return success;
            }

            /// <summary>
            /// Writes a header line and then one tab-separated line per marker; each line also
            /// carries an explicit "\r" before WriteAllLines adds its own line break.
            /// </summary>
            private void WriteMarkersToMRKFile(List<Marker> markers, string markerFilename)
            {
                try
                {
                    List<string> list = new List<string>();
                    list.Add("HEADER VERSION:101\r");
                    for (int i = 0; i < markers.Count; i++)
                    {
                        Marker marker = markers[i];
                        // User-object markers get code 200 and every other origin 104, so a reader
                        // of this file turns any non-user origin into SURFACE.
                        string tag = marker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString() ? 200.ToString() : 104.ToString();
                        string data = marker.Trace.ToString() + "\t" + marker.Sample.ToString() + "\t" + tag + "\t" + marker.MrkFileId + "\r";
                        list.Add(data);
                    }
                    // The old file is deleted first; File.Delete does not fail when the file is
                    // missing.
                    File.Delete(markerFilename);
                    File.WriteAllLines(markerFilename, list);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.WriteMarkersToMRKFile Exception: " + ex.ToString());
                    throw;
                }
            }

            private void WriteMarkersToJsonMRKFile(List<Marker> markers, string markerJsonFilename)
            {
                try
                {
                    // The project and profile ids come from Globals, not from the current project,
                    // so they are whatever was last published there.
                    var markerArray = new MarkerArray()
                    {
                        version = "1.2.0",
                        projectId = Globals.ProjectID,
                        profileId = Globals.ProfileID,
                        markers = markers.ToArray(),
                        templateMarkerSetId = _currentTemplateMarkerSet.ObjectID.ToString()
                    };
                    var markerArrayJson = JsonSerializer.Serialize<MarkerArray>(markerArray);

                    File.Delete(markerJsonFilename);
                    File.WriteAllText(markerJsonFilename, markerArrayJson);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.WriteMarkersToJsonMRKFile Exception: " + ex.ToString());
                    throw;
                }
            }

            /// <summary>
            /// ReadMarkersFromFile catches its own exceptions, so the result can be an empty list
            /// or null without reaching this catch.
            /// </summary>
            public List<Marker> GetMarkers(int profileIndex)
            {
                List<Marker> markerList = new List<Marker>();
                try
                {
                    markerList = ReadMarkersFromFile(profileIndex);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "ProjectService.GetMarkers Exception: " + ex.ToString());
                    markerList = null;
                }
                return markerList;
            }

            /// <summary>
            /// Makes a ".mrkj" file from a ".mrk" file, or rewrites an existing ".mrkj" file, then
            /// moves the ".mrk" file to a ".bkup" backup, replacing any older backup; any failure
            /// returns false with nothing logged here.
            /// </summary>
            public bool ConvertMarkerFileToMarkerJson(string markerFilename)
            {
                bool result = false;
                try
                {
                    // Every ".mrk" in the name becomes ".mrkj"; for example, "p_r_0001.mrk"
                    // becomes "p_r_0001.mrkj".
                    string markerJsonFilename = markerFilename.Replace(".mrk", ".mrkj");
                    List<Marker> markers = null;
                    int profileNumber = Convert.ToInt32(markerJsonFilename.Substring(4).Replace(".mrkj", ""));

                    //Converting existing markerfile, if no markerjson file exists
                    if (!File.Exists(markerJsonFilename))
                    {
                        markers = ReadMarkersFromMRKFile(markerFilename);
                        if (markers == null)
                        {
                            throw new Exception("ReadMarkersFromMRKFile failed for " + markerFilename);
                        }
                    }
                    else
                    {
                        markers = ReadMarkersFromJsonMRKFile(markerJsonFilename, profileNumber);
                        if (markers == null)
                        {
                            throw new Exception("ReadMarkersFromJsonMRKFile failed for " + markerFilename);
                        }
                    }

                    //Backup Markerfile
                    string backupFilenname = markerFilename + ".bkup";
                    if (File.Exists(backupFilenname))
                    {
                        File.Delete(backupFilenname);
                    }
                    // After the move the ".mrk" file is gone, so ReadMarkersFromFile finds only
                    // the ".mrkj" file from then on.
                    File.Move(markerFilename, backupFilenname);

                    WriteMarkersToJsonMRKFile(markers, markerJsonFilename);
                    result = true;
                }
                catch (Exception)
                {
                }
                return result;
            }

            /// <summary>
            /// Writes a ".mrk" file from an existing ".mrkj" file and keeps the JSON file; if the
            /// JSON cannot be parsed, a header-only ".mrk" file is written.
            /// </summary>
            public bool ConvertMarkerJsonFileToMarker(string markerJsonFilename)
            {
                bool result = false;
                try
                {
                    string markerFilename = markerJsonFilename.Replace(".mrkj", ".mrk");
                    List<Marker> markers = null;

                    if (!File.Exists(markerJsonFilename))
                    {
                        throw new Exception("ConvertMarkerJsonFileToMarker: File not found:  " + markerJsonFilename);
                    }
                    // The file name minus its first four characters must parse as the number; for
                    // example, "p_r_0005" gives "0005", which is 5.
                    int profileNumber = Convert.ToInt32(Path.GetFileNameWithoutExtension(markerJsonFilename).Substring(4));
                    markers = ReadMarkersFromJsonMRKFile(markerJsonFilename, profileNumber);
                    if (markers == null)
                    {
                        markers = new List<Marker>();
                    }

                    WriteMarkersToMRKFile(markers, markerFilename);
                    result = true;
                }
                catch (Exception)
                {
                }
                return result;
            }
        }

        // Project Service implmentation
        public ProjectService()
        {
            // Only the first constructor builds the instance; every later ProjectService object
            // shares it and its state.
            lock (_instanceLock)
            {
                if (_instance == null && !_instanceInProgress)
                {
                    _instanceInProgress = true;
                    try
                    {
                        _instance = new ProjectServiceInstance();
                    }
                    catch
                    {
                        _instanceInProgress = false;
                    }
                }
            }
        }

        /// <summary>
        /// This member and every one below forwards straight to _instance without a null check.
        /// </summary>
        public string[] GetProjects()
        {
            return _instance.GetProjects();
        }

        public string[] GetLatestProjects(int count)
        {
            return _instance.GetLatestProjects(count);
        }

        public bool ProjectExists(ProjectInfo projectInfo)
        {
            return _instance.ProjectExists(projectInfo);
        }

        public bool CreateNewProject(ProjectInfo projectInfo)
        {
            return _instance.CreateNewProject(projectInfo);
        }

        public bool AddProjectAnnotationFile(AnnotationFile annotationFile)
        {
            return _instance.AddProjectAnnotationFile(annotationFile);
        }

        public bool RemoveProjectAnnotationFile(AnnotationFile annotationFile)
        {
            return _instance.RemoveProjectAnnotationFile(annotationFile);
        }

        public int LastObjectMarkerId
        {
            get
            {
                return _instance.LastObjectMarkerId;
            }
            set
            {
                _instance.LastObjectMarkerId = value;
            }
        }

        public int LastSurfaceMarkerId
        {
            get
            {
                return _instance.LastSurfaceMarkerId;
            }
            set
            {
                _instance.LastSurfaceMarkerId = value;
            }
        }

        public bool OpenProject(string projectName)
        {
            return _instance.OpenProject(projectName);
        }

        public bool DeleteProject(string projectName)
        {
            return _instance.DeleteProject(projectName);
        }

        public string GetNewProfileFilename(Models.Enums.ProfileDirection direction, int profileIndex)
        {
            return _instance.GetNewProfileFilename(direction, profileIndex);
        }

        public void DeleteProfile(Models.Enums.ProfileDirection direction, int profileIndex)
        {
            _instance.DeleteProfile(direction, profileIndex);
        }

        public void DeleteProfile(string profileRd7Path)
        {
            _instance.DeleteProfile(profileRd7Path);
        }

        public string GetPublicExternalFolder()
        {
            return _instance.GetPublicExternalFolder();
        }

        public string GetProjectId()
        {
            return _instance.GetProjectId();
        }

        public string GetProjectName()
        {
            return _instance.GetProjectName();
        }


        public string GetCurrentProjectPath()
        {
            return _instance.GetCurrentProjectPath();
        }

        public string GetCurrentProjectPathReadable()
        {
            return _instance.GetCurrentProjectPathReadable();
        }

        public string GetCurrentProfilePath()
        {
            return _instance.GetCurrentProfilePath();
        }

        public ProjectType GetProjectType()
        {
            return _instance.GetProjectType();
        }

        public void SetProjectTypeUndefined()
        {
            _instance.SetProjectTypeUndefined();
        }

        public bool UpdateProjectInfo(ProjectInfo projectInfo)
        {
            return _instance.UpdateProjectInfo(projectInfo);
        }

        public string SaveAsBinaryFile(string filename, byte[] buffer)
        {
            return _instance.SaveAsBinaryFile(filename, buffer);
        }

        public List<Marker> GetMarkers(int profileIndex)
        {
            return _instance.GetMarkers(profileIndex);
        }

        public bool AddMarker(Marker marker, int profileIndex)
        {
            return _instance.AddMarker(marker, profileIndex);
        }

        public bool DeleteMarker(string markerName, int profileIndex)
        {
            return _instance.DeleteMarker(markerName, profileIndex);
        }

        public bool UpdateMarker(Marker marker, int profileIndex)
        {
            return _instance.UpdateMarker(marker, profileIndex);
        }

        public bool CreateIndividualMarkerFile(int profileIndex)
        {
            return _instance.CreateIndividualMarkerFile(profileIndex);
        }

        public bool SetCurrentTemplateMarkerSet(int templateMarkerSetID)
        {
            return _instance.SetCurrentTemplateMarkerSet(templateMarkerSetID);
        }

        public TemplateMarkerSet GetCurrentTemplateMarkerSet()
        {
            return _instance.GetCurrentTemplateMarkerSet();
        }

        public List<AnnotationFile> GetProjectAnnotationFiles()
        {
            return _instance.GetProjectAnnotationFiles();
        }

        public bool ConvertMarkerFileToMarkerJson(string markerFilename)
        {
            return _instance.ConvertMarkerFileToMarkerJson(markerFilename);
        }

        public bool ConvertMarkerJsonFileToMarker(string markerJsonFilename)
        {
            return _instance.ConvertMarkerJsonFileToMarker(markerJsonFilename);
        }

        public bool ParseProjectInfo(string projectFolderName, bool parseProfiles, out ProjectInfo projectInfo)
        {
            return _instance.ParseProjectInfo(projectFolderName, parseProfiles, out projectInfo);
        }

        public List<ProjectInfo> GetProjectInfoList()
        {
            return _instance.GetProjectInfoList();
        }

        public ProjectInfo GetCurrentProject()
        {
            return _instance.GetCurrentProject();
        }

        public bool SetCurrentProfile(string profileName)
        {
            return _instance.SetCurrentProfile(profileName);
        }

        public ProfileInfo CurrentProfile
        {
            get
            {
                return _instance.CurrentProfile;
            }
        }

        public void AddNewProfile(Guid id, ProfileDirection profileDirection, Cu4ComLib.AntennaProp antennaProp, bool ppsUsed)
        {
            _instance.AddNewProfile(id, profileDirection, antennaProp, ppsUsed);
        }


        public int GetLastProfileNumber(ProfileDirection profileDirection)
        {
            return _instance.GetLastProfileNumber(profileDirection);
        }

        public Task ReloadCurrentProjectAsync()
        {
            return _instance.ReloadCurrentProjectAsync();
        }

        /// <summary>
        /// isPps defaults to false here, so callers that omit it are treated as non-PPS reports by
        /// the PpsLock filter.
        /// </summary>
        public void AddTraceTimeData(uint traceNr, DateTime anntennaTraceTime, bool isPps = false)
        {
            _instance.AddTraceTimeData(traceNr, anntennaTraceTime, isPps);
        }
        /// <summary>
        /// fakePosition defaults to false, so positions are treated as real and may trigger a
        /// profile position message.
        /// </summary>
        public void AddPositionData(Models.PositionData posData, bool fakePosition = false)
        {
            _instance.AddPositionData(posData, fakePosition);
        }
    }
}
