/*
 * Keeps one shared, per-process record of the open survey project and reads and writes its files
 * under the device's public external folder: the JSON project file, the profile data files, and
 * each profile's marker files. Opening or creating a project fills the in-memory project info, the
 * project folder path and the profile list, and the marker, profile-name and delete methods then
 * build every path from that state, so one of those two calls has to come first. Markers live in a
 * tab-separated .mrk file and a JSON .mrkj file; reads prefer the JSON file and each write keeps
 * both in step. Failures are logged through the actor system and show up as false, null or an
 * empty string rather than as exceptions.
 */
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.Services.Filesystem
{
    /// <summary>
    /// Public face of the service: each object of this class forwards to one static inner instance,
    /// so every object created by the caller shares the same project state.
    /// </summary>
    public class FileSystemService : IFileSystemService
    {
        /// <summary>
        /// Holds all state and file logic behind the outer wrapper; its fields describe the open
        /// project and are overwritten by the next create or open call.
        /// </summary>
        private class FileSystemServiceInstance : IFileSystemService
        {
            /// <summary>
            /// Marker template set used to fill new markers and stamped into every .mrkj written;
            /// reading a .mrkj can replace it with the set named in that file.
            /// </summary>
            private TemplateMarkerSet _currentTemplateMarkerSet;
            /// <summary>
            /// Logger every catch block writes to; it is looked up once in the constructor.
            /// </summary>
            private IActorSystemService ActorSystem;
            /// <summary>
            /// Full path of the open project's folder; it stays empty until CreateNewProject or
            /// OpenProject sets it, and all marker paths are built from it.
            /// </summary>
            private string _currentProjectFolderName = "";
            private string _currentProfilePath = "";
            /// <summary>
            /// Index last handed to GetNewProfileFilename, reset to zero when a project is created.
            /// </summary>
            private int _profileIndex = 0;
            /// <summary>
            /// Profiles of the open project keyed by profile index, with vertical and horizontal
            /// lines kept apart; rebuilt by OpenProject and CreateProjectFile.
            /// </summary>
            private ProfileList _profileList = new ProfileList();
            /// <summary>
            /// In-memory copy of the open project's settings, replaced whenever a project file is
            /// created or read.
            /// </summary>
            private ProjectInfo _projectInfo = new ProjectInfo();


            /// <summary>
            /// Starts with the template marker set of a fixed GUID, the same one used for the
            /// UK_US_Canada case and for old project files that have no set id.
            /// </summary>
            public FileSystemServiceInstance()
            {
                _currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet(new Guid("C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2"));

                this.ActorSystem = DependencyService.Get<IActorSystemService>();
            }


            public TemplateMarkerSet GetCurrentTemplateMarkerSet()
            {
                return _currentTemplateMarkerSet;
            }

            /// <summary>
            /// Turns an integer into a TemplateMarkerSetType and loads the matching set; an integer
            /// outside the enum returns false and leaves the current set as it was.
            /// </summary>
            public bool SetCurrentTemplateMarkerSet(int templateMarkerSetID)
            {
                if (Enum.IsDefined(typeof(TemplateMarkerSetType), templateMarkerSetID))
                {
                    TemplateMarkerSetType markerSetType = (TemplateMarkerSetType)templateMarkerSetID;
                    switch (markerSetType)
                    {
                        case TemplateMarkerSetType.UK_US_Canada:
                        // Any defined enum value other than AU falls through to the same set as
                        // UK_US_Canada.
                        default:
                            return SetTemplateMarkerSet(new Guid("C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2"));
                        case TemplateMarkerSetType.AU:
                            return SetTemplateMarkerSet(new Guid("A278C688-E1D6-4AFE-814E-39CC7765EB1B"));
                    }
                }
                return false;
            }

            /// <summary>
            /// Always returns true; it does not check what GetTemplateMarkerSet returned.
            /// </summary>
            private bool SetTemplateMarkerSet(Guid templateMarkerSetID)
            {
                _currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet(templateMarkerSetID);

                return true;
            }

            /// <summary>
            /// The folder comes from the platform-specific IFsHandler registered with the
            /// dependency service, so the root differs by platform.
            /// </summary>
            public string GetPublicExternalFolder()
            {
                var publicFilesBasedOnPlatform = DependencyService.Get<IFsHandler>();

                return publicFilesBasedOnPlatform.GetPublicExternalFolder();
            }

            public string GetProjectId()
            {
                return _projectInfo.ProjectId;
            }

            public string GetProjectName()
            {
                return _projectInfo.ProjectName;
            }

            /// <summary>
            /// The project type is stored as a string, so it is parsed on each call; text that does
            /// not parse leaves the enum's default value.
            /// </summary>
            public ProjectType GetProjectType()
            {
                Enum.TryParse(_projectInfo.ProjectType, out ProjectType projectType);

                return projectType;
            }

            public void SetProjectTypeUndefined()
            {
                _projectInfo.ProjectType = ProjectType.Undefined.ToString();
            }

            public ProfileList GetProfileList()
            {
                return _profileList;
            }

            public ProjectInfo GetProjectInfo()
            {
                return _projectInfo;
            }

            /// <summary>
            /// Gives the root that holds one folder per project and creates both levels on each
            /// call; CreateDirectory does nothing for a folder that already exists.
            /// </summary>
            private string GetProjectPath()
            {
                string projectPath = Path.Combine(GetPublicExternalFolder(), "OBNEVANController");
                Directory.CreateDirectory(projectPath);
                projectPath = Path.Combine(GetPublicExternalFolder(), "OBNEVANController", "projects");
                Directory.CreateDirectory(projectPath);

                return projectPath;
            }

            /// <summary>
            /// Only checks whether a folder with the project's name exists under the projects root;
            /// it does not look for the .proj file inside it.
            /// </summary>
            public bool ProjectExists(ProjectInfo projectInfo)
            {
                bool status = false;

                try
                {
                    string projectName = projectInfo.ProjectName;
                    string _projectPath = Path.Combine(GetProjectPath(), projectName); ;

                    if (Directory.Exists(_projectPath))
                    {
                        Debug.WriteLine("Project exists. New Folder will not be created.");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.ProjectExists Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Creates the project folder, sets it as the current project folder, then writes the
            /// .proj file; the order matters because CreateProjectFile writes into the folder
            /// stored here.
            /// </summary>
            public bool CreateNewProject(ProjectInfo projectInfo)
            {
                bool status = false;

                try
                {
                    string projectName = projectInfo.ProjectName;
                    // Setting the folder here makes later marker and project-file writes go to the
                    // new project even if writing the project file then fails.
                    _currentProjectFolderName = Path.Combine(GetProjectPath(), projectName); ;
                    Directory.CreateDirectory(_currentProjectFolderName);

                    // Now create the project file
                    Enum.TryParse(projectInfo.ProjectType, out ProjectType projectType);

                    status = CreateProjectFile(projectInfo);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.CreateNewProject Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Builds fresh project info with version "1.0.0" and a new GUID as project id, copying
            /// only the name, type, line spacings and template marker set id from the argument.
            /// </summary>
            private bool CreateProjectFile(ProjectInfo projectInfo)
            {
                bool status = false;

                try
                {
                    // The new id is also published to Globals.ProjectID, which is written into
                    // every .mrkj created afterwards.
                    _projectInfo = new ProjectInfo();
                    _projectInfo.Version = "1.0.0";
                    _projectInfo.ProjectId = System.Guid.NewGuid().ToString();
                    Globals.ProjectID = _projectInfo.ProjectId;
                    _projectInfo.ProjectName = projectInfo.ProjectName;
                    _projectInfo.ProjectType = projectInfo.ProjectType;
                    _projectInfo.HorizontalLinespacing = projectInfo.HorizontalLinespacing;
                    _projectInfo.VerticalLinespacing = projectInfo.VerticalLinespacing;
                    _projectInfo.TemplateMarkerSetId = projectInfo.TemplateMarkerSetId;

                    // A new project starts with no profiles, so the index and profile list are
                    // cleared before the file is written.
                    _profileIndex = 0;
                    _profileList = new ProfileList();

                    // For a project named "Site4" the file is "<project folder>/Site4.proj",
                    // holding the serialized project info.
                    string filePath = Path.Combine(_currentProjectFolderName, projectInfo.ProjectName + ".proj");
                    var jsonString = JsonSerializer.Serialize(_projectInfo);
                    File.WriteAllText(filePath, jsonString);

                    status = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.CreateProjectFile Exception: " + ex.ToString());
                }

                return status;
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
            /// Overwrites the existing .proj with the given info, but the file is found by the name
            /// in the in-memory info, and the in-memory info is not replaced by the argument.
            /// </summary>
            public bool UpdateProjectInfo(ProjectInfo projectInfo)
            {
                bool status = false;

                try
                {
                    // Returns false without writing when the .proj file is missing, for example
                    // before any project is open.
                    string filePath = Path.Combine(_currentProjectFolderName, _projectInfo.ProjectName + ".proj");

                    if (File.Exists(filePath))
                    {
                        string projectString = JsonSerializer.Serialize(projectInfo);
                        File.WriteAllText(filePath, projectString);

                        status = true;
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.UpdateProjectInfo Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Loads "&lt;folder&gt;/&lt;name&gt;.proj" into the in-memory project info and reports
            /// its type; a missing or unreadable file is logged and returns false with type
            /// Undefined.
            /// </summary>
            public bool ReadProjectFile(string projectFolderName, string projectName, out ProjectType projectType)
            {
                bool status = false;
                projectType = ProjectType.Undefined;

                try
                {
                    string filePath = Path.Combine(projectFolderName, projectName + ".proj");

                    string projectString = File.ReadAllText(filePath);
                    // The in-memory info is replaced before the version check, so even a file that
                    // later fails leaves it changed.
                    _projectInfo = System.Text.Json.JsonSerializer.Deserialize<ProjectInfo>(projectString);

                    // A null Version marks the older layout: the text is parsed again as
                    // ProjectInfoV1, given version "1.0.0" and a new project id, and written back
                    // so the next read takes the normal path.
                    if (_projectInfo.Version == null)
                    {
                        // must have incoming version 1 project
                        ProjectInfoV1 v1 = System.Text.Json.JsonSerializer.Deserialize<ProjectInfoV1>(projectString);
                        _projectInfo.Version = "1.0.0";
                        _projectInfo.ProjectId = System.Guid.NewGuid().ToString();
                        _projectInfo.ProjectName = v1.ProjectName;
                        _projectInfo.ProjectType = v1.ProjectType;
                        _projectInfo.VerticalLinespacing = v1.VerticalLinespacing;
                        _projectInfo.HorizontalLinespacing = v1.HorizontalLinespacing;
                        _projectInfo.TemplateMarkerSetId = v1.TemplateMarkerSetId;
                        // Old files without a template marker set id get the same fixed set the
                        // constructor loads.
                        if (String.IsNullOrEmpty(_projectInfo.TemplateMarkerSetId))
                            _projectInfo.TemplateMarkerSetId = "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2";

                        string newProjectString = System.Text.Json.JsonSerializer.Serialize(_projectInfo);
                        File.WriteAllText(filePath, newProjectString);
                    }
                    // Globals.ProjectID is set here too, so markers written after opening carry
                    // this project's id.
                    Enum.TryParse(_projectInfo.ProjectType, out projectType);
                    Globals.ProjectID = _projectInfo.ProjectId;

                    status = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.ReadProjectFile Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Returns full paths of all folders under the projects root, or null if listing fails.
            /// </summary>
            public string[] GetProjects()
            {
                string[] projects = null;

                try
                {
                    projects = Directory.GetDirectories(GetProjectPath());
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.GetProjects Exception: " + ex.ToString());
                }

                return projects;
            }

            /// <summary>
            /// Scans a profile's .rad text file for four labelled values and reports true only when
            /// four matches have been read; the scan stops at that point. Each value is the line
            /// with its label removed, e.g. "SAMPLES: 512" gives 512.
            /// </summary>
            private bool ReadRadFile(string filepath, out float distanceInterval, out float timeInterval, out int lastTrace, out int samples)
            {
                bool haveAllReadItems = false;
                distanceInterval = 0.0f;
                timeInterval = 0.0f;
                lastTrace = 0;
                samples = 0;
                StreamReader inputStream = null;

                try
                {
                    string line;
                    int propertiesRead = 0;

                    inputStream = File.OpenText(filepath);
                    // The out values keep whatever was found so far even when false is returned,
                    // but OpenProject skips the profile in that case.
                    while ((line = inputStream.ReadLine()) != null)
                    {
                        if (line.Contains("TIME INTERVAL: "))
                        {
                            timeInterval = (float)Convert.ToDouble(line.Replace("TIME INTERVAL: ", ""));
                            propertiesRead++;
                        }
                        if (line.Contains("DISTANCE INTERVAL: "))
                        {
                            distanceInterval = (float)Convert.ToDouble(line.Replace("DISTANCE INTERVAL: ", ""));
                            propertiesRead++;
                        }
                        if (line.Contains("LAST TRACE: "))
                        {
                            lastTrace = Convert.ToInt32(line.Replace("LAST TRACE: ", ""));
                            propertiesRead++;
                        }
                        if (line.Contains("SAMPLES: "))
                        {
                            samples = Convert.ToInt32(line.Replace("SAMPLES: ", ""));
                            propertiesRead++;
                        }

                        // Stopping after four matches leaves the rest of the file unread.
                        if (propertiesRead == 4)
                        {
                            haveAllReadItems = true;
                            break;
                        }
                    }
                    inputStream.Close();
                }
                catch (Exception ex)
                {
                    if (inputStream != null)
                        inputStream.Close();

                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.ReadRadFile Exception: " + ex.ToString());
                }

                return haveAllReadItems;
            }

            /// <summary>
            /// Opens a project by folder name: it reads the .proj file, loads its template marker
            /// set, sets the current folder, then rebuilds the profile list from the .rd7 files
            /// found there. Returns false if the folder or project file is missing or any step
            /// throws.
            /// </summary>
            public bool OpenProject(string projectName)
            {
                bool status = false;

                try
                {
                    // The list is cleared first, so a failed open still leaves no profiles from
                    // the previous project.
                    _profileList = new ProfileList();

                    string _projectPath = Path.Combine(GetProjectPath(), projectName);

                    bool existsDir = Directory.Exists(_projectPath);
                    if (!existsDir)
                    {
                        Debug.WriteLine(projectName + " does not exist!");
                        return false;
                    }
                    else
                    {
                        // ReadProjectFile replaces the in-memory project info, so GetProjectType
                        // below reflects the project being opened.
                        if (!ReadProjectFile(_projectPath, projectName, out ProjectType projectType))
                        {
                            Debug.WriteLine(projectName + " project file does not exist!");
                            return false;
                        }

                        // new Guid throws for a null or malformed id, which ends in the catch
                        // below and returns false.
                        SetTemplateMarkerSet(new Guid(_projectInfo.TemplateMarkerSetId));
                        _currentProjectFolderName = _projectPath;

                        string[] files = null;

                        switch (GetProjectType())
                        {
                            case ProjectType.Project2D:
                                // 2D projects use "r" files only; names containing "missed" are
                                // dropped, checked against the full path that GetFiles returns.
                                files = Directory.GetFiles(_currentProjectFolderName, "*_r_*.rd7").Where(f => !f.Contains("missed")).ToArray();
                                foreach (var file in files)
                                {
                                    string f = Path.GetFileName(file);
                                    // Splitting "p_r_0007.rd7" on '_' and '.' gives "p", "r",
                                    // "0007", "rd7", so words[2] parses to 7.
                                    string[] words = f.Split("_.".ToCharArray());
                                    int profileIndex = Convert.ToInt32(words[2]);

                                    // The matching metadata file is the four-digit padded name,
                                    // e.g. index 7 gives "p_r_0007.rad".
                                    string radPath = Path.Combine(_currentProjectFolderName, "p_r_" + String.Format("{0:D4}", profileIndex) + ".rad");

                                    // A profile whose .rad file lacks any of the four values is
                                    // left out of the list.
                                    if(!ReadRadFile(radPath, out float distanceInterval, out float timeInterval, out int lastTrace, out int samples))
                                    {
                                        continue;
                                    }

                                    Profile profile = new Profile
                                    {
                                        profilePath = file,
                                        traceCount = lastTrace,
                                        distanceInterval = distanceInterval,
                                        timeInterval = timeInterval,
                                        samples = samples
                                    };
                                    // Stores the trace count from LAST TRACE with the profile's
                                    // .rd7 path, keyed by its index.
                                    _profileList.verticalLines.Add(profileIndex, profile);
                                }

                                break;
                            case ProjectType.Project3D:
                                // 3D projects keep "v" profiles as vertical lines and "h" profiles
                                // as horizontal lines, each with its own "p_v_" or "p_h_" .rad
                                // file.
                                files = Directory.GetFiles(_currentProjectFolderName, "*_v_*.rd7").Where(f => !f.Contains("missed")).ToArray();
                                foreach (var file in files)
                                {
                                    string f = Path.GetFileName(file);
                                    string[] words = f.Split("_.".ToCharArray());
                                    int profileIndex = Convert.ToInt32(words[2]);

                                    string radPath = Path.Combine(_currentProjectFolderName, "p_v_" + String.Format("{0:D4}", profileIndex) + ".rad");

                                    if (!ReadRadFile(radPath, out float distanceInterval, out float timeInterval, out int lastTrace, out int samples))
                                    {
                                        continue;
                                    }

                                    Profile profile = new Profile
                                    {
                                        profilePath = file,
                                        traceCount = lastTrace,
                                        distanceInterval = distanceInterval,
                                        timeInterval = timeInterval,
                                        samples = samples
                                    };
                                    _profileList.verticalLines.Add(profileIndex, profile);
                                }
                                files = Directory.GetFiles(_currentProjectFolderName, "*_h_*.rd7").Where(f => !f.Contains("missed")).ToArray();
                                foreach (var file in files)
                                {
                                    string f = Path.GetFileName(file);
                                    string[] words = f.Split("_.".ToCharArray());
                                    int profileIndex = Convert.ToInt32(words[2]);

                                    string radPath = Path.Combine(_currentProjectFolderName, "p_h_" + String.Format("{0:D4}", profileIndex) + ".rad");

                                    if (!ReadRadFile(radPath, out float distanceInterval, out float timeInterval, out int lastTrace, out int samples))
                                    {
                                        continue;
                                    }

                                    Profile profile = new Profile
                                    {
                                        profilePath = file,
                                        traceCount = lastTrace,
                                        distanceInterval = distanceInterval,
                                        timeInterval = timeInterval,
                                        samples = samples
                                    };
                                    // Horizontal and vertical indexes are kept in separate
                                    // collections, so the same number can appear in both.
                                    _profileList.horizontalLines.Add(profileIndex, profile);
                                }

                                break;
                        }

                        status = true;
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.OpenProject Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Returns the base path, without extension, for a new profile and records a
            /// placeholder profile under that index. For a 3D project, horizontal, index 12 gives
            /// "&lt;project folder&gt;/p_h_0012"; 2D projects always use "p_r_".
            /// </summary>
            public string GetNewProfileFilename(ProfileDirection direction, int profileIndex)
            {
                string filename = "";

                try
                {
                    // With no project name there is no folder to use, so an empty string comes
                    // back and nothing is recorded.
                    if (_projectInfo.ProjectName == "")
                        return filename;

                    _profileIndex = profileIndex;
                    string _projectPath = Path.Combine(GetProjectPath(), _projectInfo.ProjectName);

                    if (Directory.Exists(_projectPath))
                    {
                        // Placeholder values: zero traces and a 0.1 distance interval until real
                        // data replaces them.
                        var profile = new Profile
                        {
                            traceCount = 0,
                            distanceInterval = 0.1f
                        };

                        // An Undefined project type gives an empty filename, which is also stored
                        // as the current profile path.
                        switch (GetProjectType())
                        {
                            case ProjectType.Undefined:
                                break;
                            case ProjectType.Project2D:
                                filename = Path.Combine(_projectPath, "p_r_" + string.Format("{0:D4}", _profileIndex));
                                _profileList.verticalLines.Add(profileIndex, profile);
                                break;
                            case ProjectType.Project3D:
                                filename = Path.Combine(_projectPath, "p_" + (direction == ProfileDirection.Horizontal ? "h" : "v") +
                                    "_" + string.Format("{0:D4}", _profileIndex));
                                if (direction == ProfileDirection.Horizontal)
                                {
                                    filename = Path.Combine(_projectPath, "p_h_" + string.Format("{0:D4}", _profileIndex));
                                    _profileList.horizontalLines.Add(profileIndex, profile);
                                }
                                else
                                {
                                    filename = Path.Combine(_projectPath, "p_v_" + string.Format("{0:D4}", _profileIndex));
                                    _profileList.verticalLines.Add(profileIndex, profile);
                                }
                                break;
                        }

                        // Kept for GetCurrentProfilePath; the path is built from the projects root
                        // and the in-memory project name.
                        _currentProfilePath = filename;
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.GetNewProfileFilename Exception: " + ex.ToString());
                }

                return filename;
            }

            /// <summary>
            /// Builds the profile's .rd7 path and deletes every file sharing its base name. 2D
            /// projects always use "r"; in 3D, vertical index 5 gives "p_v_0005.rd7".
            /// </summary>
            public bool DeleteProfile(ProfileDirection direction, int profileIndex)
            {
                bool status = true;
                string filename = "";

                try
                {
                    var directoryPath = Path.Combine(GetPublicExternalFolder(), "OBNEVANController", "projects", _projectInfo.ProjectName);
                    // The path is assembled from the public folder and project name rather than
                    // from the current project folder.
                    filename = Path.Combine(directoryPath, "p_" + (GetProjectType() == ProjectType.Project2D ? "r" : direction == ProfileDirection.Horizontal ? "h" : "v") + "_" + string.Format("{0:D4}", profileIndex)) + ".rd7";
                    status = DeleteProfile(filename);

                }
                catch (Exception ex)
                {
                    status = false;
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.DeleteProfile Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Deletes all files whose name matches the given path's name with any extension; each
            /// failure is logged and makes the result false, but the loop carries on with the rest.
            /// </summary>
            public bool DeleteProfile(string profileRd7Path)
            {
                bool status = true;
                string profileFilePathNoExt = Path.GetDirectoryName(profileRd7Path);
                DirectoryInfo dir = new DirectoryInfo(profileFilePathNoExt);
                // For "p_v_0005.rd7" the pattern is "p_v_0005.*", which matches the .rad, .mrk and
                // .mrkj files of that profile as well.
                string profileFilenameStar = Path.GetFileNameWithoutExtension(profileRd7Path) + ".*";

                // An error from listing the folder itself is not caught in this method.
                foreach (FileInfo file in dir.EnumerateFiles(profileFilenameStar))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        status = false;
                        ActorSystem.Log(SEVERITY.Error, "FileSystemService.DeleteProfile(path) Exception: " + ex.ToString());
                    }
                }

                return status;
            }

            /// <summary>
            /// Writes an empty .mrkj for a profile, replacing any existing one, since the JSON
            /// writer deletes the file first.
            /// </summary>
            public bool CreateIndividualMarkerFile(int profileIndex)
            {
                bool status = false;

                try
                {
                    // Marker file names always use the "p_r_" prefix, whatever the project type or
                    // profile direction.
                    string markerJsonFilename = Path.Combine(_currentProjectFolderName, "p_r_" + String.Format("{0:D4}", profileIndex) + ".mrkj");

                    List<Marker> markers = new List<Marker>();

                    status = WriteMarkersToJsonMRKFile(markers, markerJsonFilename);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.CreateIndividualMarkerFile Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Returns the profile's markers, or null when reading fails; an empty list means no
            /// marker file or no markers.
            /// </summary>
            public List<Marker> GetMarkers(int profileIndex)
            {
                List<Marker> markers = new List<Marker>();
                try
                {
                    markers = ReadMarkersFromFile(profileIndex);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.GetMarkers Exception: " + ex.ToString());
                    markers = null;
                }

                return markers;
            }

            /// <summary>
            /// Migrates a .mrk file to .mrkj: markers come from the existing .mrkj when there is
            /// one, else from the .mrk; the .mrk is then renamed to "&lt;name&gt;.bkup" and the
            /// markers written as JSON. Any failure returns false without logging.
            /// </summary>
            public bool ConvertMarkerFileToMarkerJson(string markerFilename)
            {
                bool status = false;

                try
                {
                    // Replace changes every ".mrk" in the path, e.g. "p_r_0003.mrk" becomes
                    // "p_r_0003.mrkj".
                    string newMarkerFilename = markerFilename.Replace(".mrk", ".mrkj");
                    List<Marker> markers = null;
                    if (!File.Exists(newMarkerFilename))
                    {
                        markers = ReadMarkersFromMRKFile(markerFilename);
                        if (markers == null)
                            throw new Exception("ReadMarkersFromMRKFile failed for " + markerFilename);
                    }
                    else
                    {
                        markers = ReadMarkersFromJsonMRKFile(newMarkerFilename);
                        if (markers == null)
                            throw new Exception("ReadMarkersFromJsonMRKFile failed for " + markerFilename);
                    }

                    // An earlier backup is deleted first because File.Move fails when the target
                    // exists.
                    string backupfile = markerFilename + ".bkup";

                    if (File.Exists(backupfile))
                        File.Delete(backupfile);
                    // The original is moved before the JSON is written, so a failed write leaves
                    // only the backup and any earlier .mrkj.
                    File.Move(markerFilename, backupfile);

                    status = WriteMarkersToJsonMRKFile(markers, newMarkerFilename);
                }
                catch (Exception) { }

                return status;
            }

            /// <summary>
            /// Read, append, sort by trace, write back; the whole file is rewritten on every call.
            /// </summary>
            public bool AddMarker(Marker marker, int profileIndex)
            {
                bool status = false;

                try
                {
                    List<Marker> AllMarkers = ReadMarkersFromFile(profileIndex);
                    AllMarkers.Add(marker);
                    // OrderBy is stable, so markers on the same trace keep their previous order
                    // with the new one last.
                    List<Marker> gotAllMarkers = AllMarkers.OrderBy(o => o.Trace).ToList();

                    status = WriteMarkersToFile(gotAllMarkers, profileIndex);
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.AddMarker Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Removes every marker whose Id equals markerName, so duplicates all go; nothing is
            /// written when none matches, and the result is false.
            /// </summary>
            public bool DeleteMarker(string markerName, int profileIndex)
            {
                bool status = false;

                try
                {
                    List<Marker> AllMarkers = ReadMarkersFromFile(profileIndex);
                    List<Marker> NewMarkers = new List<Marker>();

                    // A null list from ReadMarkersFromFile makes AllMarkers.Count throw, which the
                    // catch turns into false.
                    for (var i = 0; i < AllMarkers.Count; ++i)
                    {
                        var marker = AllMarkers[i];
                        if (marker.Id == markerName)
                        {
                            status = true;
                        }
                        else
                        {
                            NewMarkers.Add(marker);
                        }
                    }

                    // Only a match triggers a rewrite, keeping the files untouched for an unknown
                    // name.
                    if (status == true)
                    {
                        List<Marker> gotNewMarkers = NewMarkers.OrderBy(o => o.Trace).ToList();
                        status = WriteMarkersToFile(gotNewMarkers, profileIndex);
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.DeleteMarker Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Replaces the file's marker that has the same Id with the given marker, optionally
            /// renaming it to newId, then rewrites both marker files sorted by trace; surface
            /// markers also get their Sample reset to zero.
            /// </summary>
            public bool UpdateMarker(Marker marker, string newId, int profileIndex)
            {
                bool status = false;

                try
                {
                    List<Marker> AllMarkers = ReadMarkersFromFile(profileIndex);
                    List<Marker> NewMarkers = new List<Marker>();

                    for (var i = 0; i < AllMarkers.Count; ++i)
                    {
                        var oldMarker = AllMarkers[i];

                        // Surface markers are kept at sample zero, as ReadMarkersFromFile also
                        // enforces.
                        if (oldMarker.MarkerOrigin == MarkerOriginType.SURFACE.ToString())
                        {
                            oldMarker.Sample = 0;
                        }

                        if (oldMarker.Id == marker.Id)
                        {
                            // A rename only goes ahead when no marker in the file already uses
                            // newId; otherwise the old entry is dropped from the new list and
                            // status stays false, so nothing is written unless another match
                            // succeeded.
                            if (!String.IsNullOrEmpty(newId))
                            {
                                Marker findOldMarker = AllMarkers.Where(s => s.Id == newId).FirstOrDefault();

                                if (findOldMarker == null)
                                {
                                    marker.Id = newId;
                                    NewMarkers.Add(marker);
                                    status = true;
                                }

                            }
                            else
                            {
                                NewMarkers.Add(marker);
                                status = true;
                            }
                        }
                        else
                        {
                            NewMarkers.Add(oldMarker);
                        }
                    }

                    if (status == true)
                    {
                        List<Marker> gotNewMarkers = NewMarkers.OrderBy(o => o.Trace).ToList();
                        status = WriteMarkersToFile(gotNewMarkers, profileIndex);
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.UpdateMarker Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Loads a profile's markers and normalises them: the .mrkj is read when present, else
            /// the .mrk, surface markers get Sample 0, and missing file ids are filled in. Returns
            /// null on any error.
            /// </summary>
            private List<Marker> ReadMarkersFromFile(int profileIndex)
            {
                List<Marker> markers = new List<Marker>();

                try
                {
                    // Both names share the "p_r_" prefix and four-digit index, e.g. index 3 gives
                    // "p_r_0003.mrk" and "p_r_0003.mrkj".
                    string markerFilename = Path.Combine(_currentProjectFolderName, "p_r_" + String.Format("{0:D4}", profileIndex) + ".mrk");
                    string markerJsonFilename = Path.Combine(_currentProjectFolderName, "p_r_" + String.Format("{0:D4}", profileIndex) + ".mrkj");
                    // A null from either reader makes the Any call below throw, which is caught
                    // and returns null.
                    if (!File.Exists(markerJsonFilename))
                        markers = ReadMarkersFromMRKFile(markerFilename);
                    else
                        markers = ReadMarkersFromJsonMRKFile(markerJsonFilename);

                    // Only surface-origin markers are reset; other markers keep their sample.
                    if (markers.Any(x => x.MarkerOrigin == MarkerOriginType.SURFACE.ToString() && x.Sample != 0))
                    {
                        // some surface markers may be erroneously non-zero
                        foreach (var marker in markers)
                        {
                            if (marker.MarkerOrigin == MarkerOriginType.SURFACE.ToString())
                                marker.Sample = 0;
                        }
                    }

                    // If any marker has an empty file id, all surface and user-object markers are
                    // renumbered in list order: surface, object, surface gives S1, O1, S2. Markers
                    // of other origins keep their ids.
                    if (markers.Any(x => x.MrkFileId == ""))
                    {
                        int surfIndex = 1;
                        int objIndex = 1;
                        foreach (var marker in markers)
                        {
                            if (marker.MarkerOrigin == MarkerOriginType.SURFACE.ToString())
                            {
                                marker.MrkFileId = string.Format("{0}{1}", "S", surfIndex++);
                            }
                            if (marker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
                            {
                                marker.MrkFileId = string.Format("{0}{1}", "O", objIndex++);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {

                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.ReadMarkersFromFile Exception: " + ex.ToString());
                    markers = null;
                }

                return markers;
            }

            /// <summary>
            /// Parses the tab-separated .mrk format: the first line is a header and is skipped, and
            /// each later line with at least three fields gives one marker of trace, sample and
            /// tag. A missing file gives an empty list; a bad number gives null.
            /// </summary>
            private List<Marker> ReadMarkersFromMRKFile(string markerFilename)
            {
                List<Marker> markers = new List<Marker>();

                try
                {
                    if (!File.Exists(markerFilename))
                        return markers;

                    // New markers take their name, colour and type id from the set's "UNDEFINED"
                    // entry, matched case-insensitively; a set without one makes the lines below
                    // throw and the method return null.
                    var undefinedTemplateMarker = _currentTemplateMarkerSet.TemplateMarkerTypes.Where(s => s.Name.ToUpper() == "UNDEFINED").FirstOrDefault();

                    string[] lines = File.ReadAllLines(markerFilename);

                    // Starting at 1 skips the header line that WriteMarkersToMRKFile writes first.
                    for (int i = 1; i < lines.Length; ++i)
                    {
                        var splitMarker = lines[i].Split("\t".ToCharArray());

                        // Lines with fewer than three fields, such as blank lines, are ignored.
                        if (splitMarker.Count() > 2)
                        {
                            Marker marker = new Marker();
                            marker.Trace = Convert.ToInt32(splitMarker[0]);
                            marker.Sample = Convert.ToInt32(splitMarker[1]);
                            var tag = Convert.ToInt32(splitMarker[2]);

                            // Only tag 104 gives a surface marker; 200 and every other tag give a
                            // marker-file user object.
                            switch (tag)
                            {
                                case 200:
                                default:
                                    // Object marker (Tag 200 is an intentional Tag Id for a "User object" marker)
                                    marker.MarkerOrigin = MarkerOriginType.MARKERFILE_USER_OBJECT.ToString();
                                    break;
                                case 104:
                                    // Surface marker (Tag 104 is a system Tag Id for a Surface marker)
                                    marker.MarkerOrigin = MarkerOriginType.SURFACE.ToString();
                                    break;
                            }
                            // MrkFileId takes the fourth field (empty when a line has three), and a
                            // marker's Id starts out equal to its file id.
                            marker.MrkFileId = string.Format("{0}", splitMarker.Count() > 3 ? splitMarker[3] : "");
                            marker.Id = marker.MrkFileId;
                            marker.MarkerShape = MarkerShapeType.SQUARE.ToString();
                            marker.TemplateMarkerName = undefinedTemplateMarker.Name;
                            marker.Color = undefinedTemplateMarker.Color;
                            marker.TemplateMarkerTypeId = undefinedTemplateMarker.ObjectID.ToString();
                            marker.ObjectId = System.Guid.NewGuid().ToString();
                            // Timestamp is UTC in sortable format with a "Z" added, e.g.
                            // "2020-01-02T03:04:05Z".
                            marker.Modified = System.DateTime.UtcNow.ToString("s") + "Z";

                            markers.Add(marker);
                        }
                    }
                }
                catch (Exception ex)
                {

                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.ReadMarkersFromMRKFile Exception: " + ex.ToString());
                    markers = null;
                }

                return markers;
            }

            /// <summary>
            /// Reads a .mrkj file, supporting format versions "1.0.0" and "1.1.0"; any other
            /// version, or a parse error, is logged and returns null.
            /// </summary>
            private List<Marker> ReadMarkersFromJsonMRKFile(string markerFilename)
            {
                List<Marker> markers = new List<Marker>();

                try
                {
                    string jsonString = File.ReadAllText(markerFilename);
                    MarkerArray markerArray = System.Text.Json.JsonSerializer.Deserialize<MarkerArray>(jsonString);
                    // The file is parsed once as the current MarkerArray only to read its version,
                    // then handled per version.
                    switch (markerArray.version)
                    {
                        case "1.0.0":
                            // Version 1.0.0 uses its own layout, with the set id in "markerset".
                            MarkerArrayV1 markerV1 = System.Text.Json.JsonSerializer.Deserialize<MarkerArrayV1>(jsonString);
                            Guid markerSetId_GUID = new Guid(markerV1.markerset);
                            if (markerSetId_GUID != _currentTemplateMarkerSet.ObjectID)
                            {
                                _currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet(markerSetId_GUID);
                            }
                            MarkerArray newMarkerArray = new MarkerArray();
                            newMarkerArray.version = "1.1.0";
                            newMarkerArray.templateMarkerSetId = markerV1.markerset;
                            foreach (var markerV1Copy in markerV1.markers)
                            {
                                // Each old marker is converted with the first template marker type
                                // of the set now current.
                                var newMarker = Marker.CopyMarker(markerV1Copy, _currentTemplateMarkerSet.TemplateMarkerTypes[0]);
                                markers.Add(newMarker);
                            }
                            break;
                        // Version 1.1.0 is the current layout, so its markers are used as stored.
                        case "1.1.0":
                            Guid markerSetId = new Guid(markerArray.templateMarkerSetId);
                            // Reading a file whose set differs from the current one switches the
                            // service to that set, which later writes then stamp into every .mrkj.
                            if (markerSetId != _currentTemplateMarkerSet.ObjectID)
                            {
                                _currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet(markerSetId);
                            }
                            markers = markerArray.markers.ToList();
                            break;
                        default:
                            throw new Exception("Unsupported mrkj version: " + markerArray.version);
                    }
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.ReadMarkersFromJsonMRKFile Exception: " + ex.ToString());
                    markers = null;
                }

                return markers;
            }

            /// <summary>
            /// Writes the markers to the profile's .mrkj and, only if a .mrk already exists,
            /// rewrites that too; true needs both writes to succeed, with a missing .mrk counting
            /// as success.
            /// </summary>
            private bool WriteMarkersToFile(List<Marker> markers, int profileIndex)
            {
                bool status = false;

                try
                {
                    string markerFilename = Path.Combine(_currentProjectFolderName, "p_r_" + String.Format("{0:D4}", profileIndex) + ".mrk");
                    string markerJsonFilename = Path.Combine(_currentProjectFolderName, "p_r_" + String.Format("{0:D4}", profileIndex) + ".mrkj");
                    bool mrkWritten = true;
                    if (File.Exists(markerFilename))
                        mrkWritten = WriteMarkersToMRKFile(markers, markerFilename);
                    status = WriteMarkersToJsonMRKFile(markers, markerJsonFilename) && mrkWritten;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.WriteMarkersToFile Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Writes the .mrk format: a "HEADER VERSION:101" line, then one tab-separated line per
            /// marker of trace, sample, tag and file id.
            /// </summary>
            private bool WriteMarkersToMRKFile(List<Marker> markers, string markerFilename)
            {
                bool status = false;

                try
                {
                    List<string> lines = new List<string>();
                    lines.Add("HEADER VERSION:101\r");
                    for (var i = 0; i < markers.Count; ++i)
                    {
                        var marker = markers[i];
                        // Tag 200 is written only for the USER_OBJECT origin; every other origin,
                        // including marker-file user objects, is written as 104.
                        var tag = marker.MarkerOrigin == MarkerOriginType.USER_OBJECT.ToString() ? 200.ToString() : 104.ToString();
                        // Each line ends in "\r" and WriteAllLines adds the platform newline after
                        // it; a surface marker at trace 12 gives "12\t0\t104\tS1\r".
                        var line = ((int)marker.Trace).ToString() + "\t" + ((int)marker.Sample).ToString() + "\t" + tag + "\t" + marker.MrkFileId + "\r";
                        lines.Add(line);
                    }

                    // The old file is deleted before writing; File.Delete does not fail when the
                    // file is absent.
                    File.Delete(markerFilename);
                    File.WriteAllLines(markerFilename, lines);

                    status = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.WriteMarkersToMRKFile Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// Serialises the markers as a version "1.1.0" MarkerArray; the ids come from Globals
            /// and the set id from the current template marker set.
            /// </summary>
            private bool WriteMarkersToJsonMRKFile(List<Marker> markers, string markerJsonFilename)
            {
                bool status = false;

                try
                {
                    MarkerArray newMarkerArray = new MarkerArray
                    {
                        version = "1.1.0",
                        projectId = Globals.ProjectID,
                        profileId = Globals.ProfileID,
                        markers = markers.ToArray(),
                        templateMarkerSetId = _currentTemplateMarkerSet.ObjectID.ToString()
                    };
                    string jsonString = System.Text.Json.JsonSerializer.Serialize(newMarkerArray);
                    // Deleting first leaves no file if the write then fails.
                    File.Delete(markerJsonFilename);
                    File.WriteAllText(markerJsonFilename, jsonString);

                    status = true;
                }
                catch (Exception ex)
                {
                    ActorSystem.Log(SEVERITY.Error, "FileSystemService.WriteMarkersToJsonMRKFile Exception: " + ex.ToString());
                }

                return status;
            }

            /// <summary>
            /// The caller owns the returned reader and must dispose it.
            /// </summary>
            public StreamReader GetStreamReader(string filename)
            {
                return new StreamReader(filename);
            }

            public StreamWriter GetStreamWriter(string filename)
            {
                return new StreamWriter(filename);
            }

            /// <summary>
            /// FileMode.Create makes a new file or truncates an existing one; the caller must
            /// dispose the writer.
            /// </summary>
            public BinaryWriter GetBinaryWriter(string filename)
            {
                return new BinaryWriter(File.Open(filename, FileMode.Create));
            }
        }

        /// <summary>
        /// The single shared instance; it stays null until the first constructor call succeeds.
        /// </summary>
        static private FileSystemServiceInstance _instance = null;
        static private object _instanceLock = new object();
        /// <summary>
        /// Set when construction starts and cleared only if it throws.
        /// </summary>
        static private bool _instanceInProgress = false;

        /// <summary>
        /// Builds the shared instance on the first call; later objects only reuse it.
        /// </summary>
        public FileSystemService()
        {
            lock (_instanceLock)
            {
                // A C# lock can be re-entered by the same thread, so if building the instance
                // creates another FileSystemService on that thread, this flag, not the lock, stops
                // a second build.
                if (null == _instance && false == _instanceInProgress)
                {
                    _instanceInProgress = true; // prevent circularity
                    try
                    { _instance = new FileSystemServiceInstance(); }
                    catch { _instanceInProgress = false; }
                }
            }
        }

        /// <summary>
        /// Every member below forwards to the shared instance, so it needs the constructor to have
        /// built that instance.
        /// </summary>
        public string[] GetProjects() => _instance.GetProjects();
        public bool ProjectExists(ProjectInfo projectInfo) => _instance.ProjectExists(projectInfo);
        public bool CreateNewProject(ProjectInfo projectInfo) => _instance.CreateNewProject(projectInfo);
        public bool OpenProject(string projectName) => _instance.OpenProject(projectName);
        public string GetNewProfileFilename(ProfileDirection direction, int profileIndex) => _instance.GetNewProfileFilename(direction, profileIndex);
        public bool DeleteProfile(ProfileDirection direction, int profileIndex) => _instance.DeleteProfile(direction, profileIndex);
        public bool DeleteProfile(string profileRd7Path) => _instance.DeleteProfile(profileRd7Path);
        public BinaryWriter GetBinaryWriter(string filename) => _instance.GetBinaryWriter(filename);
        public string GetPublicExternalFolder() => _instance.GetPublicExternalFolder();

        public StreamReader GetStreamReader(string filename) => _instance.GetStreamReader(filename);
        public StreamWriter GetStreamWriter(string filename) => _instance.GetStreamWriter(filename);
        public string GetProjectId() => _instance.GetProjectId();
        public string GetProjectName() => _instance.GetProjectName();
        public string GetCurrentProjectPath() => _instance.GetCurrentProjectPath();
        public string GetCurrentProfilePath() => _instance.GetCurrentProfilePath();
        public ProjectType GetProjectType() => _instance.GetProjectType();
        public void SetProjectTypeUndefined() => _instance.SetProjectTypeUndefined();
        public ProfileList GetProfileList() => _instance.GetProfileList();
        public ProjectInfo GetProjectInfo() => _instance.GetProjectInfo();

        public bool UpdateProjectInfo(ProjectInfo projectInfo) => _instance.UpdateProjectInfo(projectInfo);

        public List<Marker> GetMarkers(int profileIndex) => _instance.GetMarkers(profileIndex);
        public bool ConvertMarkerFileToMarkerJson(string markerFilename) => _instance.ConvertMarkerFileToMarkerJson(markerFilename);

        public bool AddMarker(Marker marker, int profileIndex) => _instance.AddMarker(marker, profileIndex);
        public bool DeleteMarker(string markerName, int profileIndex) => _instance.DeleteMarker(markerName, profileIndex);
        public bool UpdateMarker(Marker marker, string newId, int profileIndex) => _instance.UpdateMarker(marker, newId, profileIndex);
        public bool CreateIndividualMarkerFile(int profileIndex) => _instance.CreateIndividualMarkerFile(profileIndex);

        public bool SetCurrentTemplateMarkerSet(int templateMarkerSetID) => _instance.SetCurrentTemplateMarkerSet(templateMarkerSetID);
        public TemplateMarkerSet GetCurrentTemplateMarkerSet() => _instance.GetCurrentTemplateMarkerSet();
    }
}
