/*
 * Builds a slide-out marker menu in code, binds its actions by command name to the binding
 * context, and opens or closes it through ToggleMenu on tab taps, swipes and clicks.
 */
using System;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Linq;

using Rg.Plugins.Popup.Services;
using RalroNex.Resx;
using Xamarin.Forms.Internals;
using RalroNex.Models;


namespace RalroNex.UserControls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GXPageMarkerMenu : ContentView
	{
		public GXPageMarkerMenu()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The tablet grid has 17 rows: even rows are 1-unit separators and odd rows are star-sized
		/// items, so fitting sits in row 13 and its separator in row 14.
		/// </summary>
		private void InitializeComponent()
		{
			var separatorColor = Color.FromRgba(255, 255, 255, 64);
			var iconButtonBackground = Color.FromRgb(69, 69, 69);
			var resources = Application.Current.Resources;

			Label MenuLabel(string text) => new Label
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Text = text,
				TextColor = Color.White
			};

			Image MenuImage(ImageSource source)
			{
				var image = new Image
				{
					Margin = new Thickness(0, -5, 0, -5),
					HeightRequest = 55,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					Source = source,
					WidthRequest = 40
				};
				IconTintColorEffect.SetTintColor(image, Color.White);
				return image;
			}

			BoxView Separator() => new BoxView
			{
				Margin = new Thickness(0, 0, 0, 0),
				HeightRequest = 1,
				Color = separatorColor
			};

			TapGestureRecognizer CommandTap(string path)
			{
				var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				tap.SetBinding(TapGestureRecognizer.CommandProperty, path);
				return tap;
			}

			TapGestureRecognizer FittingTap()
			{
				var tap = CommandTap("HyperbolaFittingCmd");
				tap.CommandParameter = resources["TrueValue"];
				return tap;
			}

			TapGestureRecognizer PhotoTap()
			{
				var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				tap.Tapped += PhotoMenuButton_OnTapped;
				return tap;
			}

			FontImageSource TrashIcon() => new FontImageSource
			{
				FontFamily = (OnPlatform<string>)resources["FontFamilyName"],
				Glyph = "\uF1F8",
				Color = Color.Black
			};

			Label TabletLabel(string text)
			{
				var label = MenuLabel(text);
				Grid.SetRow(label, 0);
				return label;
			}

			Image TabletImage(Thickness margin)
			{
				var image = new Image
				{
					Margin = margin,
					HorizontalOptions = LayoutOptions.CenterAndExpand
				};
				Grid.SetRow(image, 1);
				IconTintColorEffect.SetTintColor(image, Color.White);
				return image;
			}

			BoxView TabletSeparator(int row)
			{
				var separator = new BoxView { Margin = new Thickness(0, 0, 0, 0), Color = separatorColor };
				Grid.SetRow(separator, row);
				return separator;
			}

			SlideMarkerMenu = this;
			Margin = new Thickness(0, 0, 0, 0);
			this.SetBinding(AbsoluteLayout.LayoutBoundsProperty, "MarkerMenuLayoutBounds");
			AbsoluteLayout.SetLayoutFlags(this, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.HeightProportional);
			CascadeInputTransparent = false;
			InputTransparent = true;
			TranslationX = 95;

			// Toggle tab
			var rotateTrigger = new DataTrigger(typeof(Image))
			{
				Binding = new Binding("IsShown", source: this),
				Value = "True"
			};
			rotateTrigger.EnterActions.Add(new ImageRotatorAction { ToDegree = 180 });
			rotateTrigger.ExitActions.Add(new ImageRotatorAction { ToDegree = 0 });
			var toggleImageStyle = new Style(typeof(Image));
			toggleImageStyle.Triggers.Add(rotateTrigger);

			toggleSlideImage = new Image
			{
				InputTransparent = true,
				Rotation = 180,
				Scale = 0.35,
				Source = "singleArrowLeft.png",
				Style = toggleImageStyle
			};

			var toggleTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			toggleTap.Tapped += ToggleMenu_OnTapped;
			var swipeLeft = new SwipeGestureRecognizer { Direction = SwipeDirection.Left };
			swipeLeft.Swiped += SwipeGestureRecognizer_Swiped;
			var swipeRight = new SwipeGestureRecognizer { Direction = SwipeDirection.Right };
			swipeRight.Swiped += SwipeGestureRecognizer_Swiped;

			var toggleTab = new PancakeView
			{
				Margin = new Thickness(0, 0, -1, 0),
				Padding = new Thickness(0),
				BackgroundColor = (Color)resources["TransparentDark50"],
				CornerRadius = new CornerRadius(60, 0, 60, 0),
				HeightRequest = 85,
				HorizontalOptions = LayoutOptions.End,
				InputTransparent = false,
				VerticalOptions = LayoutOptions.EndAndExpand,
				WidthRequest = 70,
				Content = toggleSlideImage
			};
			toggleTab.GestureRecognizers.Add(toggleTap);
			toggleTab.GestureRecognizers.Add(swipeLeft);
			toggleTab.GestureRecognizers.Add(swipeRight);

			// Map and marker buttons
			var mapButton = new Button
			{
				Margin = new Thickness(2, 2, 2, 2),
				Padding = new Thickness(5),
				BackgroundColor = iconButtonBackground,
				CornerRadius = 5,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
				Style = (Style)resources["FontAwsomeButton"],
				Text = "\uF279",
				TextColor = Color.LightGray
			};
			mapButton.Clicked += MapButton_Clicked;

			MapButtonFrame = new Frame
			{
				Margin = new Thickness(0, 0, 5, 0),
				Padding = new Thickness(0),
				BackgroundColor = Color.Black,
				CornerRadius = 5,
				HeightRequest = 50,
				Content = new Grid { BackgroundColor = Color.White, Children = { mapButton } }
			};

			MarkerButton = new Button
			{
				Margin = new Thickness(2, 2, 2, 2),
				Padding = new Thickness(5),
				BackgroundColor = iconButtonBackground,
				CornerRadius = 5,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
				Style = (Style)resources["FontAwsomeButton"],
				Text = "\uF0D8",
				TextColor = Color.LightGray
			};
			MarkerButton.Clicked += MarkerButton_Clicked;

			MarkerButtonFrame = new Frame
			{
				Margin = new Thickness(0, 0, 5, 0),
				Padding = new Thickness(0),
				BackgroundColor = Color.Black,
				CornerRadius = 5,
				HeightRequest = 50,
				Content = new Grid { BackgroundColor = Color.White, Children = { MarkerButton } }
			};

			var buttonBar = new PancakeView
			{
				HeightRequest = 50,
				InputTransparent = false,
				VerticalOptions = LayoutOptions.EndAndExpand,
				WidthRequest = 250,
				Content = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Spacing = 0,
					Children = { MapButtonFrame, MarkerButtonFrame }
				}
			};

			var tabColumn = new StackLayout
			{
				Padding = new Thickness(0),
				CascadeInputTransparent = false,
				InputTransparent = true,
				Orientation = StackOrientation.Vertical,
				Children = { toggleTab, buttonBar }
			};

			// Marker id
			MenuMarkerIDLabel = new Label
			{
				FontAttributes = FontAttributes.Bold,
				Text = AppResources.ID,
				TextColor = Color.White,
				VerticalOptions = LayoutOptions.End
			};
			MenuMarkerID = new Label
			{
				TextColor = Color.White,
				VerticalOptions = LayoutOptions.End
			};
			MenuMarkerID.SetBinding(Label.TextProperty, "MarkerID", BindingMode.TwoWay);

			var markerIdRow = new StackLayout
			{
				Margin = new Thickness(0, 10, 0, 0),
				HorizontalOptions = LayoutOptions.Center,
				Orientation = StackOrientation.Horizontal,
				Children = { MenuMarkerIDLabel, MenuMarkerID }
			};

			// Phone layout
			MarkerMoveLabel = MenuLabel(AppResources.Move);
			MarkerMoveButton = MenuImage("move.png");
			var moveRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { CommandTap("MarkerMoveCmd") },
				Children = { MarkerMoveLabel, MarkerMoveButton }
			};

			MarkerDeleteLabel = MenuLabel(AppResources.Delete);
			MarkerDeleteButton = MenuImage(TrashIcon());
			var deleteRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { CommandTap("DeleteMarkerCmd") },
				Children = { MarkerDeleteLabel, MarkerDeleteButton }
			};

			ScreenShotMenuLabel = MenuLabel(AppResources.Screenshot);
			ScreenShotMenuButton = MenuImage("screenshot.png");
			var screenshotRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { CommandTap("ScreenshotCmd") },
				Children = { ScreenShotMenuLabel, ScreenShotMenuButton }
			};

			PhotoLabel = MenuLabel(AppResources.Photo);
			PhotoMenuButton = MenuImage("photo.png");
			var photoRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { PhotoTap() },
				Children = { PhotoLabel, PhotoMenuButton }
			};
			photoRow.SetBinding(TouchEffect.LongPressCommandProperty, "LongPressPhotoCmd");

			AudioAnnotationMenuLabel = MenuLabel(AppResources.Audio);
			AudioAnnotationMenuButton = MenuImage("audio.png");
			var audioRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { CommandTap("RecordAudioCmd") },
				Children = { AudioAnnotationMenuLabel, AudioAnnotationMenuButton }
			};

			NotesMenuLabel = MenuLabel(AppResources.Text);
			NotesMenuButton = MenuImage("notes.png");
			var notesRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { CommandTap("TextButtonMarkerCmd") },
				Children = { NotesMenuLabel, NotesMenuButton }
			};
			notesRow.SetBinding(TouchEffect.LongPressCommandProperty, "LongPressPhotoCmd");

			MarkerHyperbolaFittingLabel = MenuLabel(AppResources.Fitting);
			MarkerHyperbolaFittingButton = MenuImage("hyperbolaMini.png");
			var fittingRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { FittingTap() },
				Children = { MarkerHyperbolaFittingLabel, MarkerHyperbolaFittingButton }
			};
			fittingRow.SetBinding(IsVisibleProperty, "IsObjectMarker");

			var fittingSeparator = Separator();
			fittingSeparator.SetBinding(IsVisibleProperty, "IsObjectMarker");

			SetDepthMenuLabel = MenuLabel(AppResources.Setdepth);
			SetDepthMenuButton = MenuImage("depth.png");
			var depthRow = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				GestureRecognizers = { CommandTap("SetKnownDepthCmd") },
				Children = { SetDepthMenuLabel, SetDepthMenuButton }
			};
			depthRow.SetBinding(IsVisibleProperty, "IsObjectMarker");

			var depthSeparator = Separator();
			depthSeparator.SetBinding(IsVisibleProperty, "IsObjectMarker");

			var phoneScroll = new ScrollView
			{
				Margin = new Thickness(0),
				Padding = new Thickness(0),
				Orientation = ScrollOrientation.Vertical,
				WidthRequest = 150,
				Content = new StackLayout
				{
					Padding = new Thickness(0),
					Orientation = StackOrientation.Vertical,
					VerticalOptions = LayoutOptions.StartAndExpand,
					Children =
					{
						Separator(),
						moveRow,
						Separator(),
						deleteRow,
						Separator(),
						screenshotRow,
						Separator(),
						photoRow,
						Separator(),
						audioRow,
						Separator(),
						notesRow,
						Separator(),
						fittingRow,
						fittingSeparator,
						depthRow,
						depthSeparator
					}
				}
			};

			// Tablet layout
			var tabletGrid = new Grid();
			for (int row = 0; row < 17; row++)
				tabletGrid.RowDefinitions.Add(new RowDefinition { Height = row % 2 == 0 ? new GridLength(1) : GridLength.Star });

			var tabletMoveImage = TabletImage(new Thickness(0, -5, 0, 0));
			tabletMoveImage.Source = "move.png";
			tabletMoveImage.WidthRequest = 40;
			var tabletMove = new Grid
			{
				GestureRecognizers = { CommandTap("MarkerMoveCmd") },
				Children = { TabletLabel(AppResources.Move), tabletMoveImage }
			};
			Grid.SetRow(tabletMove, 1);

			var tabletDeleteImage = TabletImage(new Thickness(0, -5, 0, 0));
			tabletDeleteImage.WidthRequest = 40;
			tabletDeleteImage.Source = TrashIcon();
			var tabletDelete = new Grid
			{
				GestureRecognizers = { CommandTap("DeleteMarkerCmd") },
				Children = { TabletLabel(AppResources.Delete), tabletDeleteImage }
			};
			Grid.SetRow(tabletDelete, 3);

			var tabletScreenshotImage = TabletImage(new Thickness(0, -5, 0, -5));
			tabletScreenshotImage.Aspect = Aspect.AspectFit;
			tabletScreenshotImage.Source = "screenshot.png";
			var tabletScreenshot = new Grid
			{
				GestureRecognizers = { CommandTap("ScreenshotCmd") },
				Children = { TabletLabel(AppResources.Screenshot), tabletScreenshotImage }
			};
			Grid.SetRow(tabletScreenshot, 5);

			var tabletPhotoImage = TabletImage(new Thickness(0, -5, 0, -5));
			tabletPhotoImage.Aspect = Aspect.AspectFit;
			tabletPhotoImage.Source = "photo.png";
			var tabletPhoto = new Grid
			{
				GestureRecognizers = { PhotoTap() },
				Children = { TabletLabel(AppResources.Photo), tabletPhotoImage }
			};
			Grid.SetRow(tabletPhoto, 7);
			tabletPhoto.SetBinding(TouchEffect.LongPressCommandProperty, "LongPressPhotoCmd");

			var tabletAudioImage = TabletImage(new Thickness(0, -5, 0, -5));
			tabletAudioImage.Aspect = Aspect.AspectFit;
			tabletAudioImage.Source = "audio.png";
			var tabletAudio = new Grid
			{
				GestureRecognizers = { CommandTap("RecordAudioCmd") },
				Children = { TabletLabel(AppResources.Audio), tabletAudioImage }
			};
			Grid.SetRow(tabletAudio, 9);

			var tabletNotesImage = TabletImage(new Thickness(0, -5, 0, -5));
			tabletNotesImage.Aspect = Aspect.AspectFit;
			tabletNotesImage.Source = "notes.png";
			var tabletNotes = new Grid
			{
				GestureRecognizers = { CommandTap("TextButtonMarkerCmd") },
				Children = { TabletLabel(AppResources.Text), tabletNotesImage }
			};
			Grid.SetRow(tabletNotes, 11);
			tabletNotes.SetBinding(TouchEffect.LongPressCommandProperty, "LongPressPhotoCmd");

			var tabletFittingLabel = TabletLabel(AppResources.Fitting);
			tabletFittingLabel.SetBinding(IsVisibleProperty, "IsObjectMarker");
			var tabletFittingImage = TabletImage(new Thickness(0, -5, 0, 0));
			tabletFittingImage.SetBinding(IsVisibleProperty, "IsObjectMarker");
			tabletFittingImage.Source = "hyperbolaMini.png";
			var tabletFitting = new Grid
			{
				HeightRequest = 0,
				GestureRecognizers = { FittingTap() },
				Children = { tabletFittingLabel, tabletFittingImage }
			};
			Grid.SetRow(tabletFitting, 13);
			tabletFitting.SetBinding(IsVisibleProperty, "IsObjectMarker");

			var tabletFittingSeparator = TabletSeparator(14);
			tabletFittingSeparator.SetBinding(IsVisibleProperty, "IsObjectMarker");

			var tabletDepthLabel = TabletLabel(AppResources.Setdepth);
			tabletDepthLabel.SetBinding(IsVisibleProperty, "IsObjectMarker");
			var tabletDepthImage = TabletImage(new Thickness(0, -5, 0, -5));
			tabletDepthImage.Aspect = Aspect.AspectFit;
			tabletDepthImage.SetBinding(IsVisibleProperty, "IsObjectMarker");
			tabletDepthImage.Source = "depth.png";
			var tabletDepth = new Grid
			{
				HeightRequest = 0,
				GestureRecognizers = { CommandTap("SetKnownDepthCmd") },
				Children = { tabletDepthLabel, tabletDepthImage }
			};
			Grid.SetRow(tabletDepth, 15);
			tabletDepth.SetBinding(IsVisibleProperty, "IsObjectMarker");

			var tabletDepthSeparator = TabletSeparator(16);
			tabletDepthSeparator.SetBinding(IsVisibleProperty, "IsObjectMarker");

			tabletGrid.Children.Add(tabletMove);
			tabletGrid.Children.Add(TabletSeparator(2));
			tabletGrid.Children.Add(tabletDelete);
			tabletGrid.Children.Add(TabletSeparator(4));
			tabletGrid.Children.Add(tabletScreenshot);
			tabletGrid.Children.Add(TabletSeparator(6));
			tabletGrid.Children.Add(tabletPhoto);
			tabletGrid.Children.Add(TabletSeparator(8));
			tabletGrid.Children.Add(tabletAudio);
			tabletGrid.Children.Add(TabletSeparator(10));
			tabletGrid.Children.Add(tabletNotes);
			tabletGrid.Children.Add(TabletSeparator(12));
			tabletGrid.Children.Add(tabletFitting);
			tabletGrid.Children.Add(tabletFittingSeparator);
			tabletGrid.Children.Add(tabletDepth);
			tabletGrid.Children.Add(tabletDepthSeparator);

			var idiomContent = new OnIdiom<View> { Phone = phoneScroll, Tablet = tabletGrid };

			var markerActions = new StackLayout
			{
				Padding = new Thickness(0),
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				WidthRequest = 130
			};
			markerActions.Children.Add(markerIdRow);
			markerActions.Children.Add(idiomContent);

			// Marker colours
			MarkerTypeLabel = new Label
			{
				Margin = new Thickness(5, 0, 0, 0),
				Text = AppResources.Color,
				TextColor = Color.White
			};

			MenuMarkerColorCollection = new CollectionView
			{
				ItemsLayout = LinearItemsLayout.Vertical,
				SelectionMode = SelectionMode.Single,
				VerticalOptions = LayoutOptions.StartAndExpand,
				ItemTemplate = new DataTemplate(LoadMarkerColorTemplate)
			};
			MenuMarkerColorCollection.SetBinding(ItemsView.ItemsSourceProperty, "MarkerColors");
			MenuMarkerColorCollection.SetBinding(SelectableItemsView.SelectedItemProperty, "MenuMarkerColor", BindingMode.TwoWay);

			var colorColumn = new StackLayout
			{
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				WidthRequest = 120,
				Children =
				{
					new StackLayout
					{
						Margin = new Thickness(0, 10, 0, 10),
						Orientation = StackOrientation.Horizontal,
						Children = { MarkerTypeLabel }
					},
					MenuMarkerColorCollection
				}
			};
			colorColumn.SetBinding(IsVisibleProperty, "IsObjectMarker");

			menuContent = new Frame
			{
				Margin = new Thickness(0),
				Padding = new Thickness(0),
				BackgroundColor = (Color)resources["TransparentDark50"],
				Opacity = 0,
				Content = new StackLayout
				{
					Padding = new Thickness(0),
					Orientation = StackOrientation.Horizontal,
					Spacing = 0,
					Children = { markerActions, colorColumn }
				}
			};
			menuContent.SetBinding(WidthRequestProperty, "MarkerMenuFrameWidth");

			Content = new StackLayout
			{
				Margin = new Thickness(0),
				CascadeInputTransparent = false,
				InputTransparent = true,
				Orientation = StackOrientation.Horizontal,
				Spacing = 0,
				Children = { tabColumn, menuContent }
			};
		}

		async void ToggleMenu_OnTapped(object sender, EventArgs e)
		{
			if (sender is ContentView)
				await ToggleMenu();
		}

		async void MapButton_Clicked(object sender, EventArgs e)
		{
			await ToggleMenu();
		}

		async void MarkerButton_Clicked(object sender, EventArgs e)
		{
			await ToggleMenu();
		}

		/// <summary>
		/// Swipes open or close the menu through ToggleMenu.
		/// </summary>
		async void SwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
		{
			// Each direction acts only from its matching state, so a left swipe does nothing while
			// the menu is shown.
			if (e.Direction == SwipeDirection.Left && !IsShown)
				await ToggleMenu();

			if (e.Direction == SwipeDirection.Right && IsShown)
				await ToggleMenu();
		}

		async void PhotoMenuButton_OnTapped(object sender, EventArgs e)
		{
			await ToggleMenu();
		}
	}

}
