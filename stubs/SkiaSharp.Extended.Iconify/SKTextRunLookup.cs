// Stand-in for SkiaSharp.Extended.Iconify.SKTextRunLookup (package not served here): the registry
// of icon fonts by prefix.
using System.Collections.Generic;

namespace SkiaSharp.Extended.Iconify
{
    public sealed class SKTextRunLookup
    {
        readonly Dictionary<string, SKTypeface> _fonts = new Dictionary<string, SKTypeface>();

        public static SKTextRunLookup Instance { get; } = new SKTextRunLookup();

        internal void AddFont(string prefix, SKTypeface typeface)
        {
            lock (_fonts)
                _fonts[prefix] = typeface;
        }
    }
}
