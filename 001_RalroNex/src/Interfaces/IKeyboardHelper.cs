#nullable enable

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to functions that would like to manipulate the keyboard
    /// </summary>
    public interface IKeyboardHelper
    {
        /// <summary>
        /// Hides and shows the on-screen keyboard.
        /// </summary>
        void HideKeyboard();
        void ShowKeyboard();
    }
}
