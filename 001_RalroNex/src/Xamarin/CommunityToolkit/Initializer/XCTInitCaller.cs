using Xamarin.CommunityToolkit.Helpers;

namespace Xamarin.CommunityToolkit.Initializer
{
    /// <summary>
    /// Helper to call the Initter
    /// </summary>
    internal sealed class XCTInitCaller
    {
        /// <summary>
        /// Must run before any page that uses toolkit views or converters is built.
        /// </summary>
        public void CallInit()
        {
            //Call to manual initalization to ensure that all assets for the CommunityToolkit are loaded
            XCT.Init();
        }
    }
}
