// Stand-in for the RommanSabbir.AnimationXLib package (not served here): view animations. No
// window is drawn on these machines, so an animation only leaves the view as it would end: a
// fade-in or an attention effect leaves it visible, a fade-out leaves it transparent.
using Android.Views;

namespace RommanSabbir.AnimationXLib
{
    public static class AnimationX
    {
        public static void AnimationXFade(this View view, string animType, long duration = 800)
        {
            view.Alpha = animType != null && animType.Contains("OUT") ? 0 : 1;
        }

        public static void AnimationXAttention(this View view, string animType, long duration = 800)
        {
            view.Alpha = 1;
        }
    }
}
