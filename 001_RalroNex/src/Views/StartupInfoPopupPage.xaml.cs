/*
 * Shows a popup that cycles through four feature descriptions, each with a title, text and image,
 * and records whether the user skipped or asked to always skip. OnAppearing creates a new
 * completion source and shows the first feature, and OnDisappearing completes it. A caller can
 * therefore await PopupClosedTask after the page appears and then read GetSelection. On phones,
 * the constructor shrinks the image and fonts.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StartupInfoPopupPage
	{
		private TaskCompletionSource<bool> taskCompletionSource;
		public Task PopupClosedTask => taskCompletionSource.Task;
		/// <summary>
		/// -1 means the popup closed without Skip, 0 means Skip was pressed, and GetSelection
		/// returns 1 whenever the checkbox is ticked.
		/// </summary>
		private int _selection = -1;

		private int _featureIndex = 0;

		public StartupInfoPopupPage()
		{
			InitializeComponent();

			// Screens over 5 get a 200-high image and 0.9 fonts. Smaller screens get 150 and 0.8,
			// and the third button column is fixed at 250.
			if (!Globals.IsTablet)
			{
				if (Globals.ScreenDiagonal > 5)
				{
					InfoImage.HorizontalOptions = new LayoutOptions(LayoutAlignment.Start, false);
					InfoImage.Margin = new Thickness(30.0, 5.0, 30.0, 0);
					InfoImage.HeightRequest = 200;
					// This reads FeatureInfo's size before it is scaled, so both labels end up the
					// same size.
					FeatureTitle.FontSize = FeatureInfo.FontSize * 0.9;
					FeatureInfo.FontSize = FeatureInfo.FontSize * 0.9;
					InfoPage.VerticalOptions = new LayoutOptions(LayoutAlignment.End, false);
				}
				else
				{
					InfoImage.HorizontalOptions = new LayoutOptions(LayoutAlignment.Start, false);
					InfoImage.Margin = new Thickness(30.0, 5.0, 30.0, 0);
					InfoImage.HeightRequest = 150;
					FeatureTitle.FontSize = FeatureInfo.FontSize * 0.8;
					FeatureInfo.FontSize = FeatureInfo.FontSize * 0.8;

					InfoPage.VerticalOptions = new LayoutOptions(LayoutAlignment.End, true);

					ButtonGrid.ColumnDefinitions[2].Width = 250;
				}
			}
		}

		private void Button_OnClickedSkip(object sender, EventArgs e)
		{
			_selection = 0;
			PopupNavigation.Instance.PopAsync(true);
		}

		private void NextFeature()
		{
			_featureIndex++;

			string title = "";
			string text = "";
			string picture = "";

			switch (_featureIndex)
			{
				case 1:
					title = "Total Station positioning";
					text = "Support for using Total Station via bluetooth.";
					picture = "Feature001.jpg";
					break;
				case 2:
					title = "Custom wheels";
					text = "Support for adding and deleting custom wheels.";
					picture = "Feature002.jpg";
					break;
				case 3:
					title = "Wheel calibration";
					text = "(Re-) Calibration of default and custom wheels.";
					picture = "Feature003.jpg";
					break;
				case 4:
					title = "Help and Support page";
					text = "Request support directly from app.\n" +
						   "Possibility to attach project data and log files in request.";
					picture = "Feature004.jpg";
					// Resetting to 0 makes the next call wrap to feature 1, so Next loops 1, 2, 3,
					// 4, 1.
					_featureIndex = 0;
					break;
			}

			FeatureTitle.Text = title;
			FeatureInfo.Text = text;
			InfoImage.Source = picture;
		}
		
		private void Button_OnClickedNext(object sender, EventArgs e)
		{
			NextFeature();
		}

		internal int GetSelection()
		{
			if (SkipAlwaysCheckbox.IsChecked)
				_selection = 1;

			return _selection;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// A new source is created on each appearance because SetResult throws on a source that
			// has already completed.
			taskCompletionSource = new TaskCompletionSource<bool>();

			NextFeature();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			taskCompletionSource.SetResult(true);
		}
	}
}
