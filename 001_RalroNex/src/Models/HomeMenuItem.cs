/*
 * A home menu entry: its menu item type, title and glyph icon text.
 */
using RalroNex.Models.Enums;

namespace RalroNex.Models
{
    public class HomeMenuItem
    {
        public MenuItemType Id { get; set; }
        public string Title { get; set; }
        public string GlyphIcon { get; set; }
    }
}
