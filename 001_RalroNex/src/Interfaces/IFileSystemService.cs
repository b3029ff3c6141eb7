/*
 * Declares the storage operations the app relies on: stream access to named files, listing,
 * creating and opening projects, locating and deleting profiles, editing markers per profile
 * index, and choosing a template marker set. Members such as GetProjectName, GetProfileList and
 * GetCurrentTemplateMarkerSet take no project argument, so they answer from state the
 * implementation holds.
 */
using RalroNex.Models;
using RalroNex.Models.Enums;
using System.Collections.Generic;
using System.IO;

namespace RalroNex.Interfaces
{
    public interface IFileSystemService
    {
        string GetPublicExternalFolder();

        StreamReader GetStreamReader(string filename);

        StreamWriter GetStreamWriter(string filename);

        BinaryWriter GetBinaryWriter(string filename);

        string[] GetProjects();

        bool ProjectExists(ProjectInfo projectInfo);

        bool CreateNewProject(ProjectInfo projectInfo);

        string GetNewProfileFilename(ProfileDirection direction, int profileIndex);

        /// <summary>
        /// A profile can be deleted by direction plus index, as here, or by a file path through the
        /// next overload.
        /// </summary>
        bool DeleteProfile(ProfileDirection direction, int profileIndex);

        bool DeleteProfile(string profileRd7Path);

        bool OpenProject(string projectName);

        string GetProjectId();

        string GetProjectName();

        string GetCurrentProjectPath();

        string GetCurrentProfilePath();

        void SetProjectTypeUndefined();

        ProjectType GetProjectType();

        ProfileList GetProfileList();

        ProjectInfo GetProjectInfo();

        bool UpdateProjectInfo(ProjectInfo projectInfo);

        /// <summary>
        /// Markers are read, added, deleted and updated per profile index, and deletion finds a
        /// marker by its name.
        /// </summary>
        List<Marker> GetMarkers(int profileIndex);

        bool AddMarker(Marker marker, int profileIndex);

        bool ConvertMarkerFileToMarkerJson(string markerFilename);

        bool DeleteMarker(string markerName, int profileIndex);

        bool UpdateMarker(Marker marker, string newId, int profileIndex);

        bool CreateIndividualMarkerFile(int profileIndex);

        TemplateMarkerSet GetCurrentTemplateMarkerSet();

        bool SetCurrentTemplateMarkerSet(int templateMarkerSetID);
    }
}
