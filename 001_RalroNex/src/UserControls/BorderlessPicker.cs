/*
 * Subclasses Picker without adding members, so it behaves exactly like Picker.
 */
using Xamarin.Forms;

namespace RalroNex.UserControls
{
    public class BorderlessPicker : Picker
    {
        public BorderlessPicker()
        {
        }
    }
}
