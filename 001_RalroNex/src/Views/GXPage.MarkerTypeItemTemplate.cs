/*
 * Builds in code the visual tree for one item in a marker-type list: a padded Grid holding a
 * single Image whose source is swapped by visual states. In the Normal state it shows a white
 * glyph, and in the Selected state a glyph tinted by the page's marker color over a gray
 * background. Font resources and the named list element are found by searching parentValues in
 * array order, so that array must be filled before LoadDataTemplate runs.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace RalroNex.Views
{
    public partial class GXPage : ContentPage
    {
        private sealed partial class MarkerTypeItemTemplate
        {
            internal object LoadDataTemplate()
            {
                Image image = new Image();
                Grid grid = new Grid();
                NameScope nameScope = new NameScope();
                // The name scope on the grid lets each Setter's TargetName "BaseImage" resolve to
                // this item's own image.
                NameScope.SetNameScope(grid, nameScope);
                ((INameScope)nameScope).RegisterName("BaseImage", image);
                if (image.StyleId == null)
                {
                    image.StyleId = "BaseImage";
                }
                grid.Padding = new Thickness(20.0, 0.0, 20.0, 0.0);
                grid.HorizontalOptions = LayoutOptions.StartAndExpand;
                grid.VerticalOptions = LayoutOptions.Center;

                // VisualStateManager moves the grid between these states by name, and setters with
                // a TargetName reach into the grid's name scope.
                VisualStateGroup visualStateGroup = new VisualStateGroup { Name = "CommonStates" };

                FontImageSource normalGlyph = new FontImageSource();
                normalGlyph.FontFamily = (string)this.FindResource("CustomFontFamily");
                // The glyph binds to the item's own binding context, so each row shows its own
                // MarkerIcon.
                normalGlyph.SetBinding(FontImageSource.GlyphProperty, "MarkerIcon");
                normalGlyph.Color = Color.White;
                VisualState normalState = new VisualState { Name = "Normal" };
                normalState.Setters.Add(new Setter { TargetName = "BaseImage", Property = Image.SourceProperty, Value = normalGlyph });
                visualStateGroup.States.Add(normalState);

                // Focused adds no setters, so none of the Normal or Selected setters apply while
                // in it.
                VisualState focusedState = new VisualState { Name = "Focused" };
                visualStateGroup.States.Add(focusedState);

                FontImageSource selectedGlyph = new FontImageSource();
                selectedGlyph.FontFamily = (string)this.FindResource("CustomFontFamily");
                selectedGlyph.SetBinding(FontImageSource.GlyphProperty, "MarkerIcon");
                // This color is read from the nearest ContentPage ancestor's BindingContext rather
                // than from the item, so every selected row uses the page-wide marker color.
                selectedGlyph.SetBinding(FontImageSource.ColorProperty, new Binding("BindingContext.MarkerColor.Color", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
                VisualState selectedState = new VisualState { Name = "Selected" };
                selectedState.Setters.Add(new Setter { TargetName = "BaseImage", Property = Image.SourceProperty, Value = selectedGlyph });
                // With no TargetName, this setter applies to the grid itself.
                selectedState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#555555") });
                visualStateGroup.States.Add(selectedState);

                VisualStateManager.GetVisualStateGroups(grid).Add(visualStateGroup);

                image.Margin = new Thickness(0.0);
                // Height and width both bind to the collection's HeightRequest, so the image stays
                // square and matches the collection's height.
                object markerTypeCollection = this.FindReference("MarkerTypeCollection");
                image.SetBinding(VisualElement.HeightRequestProperty, new Binding("HeightRequest", source: markerTypeCollection));
                image.SetBinding(VisualElement.WidthRequestProperty, new Binding("HeightRequest", source: markerTypeCollection));
                grid.Children.Add(image);
                return grid;
            }

            /// <summary>
            /// Returns the first match from the Resources of any VisualElement in parentValues,
            /// then falls back to application resources, and returns null if the key is found in
            /// neither.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (object parent in this.parentValues)
                {
                    VisualElement element = parent as VisualElement;
                    object value;
                    if (element != null && element.Resources != null && element.Resources.TryGetValue(key, out value))
                    {
                        return value;
                    }
                }
                object applicationValue;
                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out applicationValue))
                {
                    return applicationValue;
                }
                return null;
            }

            /// <summary>
            /// Skips entries that are not Elements and returns the first non-null FindByName
            /// result, or null.
            /// </summary>
            private object FindReference(string name)
            {
                foreach (object parent in this.parentValues)
                {
                    Element element = parent as Element;
                    if (element == null)
                    {
                        continue;
                    }
                    object value = element.FindByName<object>(name);
                    if (value != null)
                    {
                        return value;
                    }
                }
                return null;
            }
        }

        private sealed partial class MarkerTypeItemTemplate
        {
            /// <summary>
            /// Searched in order by both FindResource and FindReference.
            /// </summary>
            internal object[] parentValues;
            internal GXPage root;
        }

        private sealed partial class MarkerColorItemTemplate
        {
            internal object[] parentValues;
            internal GXPage root;
        }
    }
}
