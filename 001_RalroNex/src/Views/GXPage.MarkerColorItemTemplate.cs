/*
 * Builds, in code, the item view for a list of marker colors: a two-row grid with a hidden caption
 * label bound to UIName, above a font-glyph image whose color binds to Color. A name scope on the
 * grid lets the Selected visual state reach the label and glyph source by name, revealing the
 * caption, swapping the glyph and shading the background. The font family comes from
 * FindStaticResource, which searches parentValues before the application resources.
 */
namespace RalroNex.Views {
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;

    public partial class GXPage : ContentPage {
        private sealed partial class MarkerColorItemTemplate {
            internal object LoadDataTemplate() {
                var grid = new Grid {
                    Padding = new Thickness(20, 0, 20, 0),
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center
                };
                // Each call gets its own name scope, so these names resolve within this grid only
                // and items built from the same template do not collide.
                INameScope nameScope = new NameScope();
                NameScope.SetNameScope(grid, nameScope);

                var description = new Label {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    IsVisible = false,
                    TextColor = Color.White
                };
                var baseImageSource = new FontImageSource();
                var baseImage = new Image();

                nameScope.RegisterName("Description", description);
                // StyleId is set only when still null, giving each element an identifier that
                // matches its registered name.
                description.StyleId = description.StyleId ?? "Description";
                nameScope.RegisterName("BaseImage", baseImage);
                baseImage.StyleId = baseImage.StyleId ?? "BaseImage";
                nameScope.RegisterName("BaseImageSource", baseImageSource);
                baseImageSource.StyleId = baseImageSource.StyleId ?? "BaseImageSource";

                // Row 0, 15 units high, holds the caption; row 1, 35 units high, holds the image.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(15) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

                var commonStates = new VisualStateGroup { Name = "CommonStates" };
                commonStates.States.Add(new VisualState { Name = "Normal" });
                commonStates.States.Add(new VisualState { Name = "Focused" });
                var selected = new VisualState { Name = "Selected" };
                selected.Setters.Add(new Setter {
                    TargetName = "Description",
                    Property = VisualElement.IsVisibleProperty,
                    Value = true
                });
                selected.Setters.Add(new Setter {
                    TargetName = "BaseImageSource",
                    Property = FontImageSource.GlyphProperty,
                    Value = "\uE711"
                });
                // With no TargetName, this setter applies to the grid itself, the element that
                // owns the state group.
                selected.Setters.Add(new Setter {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = Color.FromHex("#555555")
                });
                commonStates.States.Add(selected);
                VisualStateManager.GetVisualStateGroups(grid).Add(commonStates);

                Grid.SetRow(description, 0);
                description.SetBinding(Label.TextProperty, "UIName");
                grid.Children.Add(description);

                Grid.SetRow(baseImage, 1);
                baseImage.Margin = new Thickness(0);
                baseImageSource.FontFamily = (string)FindStaticResource("CustomFontFamily");
                baseImageSource.Glyph = "\uE710";
                // Only Color is bound; the glyph changes only through the Selected state's setter.
                baseImageSource.SetBinding(FontImageSource.ColorProperty, "Color");
                baseImage.Source = baseImageSource;
                grid.Children.Add(baseImage);

                return grid;
            }

            /// <summary>
            /// Returns the first match in parentValues order, then the application-wide resources,
            /// or null when neither has the key; a null result leaves FontFamily null, while a
            /// non-string value makes the caller's cast throw.
            /// </summary>
            private object FindStaticResource(string key) {
                // A null parentValues skips straight to the application lookup.
                if (parentValues != null) {
                    foreach (var parent in parentValues) {
                        // Elements whose resources were never created hold none of the key.
                        if (parent is VisualElement element
                            && element.Resources.TryGetValue(key, out var value)) {
                            return value;
                        }
                    }
                }
                if (Application.Current != null && Application.Current.Resources != null
                    && Application.Current.Resources.TryGetValue(key, out var appValue)) {
                    return appValue;
                }
                return null;
            }
        }
    }
}
