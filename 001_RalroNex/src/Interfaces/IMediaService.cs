#nullable enable

using System.Threading.Tasks;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to media functions
    /// </summary>
    public interface IMediaService
    {
        void FlashView();
        void FadeView();
        /// <summary>
        /// Returns the encoded image bytes.
        /// </summary>
        Task<byte[]> CaptureScreenshotAsync();
    }
}
