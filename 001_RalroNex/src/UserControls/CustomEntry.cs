/*
 * Subclasses the Xamarin.Forms Entry text input without adding any behavior of its own.
 */
using Xamarin.Forms;

namespace RalroNex.UserControls
{
    public class CustomEntry : Entry
    {
        public CustomEntry()
        {

        }
    }
}
