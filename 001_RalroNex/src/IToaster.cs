namespace RalroNex
{
    // ReSharper disable once IdentifierTypo
    public interface IToaster
    {
        /// <summary>
        /// Same notice in two display lengths; implementations decide the actual duration.
        /// </summary>
        void LongAlert(string message);
        void ShortAlert(string message);
    }
}
