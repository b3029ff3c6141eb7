/*
 * Five marker shapes; MarkerShapeTypeToFontConverter maps each one to an icon glyph.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    public enum MarkerShapeType
    {
        SQUARE,
        CIRCLE,
        DISK,
        PLUS,
        TRIANGLE
    }
}
