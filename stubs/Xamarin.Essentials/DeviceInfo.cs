// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// DeviceInfo, describing the host as a virtual Android tablet.
using System;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Fixed values describe a virtual Android 11 tablet; only Name reads the host.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Model => "RalroNex host";

        public static string Manufacturer => "none";

        public static string Name => Environment.MachineName;

        // Android's release string, e.g. "11".
        public static string VersionString => "11";

        public static Version Version => new Version(int.Parse(VersionString), 0);

        public static DevicePlatform Platform => DevicePlatform.Android;

        public static DeviceIdiom Idiom => DeviceIdiom.Tablet;

        public static DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>
    /// Unlike Essentials, no == operator is defined.
    /// </summary>
    public readonly struct DevicePlatform
    {
        readonly string _name;

        DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => _name ?? string.Empty;
    }

    public readonly struct DeviceIdiom
    {
        readonly string _name;

        DeviceIdiom(string name)
        {
            _name = name;
        }

        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");

        public override string ToString() => _name ?? string.Empty;
    }

    public enum DeviceType
    {
        Unknown = 0,
        Physical = 1,
        Virtual = 2
    }
}
