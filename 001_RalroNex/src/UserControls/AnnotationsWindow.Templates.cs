/*
 * Builds the annotations window's templates in code: a group view with a bold header, an
 * empty-state label and a multi-column grid of thumbnails, plus the thumbnail view that serves as
 * that grid's item template. Each shown value comes from a binding to a property name on the item
 * set as BindingContext, so these methods only build views and connect them. Selection in the
 * thumbnail list is both bound to the group item and passed to OnCollectionViewSelectionChanged.
 */
using Xamarin.Forms;

namespace RalroNex.UserControls
{
  public partial class AnnotationsWindow
  {
    /// <summary>
    /// Returns a fresh view tree on each call, so it suits use as a DataTemplate factory, and wraps
    /// the four-row grid in a StackLayout.
    /// </summary>
    private object CreateAnnotationGroupView()
    {
      var groupGrid = new Grid();
      groupGrid.RowDefinitions.Add(new RowDefinition { Height = 25 });
      groupGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
      var thumbnailRow = new RowDefinition();
      // The thumbnail row takes its height from each group's RowSize rather than a fixed value, so
      // each group can size its thumbnail area separately.
      thumbnailRow.SetBinding(RowDefinition.HeightProperty, "RowSize");
      groupGrid.RowDefinitions.Add(thumbnailRow);
      groupGrid.RowDefinitions.Add(new RowDefinition { Height = 15 });

      var groupLabel = new Label
      {
        BackgroundColor = Color.White,
        FontAttributes = FontAttributes.Bold,
        TextColor = Color.Black,
        VerticalTextAlignment = TextAlignment.End
      };
      Grid.SetRow(groupLabel, 0);
      groupLabel.SetBinding(Label.TextProperty, "GroupLabel");
      groupGrid.Children.Add(groupLabel);

      var noAnnotationsLabel = new Label
      {
        BackgroundColor = Color.White,
        FontAttributes = FontAttributes.Italic,
        TextColor = Color.DarkGray,
        VerticalTextAlignment = TextAlignment.End
      };
      Grid.SetRow(noAnnotationsLabel, 1);
      // The empty-state text shares row 1 with no other child and shows only while the group's
      // NoAnnotations binding is true.
      noAnnotationsLabel.SetBinding(VisualElement.IsVisibleProperty, "NoAnnotations");
      noAnnotationsLabel.SetBinding(Label.TextProperty, "NoAnnotationsText");
      groupGrid.Children.Add(noAnnotationsLabel);

      var annotationThumbnailListCollectionView = new CollectionView();
      Grid.SetRow(annotationThumbnailListCollectionView, 2);
      annotationThumbnailListCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "AnnotationThumbnailList");
      annotationThumbnailListCollectionView.SetBinding(SelectableItemsView.SelectedItemProperty, "SelectedAnnotationThumbnail");
      annotationThumbnailListCollectionView.SelectionChanged += OnCollectionViewSelectionChanged;
      annotationThumbnailListCollectionView.SelectionMode = SelectionMode.Single;
      // Items fill left to right across NUMBER_PREVIEWS_PER_ROW columns before wrapping to the
      // next row, with no spacing between cells.
      annotationThumbnailListCollectionView.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
      {
        HorizontalItemSpacing = 0,
        Span = Constants.NUMBER_PREVIEWS_PER_ROW,
        VerticalItemSpacing = 0
      };
      // The DataTemplate calls CreateAnnotationThumbnailView for each thumbnail, giving every item
      // its own view.
      annotationThumbnailListCollectionView.ItemTemplate = new DataTemplate(CreateAnnotationThumbnailView);
      groupGrid.Children.Add(annotationThumbnailListCollectionView);

      var groupLayout = new StackLayout();
      groupLayout.Children.Add(groupGrid);
      return groupLayout;
    }

    private object CreateAnnotationThumbnailView()
    {
      var thumbnailLayout = new StackLayout { BackgroundColor = Color.White };

      // Selection is shown by these states on the item's root layout: CollectionView puts the
      // selected item in "Selected", which turns the layout black.
      var normalState = new VisualState { Name = "Normal" };
      normalState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
      var selectedState = new VisualState { Name = "Selected" };
      selectedState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black });
      var commonStates = new VisualStateGroup { Name = "CommonStates" };
      commonStates.States.Add(normalState);
      commonStates.States.Add(selectedState);
      VisualStateManager.GetVisualStateGroups(thumbnailLayout).Add(commonStates);

      var thumbnailGrid = new Grid
      {
        BackgroundColor = Color.Transparent,
        ColumnSpacing = 0,
        RowSpacing = 0
      };
      thumbnailGrid.RowDefinitions.Add(new RowDefinition { Height = 54 });

      // The 3-unit margin leaves a band of the root layout showing around the white image, so the
      // black selected background forms a frame.
      var thumbnailImage = new Image
      {
        Margin = new Thickness(3),
        Aspect = Aspect.AspectFit,
        BackgroundColor = Color.White
      };
      Grid.SetRow(thumbnailImage, 0);
      thumbnailImage.SetBinding(Image.SourceProperty, "ImageUrl");
      thumbnailGrid.Children.Add(thumbnailImage);

      thumbnailLayout.Children.Add(thumbnailGrid);
      return thumbnailLayout;
    }
  }
}
