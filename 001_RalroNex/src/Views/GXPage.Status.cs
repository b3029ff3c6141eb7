/*
 * Gives the page a bindable Status value that starts at NotInitialized and passes each change to
 * the UpdateStatus callback registered with the property.
 */
#region

using System.Numerics;
using System.Threading;
using System.Timers;
using RalroNex.Models.Enums;
using RalroNex.ViewModels.Utils;
using MoreLinq;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Extensions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Timer = System.Timers.Timer;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Color = Xamarin.Forms.Color;
using Size = Xamarin.Forms.Size;

#endregion

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GXPage : ContentPage
    {
        /// <summary>
        /// A OneWay default means a binding pushes values from its source into the page, but values
        /// set here are not written back to the source.
        /// </summary>
        private static readonly BindableProperty StatusProperty = BindableProperty.Create(
            propertyName: nameof(Status),
            returnType: typeof(Status),
            declaringType: typeof(GXPage),
            defaultValue: Status.NotInitialized,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: UpdateStatus);

        public Status Status
        {
            // GetValue returns object, and the cast relies on returnType limiting stored values to
            // Status.
            get => (Status)GetValue(StatusProperty);
            // Assigning a value equal to the current one raises no change, so UpdateStatus runs
            // only when the value actually differs.
            set => SetValue(StatusProperty, value);
        }
    }
}
