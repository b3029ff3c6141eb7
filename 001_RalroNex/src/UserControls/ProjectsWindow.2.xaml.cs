/*
 * Builds a project list for one of two modes: mode 1 offers open and delete, any other mode only
 * load, with the delete button hidden. The constructor copies the view model's projects, with null
 * entries dropped, into an observable collection bound to myCollection. A sortAscending flag picks
 * which of two arrow views is shown. An IsSelected flag, set through SelectChange and
 * SelectUnChange, decides whether "1" or "0" goes to the view model when SortLabel reports an
 * "IsSelected" change.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using RalroNex.Models;
using RalroNex.Controls;
using SkiaSharp.Extended.Iconify;
using RalroNex.ViewModels;


namespace RalroNex.UserControls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProjectsWindow : ContentView
	{
		OfflineProjectsViewModel offlineProjectsViewModel = new OfflineProjectsViewModel();
		ObservableCollection<DownloadedProjectsObject> myObservableProjectsCollection = new ObservableCollection<DownloadedProjectsObject>();
		Color lightblue = Color.FromHex("#ace8f5");
		Color manna = Color.FromHex("#8ecfde");
		bool sortAscending = true;

		public ProjectsWindow() 
		{
			InitializeComponent();

			// ob wir im Login oder Modus II sind
			if (SimpleWorkingObjects.GetSelectedProjectMode() == 1) {
				ProjectOpenButton.Text = Languages.GetTranslation("LIST_OPEN_SELECTED_PROJECT");
				ProjectDeleteButton.Text = Languages.GetTranslation("LIST_DELETE_SELECTED_PROJECT");
			} else { // Modus I: Beim Download gibt es nur den Button 'Laden', diesen ggf. anpassen
				ProjectOpenButton.Text = Languages.GetTranslation("LIST_LOAD_SELECTED_PROJECT");
				ProjectDeleteButton.Text = "";
				ProjectDeleteButton.IsVisible = false;
			}

			SortLabel.PropertyChanged += SortLabel_PropertyChanged;
			SetBackground();

			List<DownloadedProjectsObject> projects = offlineProjectsViewModel.AllProjects;
			// Ersteller sind zunächst alphabetisch sortiert, eventuell neu sortieren
			DownloadedProjectsObject.SortAlphabetically(projects);

			myCollection.IsGrouped = false;

			foreach (DownloadedProjectsObject projectElement in projects)
			{
				// Null entries are skipped so the item template never gets a null item.
				if (projectElement != null)
				{
					myObservableProjectsCollection.Add(projectElement);
				}
			}

			myCollection.ItemsSource = myObservableProjectsCollection;
			myCollection.ItemTemplate = new DataTemplate(CreateProjectItemView);

			SortLabel.Padding = SortLabel_Padding;
			SortLabel.Margin = SortLabel_Margin;
			myCollection.Margin = myCollection_Margin;

			// sortAscending starts true, so the up arrow shows first.
			StickSortDirection();

		}

		private void SetBackground ()
        {
			SortLabel.Padding = SortLabel_Padding;
			SortLabel.Margin = SortLabel_Margin;
			myCollection.Margin = myCollection_Margin ;
		}

		void SortLabel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{

			// The flag read here belongs to this view, not to SortLabel; changing it through
			// SelectChange raises no event by itself.
			if (e.PropertyName == "IsSelected")
			{
				if (IsSelected)
				{
					offlineProjectsViewModel.ChangePropertyInAllProjectsDownloaded("1");
				}
				else
				{
					offlineProjectsViewModel.ChangePropertyInAllProjectsDownloaded("0");
				}
			}
		}

		bool IsSelected { get; set; }

		private void StickSortDirection()
		{
			sortDirectionUp.IsVisible = sortAscending;
			sortDirectionDown.IsVisible = !sortAscending;
		}

		/// <summary>
		/// Only the arrow changes here; the items in myCollection are not reordered.
		/// </summary>
		public void SwitchSortDirection()
        {

			sortAscending = !sortAscending;

			StickSortDirection();

		}

		public void SelectChange()
		{
			IsSelected = true;
		}

		public void SelectUnChange()
		{
			IsSelected = false; ;
		}

		/// <summary>
		/// Stays null after ClearIndicesDeleted, so callers of GetIndicesDeleted must handle null.
		/// </summary>
		int[] indicesDeleted = null;

		public void ClearIndicesDeleted()
		{
			indicesDeleted = null;
		}

		public int[] GetIndicesDeleted()
		{
			return indicesDeleted;
		}


    }

}
