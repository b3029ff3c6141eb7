#nullable enable

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to functions that would like to notfy the user that something has happened
    /// </summary>
    public interface IToaster
    {
        /// <summary>
        /// Long and short differ only in how long the message is shown.
        /// </summary>
        void LongAlert(string message);
        void ShortAlert(string message);
    }
}
