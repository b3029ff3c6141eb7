/*
 * A plain item with id, text and description strings.
 */
namespace RalroNex.Models
{
    public class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
