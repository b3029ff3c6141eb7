// Stand-in for the SkiaSharp.Extended.Iconify.FontAwesome package (not served here): no icon font
// ships here, so the "fa" prefix is registered with the default typeface.
namespace SkiaSharp.Extended.Iconify
{
    public static class FontAwesomeExtensions
    {
        public static void AddFontAwesome(this SKTextRunLookup lookup)
        {
            lookup.AddFont("fa", SKTypeface.Default);
        }
    }
}
