// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// Clipboard; the host has none, so the text is printed.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        public static Task SetTextAsync(string text)
        {
            Console.WriteLine($"[clipboard] {text}");
            return Task.CompletedTask;
        }
    }
}
