#nullable enable

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to the filesystem for use from the business logic layer
    /// </summary>
    public interface IFsHandler
    {
        /// <summary>
        /// Root folder for the app's files.
        /// </summary>
        string GetPublicExternalFolder();
    }
}
