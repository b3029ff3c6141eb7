// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// Vibration, printed since the host has no motor.
using System;

namespace Xamarin.Essentials
{
    public static class Vibration
    {
        public static void Vibrate(double duration)
        {
            Console.WriteLine($"[vibrate] {duration} ms");
        }
    }
}
