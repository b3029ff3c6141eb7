#nullable enable

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Interface for accessing the version number of the application
    /// </summary>
    public interface IAppVersion
    {
        /// <summary>
        /// Get the version identifier of the App
        /// </summary>
        /// <returns>Version string (major,minor,revision)</returns>
        string GetVersion();
    }
}
