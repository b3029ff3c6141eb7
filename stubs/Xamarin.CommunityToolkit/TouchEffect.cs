// Stand-in for Xamarin.CommunityToolkit.Effects.TouchEffect (toolkit package not served here): the
// attached LongPressCommand property; detecting the long press is the platform's part.
using System.Windows.Input;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Effects
{
    public static class TouchEffect
    {
        public static readonly BindableProperty LongPressCommandProperty =
            BindableProperty.CreateAttached("LongPressCommand", typeof(ICommand), typeof(TouchEffect), null);
    }
}
