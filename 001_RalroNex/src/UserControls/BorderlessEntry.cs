/*
 * Subclasses Entry without adding members, so it behaves exactly like Entry.
 */
using Xamarin.Forms;

namespace RalroNex.UserControls
{
    public class BorderlessEntry : Entry
    {
        public BorderlessEntry()
        {
        }
    }
}
