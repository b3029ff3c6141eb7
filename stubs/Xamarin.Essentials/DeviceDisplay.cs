// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// DeviceDisplay, a 1920 x 1200 landscape tablet screen at 240 dpi (density 1.5).
namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1920, 1200, 1.5);
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        // In pixels.
        public double Width { get; }

        public double Height { get; }

        public double Density { get; }
    }
}
