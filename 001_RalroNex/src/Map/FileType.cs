/*
 * File categories, from data and snapshots to media and text; other covers everything else.
 */
#nullable enable

namespace RalroNex.Map
{
    public enum FileType
    {
        data,
        snapshot,
        photo,
        image,
        audio,
        video,
        other,
        text,
    }
}
