/*
 * Builds, entirely in code, a modal project browser over a dimmed backdrop. A sortable thumbnail
 * list sits on the left, and the selected project's details sit on the right with Delete and Open
 * buttons. The constructor takes an IProjectsWindowModel from DependencyService as BindingContext.
 * Window-level bindings and commands resolve against that model, while list items bind to their
 * own thumbnail. The model flags ShowListView, ShowProjectInfo and ShowMap drive visibility, and
 * OnClickedOutside clears them together with ShowProjects.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using RalroNex.Resx;
using RalroNex.Interfaces;
using RalroNex.Models;


namespace RalroNex.UserControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectsWindow : ContentView
    {
        /// <summary>
        /// These are assigned while InitializeComponent builds the tree, and Refresh reads
        /// myCollection; each stays null until its part of the tree has been created.
        /// </summary>
        private Frame SortLabel;
        private Image sortIcon;
        private Image sortDirectionUp;
        private Image sortDirectionDown;
        private CollectionView myCollection;
        private Frame ShowProjectInfoName;
        private Frame SelectedProjectInfo;
        private Frame ShowProjectInfo1;
        private Button ProjectDeleteButton;
        private Button ProjectOpenButton;

        public ProjectsWindow()
        {
            try
            {
                // The window binds the shared project manager model; a page's IsVisible binding
                // on this view reads its ShowProjects.
                BindingContext = DependencyService.Get<IProjectsWindowModel>();
                InitializeComponent();               
            }
            catch (Xamarin.Forms.Xaml.XamlParseException)
            {
            }
        }

        // Called when it is shown.
        public void Refresh()
        {
            // myCollection is null if InitializeComponent stopped before creating the list;
            // otherwise the list scrolls back to its first item.
            if (myCollection != null)
               myCollection.ScrollTo(0);
            // The sort caption gets the localized Select text only while it is empty, so a caption
            // set by an earlier sort choice is kept across refreshes.
            if (BindingContext is IProjectsWindowModel viewModel && string.IsNullOrEmpty(viewModel.ProjectInfoSortLabel))
                viewModel.ProjectInfoSortLabel = AppResources.Select;
        }

        public void DoNothing(Object sender, EventArgs args)
        {
            //Do not close the panel when clicking on it.
        }

        
        public void OnCollectionViewSelectionChanged(Object sender, SelectionChangedEventArgs args)
        {
            var viewModel = BindingContext as IProjectsWindowModel;
            if (viewModel == null)
                return;
        }

        /// <summary>
        /// Used for both the dimmed background and the close glyph. It casts without a null check,
        /// so it throws when the BindingContext is not an IProjectsWindowModel.
        /// </summary>
        private void OnClickedOutside(object sender, EventArgs e)
        {
            var viewModel = BindingContext as IProjectsWindowModel;
            // Clearing ShowListView hides the panel and clearing ShowProjectInfo hides the name
            // and details. ShowMap is reset so the info rows, bound to its inverse, show again
            // next time.
            viewModel.ShowListView = false;
            viewModel.ShowProjectInfo = false;
            viewModel.ShowMap = false;            
            viewModel.ShowProjects = false;
        }        

        private static T OnIdiom<T>(T phone, T tablet)
        {
            // Only TargetIdiom.Tablet picks the second value, and every other idiom gets the
            // first. For example, OnIdiom(3d, 20d) yields 20 on a tablet and 3 on a phone or
            // desktop.
            return Device.Idiom == TargetIdiom.Tablet ? tablet : phone;
        }

        /// <summary>
        /// This is the factory handed to the list's DataTemplate, called for each item, and its
        /// bindings resolve against that thumbnail. The layout is three 20-unit rows with columns
        /// of 45, 70 and star. The 60x60 image spans all rows in column 0, the name spans columns
        /// 1–2 of row 0, and rows 1 and 2 pair a caption with its value. The root Grid picks up the
        /// implicit Grid style, so a selected item turns LightGray.
        /// </summary>
        private View CreateProjectItemView()
        {
            Grid itemGrid = new Grid
            {
                Padding = new Thickness(10, 5, 0, 5),
                Margin = new Thickness(0, 0, 0, 0),
                ColumnSpacing = 10,
                RowSpacing = 0,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            itemGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            itemGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            itemGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });

            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            Image projectImage = new Image
            {
                Aspect = Aspect.AspectFit,
                HeightRequest = 60,
                WidthRequest = 60
            };
            projectImage.SetBinding(Image.SourceProperty, "ImageUrl");
            Grid.SetColumn(projectImage, 0);
            Grid.SetRowSpan(projectImage, 3);
            itemGrid.Children.Add(projectImage);

            Label projectNameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            projectNameLabel.SetBinding(Label.TextProperty, "ProjectName");
            Grid.SetColumn(projectNameLabel, 1);
            Grid.SetColumnSpan(projectNameLabel, 2);
            itemGrid.Children.Add(projectNameLabel);

            Label option1CaptionLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = new OnIdiom<double> { Phone = 70, Tablet = 90 }
            };
            option1CaptionLabel.SetBinding(Label.TextProperty, "Option1Label");
            Grid.SetRow(option1CaptionLabel, 1);
            Grid.SetColumn(option1CaptionLabel, 1);
            itemGrid.Children.Add(option1CaptionLabel);

            Label option1ValueLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            option1ValueLabel.SetBinding(Label.TextProperty, "Option1");
            Grid.SetRow(option1ValueLabel, 1);
            Grid.SetColumn(option1ValueLabel, 2);
            itemGrid.Children.Add(option1ValueLabel);

            Label option2CaptionLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = new OnIdiom<double> { Phone = 70, Tablet = 90 }
            };
            option2CaptionLabel.SetBinding(Label.TextProperty, "Option2Label");
            Grid.SetRow(option2CaptionLabel, 2);
            Grid.SetColumn(option2CaptionLabel, 1);
            itemGrid.Children.Add(option2CaptionLabel);

            Label option2ValueLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            option2ValueLabel.SetBinding(Label.TextProperty, "Option2");
            Grid.SetRow(option2ValueLabel, 2);
            Grid.SetColumn(option2ValueLabel, 2);
            itemGrid.Children.Add(option2ValueLabel);

            return itemGrid;
        }

        /// <summary>
        /// Puts a bold fixed caption in column 0 and a value label in column 1 of the given row.
        /// valuePath binds against the inherited context, which here is the window model.
        /// </summary>
        private static void AddInfoRow(Grid grid, int row, string title, string valuePath)
        {
            var titleLabel = new Label { Text = title, FontAttributes = FontAttributes.Bold };
            Grid.SetRow(titleLabel, row);
            Grid.SetColumn(titleLabel, 0);
            grid.Children.Add(titleLabel);

            var valueLabel = new Label();
            Grid.SetRow(valueLabel, row);
            Grid.SetColumn(valueLabel, 1);
            valueLabel.SetBinding(Label.TextProperty, valuePath);
            grid.Children.Add(valueLabel);
        }

        /// <summary>
        /// Builds the whole tree in code. An implicit Grid style supplies the Selected visual
        /// state. The tappable backdrop holds a panel at proportional bounds (0.5, 0.4, 0.7, 0.7),
        /// shown by ShowListView, inside a 2x2 grid. The left column holds a sort bar whose taps
        /// run SortProjectByCmd and SortProjectAscDescCmd, with one arrow visible per
        /// SortProjectAscending value. Below it is the thumbnail list, two-way bound to
        /// SelectedProjectInfoThumbnail. The right column holds the name and close glyph above the
        /// details. Those details are visible by ShowProjectInfo, and their info rows hide while
        /// ShowMap is true.
        /// </summary>
        private void InitializeComponent()
        {
            var invertedBoolConverter = new InvertedBoolConverter();
            var converters = new ResourceDictionary();
            converters.Add("InvertedBoolConverter", invertedBoolConverter);
            Resources.Add(converters);

            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(new VisualState { Name = "Normal" });
            var selectedState = new VisualState { Name = "Selected" };
            selectedState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.LightGray });
            commonStates.States.Add(selectedState);
            var stateGroups = new VisualStateGroupList();
            stateGroups.Add(commonStates);
            var gridStyle = new Style(typeof(Grid));
            gridStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = stateGroups });
            Resources.Add(gridStyle);

            // Dimmed background, tapping it closes the window.
            var background = new AbsoluteLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["TransparentDark25"]
            };
            var outsideTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            outsideTap.Tapped += OnClickedOutside;
            background.GestureRecognizers.Add(outsideTap);

            var panel = new Frame { CornerRadius = 5f };
            AbsoluteLayout.SetLayoutBounds(panel, new Rectangle(0.5, 0.4, 0.7, 0.7));
            AbsoluteLayout.SetLayoutFlags(panel, AbsoluteLayoutFlags.All);
            panel.SetBinding(VisualElement.IsVisibleProperty, "ShowListView");
            var panelTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            panelTap.Tapped += DoNothing;
            panel.GestureRecognizers.Add(panelTap);

            var panelLayout = new FlexLayout();
            FlexLayout.SetGrow(panelLayout, 1f);

            var mainGrid = new Grid
            {
                RowSpacing = OnIdiom(3d, 20d),
                Padding = new Thickness(10, 0, 10, 10)
            };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(OnIdiom(20d, 35d)) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Sort bar
            var sortBarFrame = new Frame { Padding = new Thickness(0), BorderColor = Color.Transparent };
            Grid.SetRow(sortBarFrame, 0);
            Grid.SetColumn(sortBarFrame, 0);
            var sortBar = new FlexLayout { Padding = OnIdiom(new Thickness(2), new Thickness(5)) };

            SortLabel = new Frame
            {
                Margin = new Thickness(0, 0, 5, 0),
                Padding = new Thickness(3),
                BorderColor = Color.Transparent
            };
            var sortByTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            sortByTap.SetBinding(TapGestureRecognizer.CommandProperty, "SortProjectByCmd");
            SortLabel.GestureRecognizers.Add(sortByTap);
            var sortByContent = new StackLayout { Orientation = StackOrientation.Horizontal, WidthRequest = 120 };
            sortIcon = new Image { Source = "sort.png" };
            sortByContent.Children.Add(sortIcon);
            var sortByLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                IsVisible = true,
                VerticalTextAlignment = TextAlignment.Center
            };
            sortByLabel.SetBinding(Label.TextProperty, "ProjectInfoSortLabel");
            sortByContent.Children.Add(sortByLabel);
            SortLabel.Content = sortByContent;
            sortBar.Children.Add(SortLabel);

            var sortDirectionFrame = new Frame
            {
                Margin = new Thickness(0, 0, 5, 0),
                Padding = new Thickness(3),
                BorderColor = Color.Transparent
            };
            var sortDirectionTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            sortDirectionTap.SetBinding(TapGestureRecognizer.CommandProperty, "SortProjectAscDescCmd");
            sortDirectionFrame.GestureRecognizers.Add(sortDirectionTap);
            var sortDirectionContent = new StackLayout { Orientation = StackOrientation.Horizontal, WidthRequest = 150 };
            sortDirectionUp = new Image { HeightRequest = 30, Source = "north.png" };
            sortDirectionUp.SetBinding(VisualElement.IsVisibleProperty, "SortProjectAscending");
            sortDirectionContent.Children.Add(sortDirectionUp);
            sortDirectionDown = new Image { HeightRequest = 30, Source = "south.png" };
            sortDirectionDown.SetBinding(VisualElement.IsVisibleProperty, new Binding("SortProjectAscending", converter: invertedBoolConverter));
            sortDirectionContent.Children.Add(sortDirectionDown);
            sortDirectionFrame.Content = sortDirectionContent;
            sortBar.Children.Add(sortDirectionFrame);

            var spacerFrame = new Frame
            {
                Margin = new Thickness(0, 0, 5, 0),
                Padding = new Thickness(3),
                BorderColor = Color.Transparent
            };
            spacerFrame.Content = new StackLayout { Orientation = StackOrientation.Horizontal, WidthRequest = 150 };
            sortBar.Children.Add(spacerFrame);

            sortBarFrame.Content = sortBar;
            mainGrid.Children.Add(sortBarFrame);

            // Project thumbnails
            var listFrame = new Frame
            {
                Padding = new Thickness(0, 0, 0, 2),
                Margin = new Thickness(0),
                BorderColor = Color.LightGray,
                CornerRadius = 5f
            };
            Grid.SetRow(listFrame, 1);
            Grid.SetColumn(listFrame, 0);
            myCollection = new CollectionView();
            Grid.SetRow(myCollection, 1);
            Grid.SetColumn(myCollection, 0);
            myCollection.SetBinding(ItemsView.ItemsSourceProperty, "ProjectInfoThumbnails");
            myCollection.SetBinding(SelectableItemsView.SelectedItemProperty, "SelectedProjectInfoThumbnail", BindingMode.TwoWay);
            myCollection.SelectionChanged += OnCollectionViewSelectionChanged;
            myCollection.SelectionMode = SelectionMode.Single;
            myCollection.ItemTemplate = new DataTemplate(CreateProjectItemView);
            listFrame.Content = myCollection;
            mainGrid.Children.Add(listFrame);

            // Project name header
            ShowProjectInfoName = new Frame
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                BorderColor = Color.Transparent
            };
            Grid.SetRow(ShowProjectInfoName, 0);
            Grid.SetColumn(ShowProjectInfoName, 1);
            var headerGrid = new Grid
            {
                Margin = OnIdiom(new Thickness(0, 0, 0, 0), new Thickness(20, 0, 0, 0)),
                Padding = new Thickness(1),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(headerGrid, 0);
            Grid.SetColumn(headerGrid, 1);
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(OnIdiom(250d, 360d)) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

            SelectedProjectInfo = new Frame
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0),
                BorderColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(SelectedProjectInfo, 0);
            Grid.SetColumnSpan(SelectedProjectInfo, 3);
            var titleGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0),
                ColumnSpacing = 0,
                RowSpacing = 0
            };
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            var projectNameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalOptions = LayoutOptions.End,
                VerticalTextAlignment = TextAlignment.Start
            };
            Grid.SetRow(projectNameLabel, 0);
            Grid.SetColumn(projectNameLabel, 0);
            projectNameLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowProjectInfo");
            projectNameLabel.SetBinding(Label.TextProperty, "ProjectName");
            titleGrid.Children.Add(projectNameLabel);

            var closeImage = new Image
            {
                BackgroundColor = Color.White,
                Source = new FontImageSource
                {
                    FontFamily = (OnPlatform<string>)Application.Current.Resources["FontFamilyName"],
                    Glyph = "\uF00D",
                    Color = Color.FromHex("#454545")
                }
            };
            Grid.SetRow(closeImage, 0);
            Grid.SetColumn(closeImage, 1);
            var closeTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            closeTap.Tapped += OnClickedOutside;
            closeImage.GestureRecognizers.Add(closeTap);
            titleGrid.Children.Add(closeImage);

            SelectedProjectInfo.Content = titleGrid;
            headerGrid.Children.Add(SelectedProjectInfo);
            ShowProjectInfoName.Content = headerGrid;
            mainGrid.Children.Add(ShowProjectInfoName);

            // Project details
            ShowProjectInfo1 = new Frame
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0, 0, 0, 0),
                BorderColor = Color.Transparent
            };
            Grid.SetRow(ShowProjectInfo1, 1);
            Grid.SetColumn(ShowProjectInfo1, 1);
            ShowProjectInfo1.SetBinding(VisualElement.IsVisibleProperty, "ShowProjectInfo");
            var detailsContainer = new Grid();
            var detailsGrid = new Grid
            {
                Margin = new Thickness(20, 0, 0, 0),
                Padding = new Thickness(0),
                RowSpacing = OnIdiom(2d, 6d)
            };
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(OnIdiom(40d, 50d)) });

            var infoLayout = new StackLayout
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0)
            };
            Grid.SetRow(infoLayout, 0);
            infoLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowMap", converter: invertedBoolConverter));
            var infoGrid = new Grid
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                RowSpacing = OnIdiom(2d, 6d)
            };
            for (int i = 0; i < 8; i++)
                infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(OnIdiom(18d, 22d)) });
            infoGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(OnIdiom(18d, 30d)) });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            AddInfoRow(infoGrid, 0, AppResources.ProjectType, "ProjectType");
            AddInfoRow(infoGrid, 1, AppResources.Created, "Created");
            AddInfoRow(infoGrid, 2, AppResources.Modified, "Modified");
            AddInfoRow(infoGrid, 3, AppResources.Size, "Size");
            AddInfoRow(infoGrid, 4, AppResources.Positioning, "PositioningType");
            AddInfoRow(infoGrid, 5, AppResources.Instrument, "Antenna");
            AddInfoRow(infoGrid, 6, AppResources.Trig_dist, "TrigDist");
            AddInfoRow(infoGrid, 7, AppResources.Profiles, "ProfileCount");

            infoLayout.Children.Add(infoGrid);
            detailsGrid.Children.Add(infoLayout);

            var buttonLayout = new StackLayout();
            Grid.SetRow(buttonLayout, 1);
            var buttonGrid = new Grid();
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

            ProjectDeleteButton = new Button
            {
                Margin = new Thickness(0, 0, 0, 0),
                Text = AppResources.Delete,
                CornerRadius = 3,
                WidthRequest = 150
            };
            Grid.SetColumn(ProjectDeleteButton, 0);
            ProjectDeleteButton.SetBinding(Button.CommandProperty, "DeleteProjectCmd");
            buttonGrid.Children.Add(ProjectDeleteButton);

            ProjectOpenButton = new Button
            {
                CornerRadius = 3,
                Margin = new Thickness(0, 0, 0, 0),
                Text = AppResources.Open,
                WidthRequest = 150
            };
            Grid.SetColumn(ProjectOpenButton, 2);
            ProjectOpenButton.SetBinding(Button.CommandProperty, "OpenProjectCmd");
            buttonGrid.Children.Add(ProjectOpenButton);

            buttonLayout.Children.Add(buttonGrid);
            detailsGrid.Children.Add(buttonLayout);
            detailsContainer.Children.Add(detailsGrid);
            ShowProjectInfo1.Content = detailsContainer;
            mainGrid.Children.Add(ShowProjectInfo1);

            panelLayout.Children.Add(mainGrid);
            panel.Content = panelLayout;
            background.Children.Add(panel);
            Content = background;
        }
    }
}
