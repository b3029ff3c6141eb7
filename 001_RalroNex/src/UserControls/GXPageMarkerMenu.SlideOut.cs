/*
 * Adds the slide-out behaviour of the marker menu and a marker-colour item template built in code.
 * Setting the two-way MarkerMenuSlideOutVisible property runs a static callback that compares the
 * new value with IsShown and calls ToggleMenu only when they differ. ToggleMenu flips IsShown,
 * fades the content frame and shifts the whole view sideways without animation. The template
 * builds a three-row grid whose named children let a Selected visual state change them.
 * NumberEntry is an Entry subclass with an empty constructor.
 */
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls
{
    public partial class GXPageMarkerMenu : ContentView
    {
        /// <summary>
        /// Defaults to false and binds two-way; every change of value runs
        /// UpdateMarkerMenuSlideOutVisible.
        /// </summary>
        public static readonly BindableProperty MarkerMenuSlideOutVisibleProperty = BindableProperty.Create(nameof(MarkerMenuSlideOutVisible), typeof(bool), typeof(GXPageMarkerMenu), false, BindingMode.TwoWay, null, UpdateMarkerMenuSlideOutVisible);

        private GXPageMarkerMenu SlideMarkerMenu;
        private Image toggleSlideImage;
        private Frame MapButtonFrame;
        private Frame MarkerButtonFrame;
        private Button MarkerButton;
        private Label MenuMarkerIDLabel;
        private Label MenuMarkerID;
        private Label MarkerMoveLabel;
        private Image MarkerMoveButton;
        private Label MarkerDeleteLabel;
        private Image MarkerDeleteButton;
        private Label ScreenShotMenuLabel;
        private Image ScreenShotMenuButton;
        private Label PhotoLabel;
        private Image PhotoMenuButton;
        private Label AudioAnnotationMenuLabel;
        private Image AudioAnnotationMenuButton;
        private Label NotesMenuLabel;
        private Image NotesMenuButton;
        private Label MarkerHyperbolaFittingLabel;
        private Image MarkerHyperbolaFittingButton;
        private Label SetDepthMenuLabel;
        private Image SetDepthMenuButton;
        private Label MarkerTypeLabel;
        private CollectionView MenuMarkerColorCollection;
        private Frame menuContent;
        /// <summary>
        /// Starts false, matching the property default, so the first set to true slides the menu
        /// out.
        /// </summary>
        private bool _isShown;

        /// <summary>
        /// Set by the page view model: it opens the menu on a selected marker and closes it.
        /// </summary>
        public bool MarkerMenuSlideOutVisible
        {
            get => (bool)GetValue(MarkerMenuSlideOutVisibleProperty);
            set => SetValue(MarkerMenuSlideOutVisibleProperty, value);
        }

        /// <summary>
        /// Whether the menu content is slid out (the toggle arrow turns with it).
        /// </summary>
        public bool IsShown
        {
            get => _isShown;
            private set
            {
                _isShown = value;
                // The caller name "IsShown" is raised, so bindings on IsShown, such as the toggle
                // arrow, refresh.
                OnPropertyChanged();
            }
        }

        private static void UpdateMarkerMenuSlideOutVisible(BindableObject bindable, object oldValue, object newValue)
        {
            var menu = (GXPageMarkerMenu)bindable;
            // Example: the property becomes true while IsShown is false, so the menu toggles to
            // shown. Calling ToggleMenu directly does not write MarkerMenuSlideOutVisible, so the
            // two values can differ until the property next changes.
            if ((bool)newValue != menu.IsShown)
                menu.ToggleMenu();
        }

        /// <summary>
        /// Slides the menu content out or back.
        /// </summary>
        public Task ToggleMenu()
        {
            // IsShown is set before the two lines below, which read it to choose the shown or
            // hidden values.
            IsShown = !IsShown;
            // Opacity 0 makes the content invisible, but it stays in the layout.
            menuContent.Opacity = IsShown ? 1 : 0;
            // Hidden moves the whole view 95 units right of its layout position; shown puts it
            // back at 0. The completed task is returned because the change is immediate.
            TranslationX = IsShown ? 0 : 95;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each call builds a new template and a new item from it.
        /// </summary>
        private object LoadMarkerColorTemplate() => CreateMarkerColorItemTemplate().CreateContent();

        private static DataTemplate CreateMarkerColorItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var markerColorDescription = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    HorizontalTextAlignment = TextAlignment.Center,
                    IsVisible = true,
                    TextColor = Color.White
                };
                // Rows 0, 1 and 2 line up with the 15, 35 and 1 unit row heights added below.
                Grid.SetRow(markerColorDescription, 0);
                // Each item takes its text from UIName and its glyph colour from Color on its
                // bound data.
                markerColorDescription.SetBinding(Label.TextProperty, "UIName");

                var markerBaseImageSource = new FontImageSource
                {
                    FontFamily = Application.Current?.Resources["CustomFontFamily"] as string,
                    Glyph = "\uE710"
                };
                markerBaseImageSource.SetBinding(FontImageSource.ColorProperty, "Color");

                var markerBaseImage = new Image
                {
                    Source = markerBaseImageSource
                };
                Grid.SetRow(markerBaseImage, 1);

                var separator = new BoxView
                {
                    Margin = new Thickness(5, 0, 5, 0),
                    HeightRequest = 1,
                    Color = Color.FromRgba(255, 255, 255, 64)
                };
                Grid.SetRow(separator, 2);

                var grid = new Grid
                {
                    VerticalOptions = LayoutOptions.Center
                };
                grid.RowDefinitions.Add(new RowDefinition { Height = 15 });
                grid.RowDefinitions.Add(new RowDefinition { Height = 35 });
                grid.RowDefinitions.Add(new RowDefinition { Height = 1 });

                // Each item gets its own name scope, so the Setter TargetName values resolve to
                // that item's children and not to another item's.
                var nameScope = new NameScope();
                NameScope.SetNameScope(grid, nameScope);
                ((INameScope)nameScope).RegisterName("MarkerColorDescription", markerColorDescription);
                ((INameScope)nameScope).RegisterName("MarkerBaseImage", markerBaseImage);
                ((INameScope)nameScope).RegisterName("MarkerBaseImageSource", markerBaseImageSource);

                var selectedState = new VisualState { Name = "Selected" };
                // The label is already visible by default, so this setter changes it only if
                // something else hides it.
                selectedState.Setters.Add(new Setter { TargetName = "MarkerColorDescription", Property = VisualElement.IsVisibleProperty, Value = true });
                selectedState.Setters.Add(new Setter { TargetName = "MarkerBaseImageSource", Property = FontImageSource.GlyphProperty, Value = "\uE711" });
                // With no TargetName, this setter applies to the grid itself.
                selectedState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#555555") });

                var commonStates = new VisualStateGroup { Name = "CommonStates" };
                // Normal and Focused have no setters, so leaving Selected restores the base glyph
                // and background.
                commonStates.States.Add(new VisualState { Name = "Normal" });
                commonStates.States.Add(new VisualState { Name = "Focused" });
                commonStates.States.Add(selectedState);
                VisualStateManager.SetVisualStateGroups(grid, new VisualStateGroupList { commonStates });

                grid.Children.Add(markerColorDescription);
                grid.Children.Add(markerBaseImage);
                grid.Children.Add(separator);

                return grid;
            });
        }
    }

    public class NumberEntry : Xamarin.Forms.Entry
    {
        public NumberEntry() : base()
        {
        }
    }
}
