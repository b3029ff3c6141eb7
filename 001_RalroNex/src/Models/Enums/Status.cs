#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// Supported System Status(es)
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// NotInitialized is 0, so it is the default state.
        /// </summary>
        NotInitialized,
        Idle,
        Measuring,
        Pending
    }

}
