/*
 * Message naming the menu page type to switch to, together with its key.
 */
using RalroNex.Models.Enums;

namespace RalroNex.Messages
{
    public class MsgPageChanged
    {
        public const string PAGE_CHANGED_MESSAGE = "MessageChanged";

        public MenuItemType ToPageType { get; set; }
    }
}
