/*
 * Flashes a button's background up and back down in alpha over five 20 ms waits, then leaves it
 * fully transparent instead of restoring its earlier color.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalroNex.Views.Utils
{
    public class HighlightButtonTriggerAction : TriggerAction<Button>
    {
        /// <summary>
        /// async void lets the trigger return at the first await while the flash continues, about
        /// 100 ms in all.
        /// </summary>
        protected override async void Invoke(Button button)
        {
            button.BackgroundColor = Color.FromHex("#44F47C1C");
            await Task.Delay(20);
            button.BackgroundColor = Color.FromHex("#88F47C1C");
            await Task.Delay(20);
            button.BackgroundColor = Color.FromHex("#FFF47C1C");
            await Task.Delay(20);
            button.BackgroundColor = Color.FromHex("#88F47C1C");
            await Task.Delay(20);
            button.BackgroundColor = Color.FromHex("#44F47C1C");
            await Task.Delay(20);
            button.BackgroundColor = Color.FromHex("#00FFFFFF");
        }
    }
}
