#nullable enable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using RalroNex.Models;
using RalroNex.Models.Enums;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Interface to provide access to the projects on the file system
    /// </summary>
    public interface IProjectService
    {
        /// <summary>
        /// Get the Folder where the OBNEVAN Controller assets are held
        /// </summary>
        /// <returns>path to public external folder</returns>
        string GetPublicExternalFolder();

        /// <summary>
        /// Lists summaries of all projects found in the public folder.
        /// </summary>
        List<ProjectInfo> GetProjectInfoList();

        /// <summary>
        /// Get the folder names of already created projects
        /// </summary>
        /// <returns>list with project names</returns>
        string[] GetProjects();

        /// <summary>
        /// Annotation files of the current project.
        /// </summary>
        List<AnnotationFile> GetProjectAnnotationFiles();

        /// <summary>
        /// Last surface ID
        /// </summary>
        int LastSurfaceMarkerId { get; set; }

        /// <summary>
        /// Last object ID
        /// </summary>
        int LastObjectMarkerId { get; set; }

        /// <summary>
        /// Checks only whether the project folder already exists.
        /// </summary>
        bool ProjectExists(ProjectInfo projectInfo);

        /// <summary>
        /// Create a new project folder with required files and subfolders
        /// </summary>
        /// <param name="projectInfo">project details</param>
        /// <returns>true or false</returns>
        bool CreateNewProject(ProjectInfo projectInfo);

        /// <summary>
        /// These return false when the change could not be written.
        /// </summary>
        bool AddProjectAnnotationFile(AnnotationFile annotationFile);

        bool RemoveProjectAnnotationFile(AnnotationFile annotationFile);

        /// <summary>
        /// Get new random profile file name
        /// </summary>
        /// <returns>profile file name</returns>
        string GetNewProfileFilename(ProfileDirection direction, int profileIndex);

        /// <summary>
        /// Remove existing profile file and accomanying gps and txp files
        /// </summary>
        void DeleteProfile(ProfileDirection direction, int profileIndex);

        /// <summary>
        /// delete a profile
        /// </summary>
        /// <param name="profileRd7Path">path to the profile file</param>
        void DeleteProfile(string profileRd7Path);

        /// <summary>
        /// Set current project
        /// </summary>
        /// <param name="projectName">name of the project</param>
        /// <returns>true or false depending on the success</returns>
        bool OpenProject(string projectName);

        /// <summary>
        /// Returns false when the project could not be removed.
        /// </summary>
        bool DeleteProject(string projectName);

        /// <summary>
        /// Get project ID of the current project
        /// </summary>
        /// <returns>project ID</returns>
        string GetProjectId();

        /// <summary>
        /// The project name
        /// </summary>
        /// <returns>Project name</returns>
        string GetProjectName();

        /// <summary>
        /// The project path
        /// </summary>
        /// <returns>Current project path</returns>
        string GetCurrentProjectPath();

        /// <summary>
        /// The project path
        /// </summary>
        /// <returns>Current project path</returns>
        string GetCurrentProjectPathReadable();

        /// <summary>
        /// Null when no profile is selected.
        /// </summary>
        string? GetCurrentProfilePath();

        /// <summary>
        /// Clears the type so the next project sets it again.
        /// </summary>
        void SetProjectTypeUndefined();

        /// <summary>
        /// Get the current project's type
        /// </summary>
        ProjectType GetProjectType();

        /// <summary>
        /// Get all of the information that major(?) sources want to know about a project.
        /// This also gets a sampling of information about each profile in that project
        /// </summary>
        /// <param name="projectFolderName">the unitless project name as it appears on the file system</param>
        /// <param name="projectInfo">an output object defined in RalroNex.Models.ProjectInfo</param>
        /// <returns>success or failure</returns>
        bool ParseProjectInfo(string projectFolderName, bool parseProfiles, out ProjectInfo? projectInfo);

        /// <summary>
        /// Writes the given info back to the project.
        /// </summary>
        bool UpdateProjectInfo(ProjectInfo projectInfo);

        /// <summary>
        /// Returns the path of the saved file.
        /// </summary>
        string SaveAsBinaryFile(string filename, byte[] buffer);

        /// <summary>
        /// Markers are kept per profile index.
        /// </summary>
        List<Marker> GetMarkers(int profileIndex);

        bool AddMarker(Marker marker, int profileIndex);

        bool DeleteMarker(string markerName, int profileIndex);

        /// <summary>
        /// Converts between the legacy marker file and the JSON format in both directions.
        /// </summary>
        bool ConvertMarkerFileToMarkerJson(string markerFilename);

        bool ConvertMarkerJsonFileToMarker(string markerJsonFilename);

        bool UpdateMarker(Marker marker, int profileIndex);

        bool CreateIndividualMarkerFile(int profileIndex);

        /// <summary>
        /// Null when no template set has been chosen.
        /// </summary>
        TemplateMarkerSet? GetCurrentTemplateMarkerSet();

        bool SetCurrentTemplateMarkerSet(int templateMarkerSetID);

        ProjectInfo? GetCurrentProject();

        /// <summary>
        /// Null until SetCurrentProfile succeeds.
        /// </summary>
        ProfileInfo? CurrentProfile { get; }

        bool SetCurrentProfile(string profileName);

        /// <summary>
        /// Adds a profile that records the antenna settings and PPS use.
        /// </summary>
        void AddNewProfile(
            Guid id,
            ProfileDirection profileDirection,
            Services.Cu4ComLib.AntennaProp antennaProp,
            bool ppsUsed);

        /// <summary>
        /// Get the number of the last profile in a project for current drection
        /// </summary>
        /// <param name="profileDirection">the direction</param>
        /// <returns>number of the last profile</returns>
        int GetLastProfileNumber(ProfileDirection profileDirection);

        /// <summary>
        /// Reloads the current project from disk.
        /// </summary>
        Task ReloadCurrentProjectAsync();

        /// <summary>
        /// isPps marks times taken from the PPS signal.
        /// </summary>
        void AddTraceTimeData(uint traceNr, DateTime anntennaTraceTime, bool isPps = false);
        /// <summary>
        /// fakePosition flags positions that were not measured.
        /// </summary>
        void AddPositionData(PositionData posData, bool fakePosition = false);

        /// <summary>
        /// At most count names are returned.
        /// </summary>
        string[] GetLatestProjects(int count);
    }
}
