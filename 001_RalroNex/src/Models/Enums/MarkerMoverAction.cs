#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// MarkerMoverAction. These status codes have been chosen to reflect
    /// the state of the return value of MessageBoxResult, so that so we
    /// can avoid having to rewrite the code using this enum.
    /// </summary>
    public enum MarkerMoverAction
    {
        /// <summary>
        /// The values match the MessageBoxResult codes, so do not renumber them.
        /// </summary>
        Ok = 0,
        Cancel = 1,
        Direction = 2,
        None = 3
    }
}
