/*
 * Subclasses Editor without adding members, so it behaves exactly like Editor.
 */
using Xamarin.Forms;

namespace RalroNex.UserControls
{
    public class BorderlessEditor : Editor
    {
        public BorderlessEditor()
        {
        }
    }
}
