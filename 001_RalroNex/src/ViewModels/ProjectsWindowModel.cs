/*
 * Backs a project-browser screen. Every ProjectsWindowModel object is a thin facade, and its
 * members forward to one static ProjectsWindowModelInstance, so all facades share the same state
 * and the same PropertyChanged subscribers. The instance asks IProjectService for the project
 * list. It sorts the list by a key that cycles through ProjectInfoSort, with a toggled direction,
 * and turns each ProjectInfo into a ProjectInfoThumbnail card. Selecting a card re-parses that
 * project's folder to fill the detail properties. The commands built in the facade constructor
 * drive loading, sorting, deleting and opening projects; opening records the project in
 * Preferences and navigates the root page.
 */
using RalroNex.Interfaces;
using MoreLinq;
using RalroNex.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using RalroNex.Models;
using RalroNex.Models.Enums;
using System.Runtime.CompilerServices;
using RalroNex.Resx;
using RalroNex.Views;
using System.Threading.Tasks;

using RalroNex.Services;

namespace RalroNex.ViewModels
{
	/// <summary>
	/// A facade with no state of its own. Apart from the command objects, each member reads or
	/// writes the shared _instance, so a value set through one facade is visible through every
	/// other.
	/// </summary>
	public class ProjectsWindowModel : IProjectsWindowModel, INotifyPropertyChanged
	{
		/// <summary>
		/// Holds the single shared instance. It is null until the first facade constructor runs.
		/// Because every forwarding member is an instance member, a constructor has always run
		/// before any of them can use it.
		/// </summary>
		private static ProjectsWindowModelInstance _instance;
		/// <summary>
		/// Guards the lazy creation in the constructor, so facades built on different threads still
		/// end up with exactly one shared instance.
		/// </summary>
		private static readonly object _instanceLock = new object();

		public ICommand StopShowAllProjectsCmd { get; private set; }
		public ICommand ShowAllProjectsCmd { get; private set; }
		public ICommand OpenProjectCmd { get; private set; }
		public ICommand ShowDetailsCmd { get; private set; }
		public ICommand DeleteProjectCmd { get; private set; }
		public ICommand SortProjectByCmd { get; private set; }
		public ICommand SortProjectAscDescCmd { get; private set; }
		public ICommand SwitchMapInfoCmd { get; private set; }

		public void RefreshProjectInfoThumbnails ()
		{
			_instance.RefreshProjectInfoThumbnails ();
		}

		public void StopShowAllProjects ()
		{
			_instance.StopShowAllProjects ();
		}

		/// <summary>
		/// The inner method is async and its Task is discarded here. This call returns once the
		/// inner method reaches its first await, which is before the project list has been loaded.
		/// </summary>
		public void ShowAllProjects ()
		{
			_instance.ShowAllProjects ();
		}

		/// <summary>
		/// These forwarding properties raise no events themselves. Change notifications come from
		/// the inner setters and reach subscribers through the forwarded PropertyChanged event.
		/// </summary>
		public bool ShowProjectInfo
		{
			get => _instance.ShowProjectInfo;
			set => _instance.ShowProjectInfo = value;
		}

		public ProjectInfoThumbnail SelectedProjectInfoThumbnail
		{
			get => _instance.SelectedProjectInfoThumbnail;
			set => _instance.SelectedProjectInfoThumbnail = value;
		}

		public bool ShowProjects
		{
			get => _instance.ShowProjects; 
			set => _instance.ShowProjects = value;
		}

		public bool ShowListView
		{
			get => _instance.ShowListView;
			set => _instance.ShowListView = value;
		}

		public ObservableCollection<ProjectInfoThumbnail> ProjectInfoThumbnails
		{
			get => _instance.ProjectInfoThumbnails;
			set => _instance.ProjectInfoThumbnails = value;
		}


		public bool ShowMap
		{
			get => _instance.ShowMap;
			set => _instance.ShowMap = value;
		}

		public string PositioningType
		{
			get => _instance.PositioningType;
			set => _instance.PositioningType = value;
		}

		public string TrigDist
		{
			get => _instance.TrigDist;
			set => _instance.TrigDist = value;
		}

		public string Antenna
		{
			get => _instance.Antenna;
			set => _instance.Antenna = value;
		}

		public bool SortProjectAscending
		{
			get => _instance.SortProjectAscending;
			set => _instance.SortProjectAscending = value;
		}

		public string ProjectInfoSortLabel
		{
			get => _instance.ProjectInfoSortLabel;
			set => _instance.ProjectInfoSortLabel = value;
		}

		public string MapOrInfoText
		{
			get => _instance.MapOrInfoText;
			set => _instance.MapOrInfoText = value;
		}

		// thumbnail info
		public string ProjectName
		{
			get => _instance.ProjectName;
			set => _instance.ProjectName = value;
		}

		public string FileName
		{
			get => _instance.FileName;
			set => _instance.FileName = value;
		}

		public string ProjectType
		{
			get => _instance.ProjectType;
			set => _instance.ProjectType = value;
		}

		public string ProjectId
		{
			get => _instance.ProjectId;
			set => _instance.ProjectId = value;
		}

		public string TemplateMarkerSet
		{
			get => _instance.TemplateMarkerSet;
			set => _instance.TemplateMarkerSet = value;
		}

		public string HorizontalLineSpacing
		{
			get => _instance.HorizontalLineSpacing;
			set => _instance.HorizontalLineSpacing = value;
		}

		public string VerticalLineSpacing
		{
			get => _instance.VerticalLineSpacing;
			set => _instance.VerticalLineSpacing = value;
		}

		public string Location
		{
			get => _instance.Location;
			set => _instance.Location = value;
		}

		public string Size
		{
			get => _instance.Size;
			set => _instance.Size = value;
		}

		public string Created
		{
			get => _instance.Created;
			set => _instance.Created = value;
		}

		public string Modified
		{
			get => _instance.Modified;
			set => _instance.Modified = value;
		}

		public string ProfileCount
		{
			get => _instance.ProfileCount;
			set => _instance.ProfileCount = value;
		}

		public string ImageUrl
		{
			get => _instance.ImageUrl;
			set => _instance.ImageUrl = value;
		}

		/// <summary>
		/// The shared instance is created only once, but each facade gets its own set of Command
		/// objects. All of those commands call into the same instance. For async targets the
		/// lambdas discard the returned Task.
		/// </summary>
		public ProjectsWindowModel()
		{
			lock (_instanceLock)
			{
				if (_instance == null)
				{
					_instance = new ProjectsWindowModelInstance();
				}
			}

			ShowAllProjectsCmd = new Command (() => _instance.ShowAllProjects());
			StopShowAllProjectsCmd = new Command(() => _instance.StopShowAllProjects());
			OpenProjectCmd = new Command (() => _instance.OpenProject ());
			DeleteProjectCmd = new Command(() => _instance.DeleteProject());
			SortProjectByCmd = new Command(() => _instance.SortProjectBy());
			SortProjectAscDescCmd = new Command(() => _instance.SortProjectAscDesc());
			SwitchMapInfoCmd = new Command(() => _instance.SwitchMapInfo());
		}

		/// <summary>
		/// Handlers attach directly to the shared instance's event. The sender in every
		/// notification is therefore the inner instance, not the facade the handler subscribed
		/// through.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add =>_instance.PropertyChanged += value;
			remove => _instance.PropertyChanged -= value;
		}

		/// <summary>
		/// Owns all state and behavior. Nearly every setter stores its value and raises
		/// PropertyChanged with the property's own name.
		/// </summary>
		private sealed class ProjectsWindowModelInstance : INotifyPropertyChanged
		{
			private readonly IProjectService _projectService;
			private readonly IToaster _toaster;
			private ProjectInfoSort _sortProjectBy;
			private readonly IActorSystemService _actorSystemService;
			private bool _showProjectInfo;
			private bool _showProjects;
			private string _antenna;
			private string _positioningType;
			private string _trigDist;
			private ObservableCollection<ProjectInfoThumbnail> _projectInfoThumbnails;
			private bool _ShowListView;
			private ProjectInfoThumbnail _selectedProjectInfoThumbnail;
			private object _context;
			private RalroNex.Map.Action _action;
			private bool _showMap;
			private bool _sortProjectAscending;
			private string _mapOrInfoText;
			private string _projectInfoSortLabel;
			private string _projectName;
			private string _fileName;
			private string _projectType;
			private string _projectId;
			private string _templateMarkerSet;
			private string _horizontalLineSpacing;
			private string _verticalLineSpacing;
			private string _location;
			private string _size;
			private string _created;
			private string _modified;
			private string _profileCount;
			private string _imageUrl;

			/// <summary>
			/// The as-cast yields null when the application's main page is not a MainPage.
			/// </summary>
			private MainPage RootPage => Application.Current.MainPage as MainPage;

			/// <summary>
			/// The working sort direction used by RefreshProjectInfoThumbnails.
			/// SortProjectAscending is the bindable copy and is updated after each change to this
			/// field.
			/// </summary>
			private bool _sortAscending = true;

			/// <summary>
			/// Services are resolved through DependencyService when the instance is built. The
			/// initial key is CreateDate, so UpdateProjectSort sets the label to Created and the
			/// direction to descending. MapOrInfoText stays null until SwitchMapInfo first runs.
			/// </summary>
			public ProjectsWindowModelInstance ()
			{
				_projectService = DependencyService.Get<IProjectService>();
				_actorSystemService = DependencyService.Get<IActorSystemService>();
				_toaster = DependencyService.Get<IToaster>();
				ShowProjects = false;
				ShowProjectInfo = false;
				_sortProjectBy = ProjectInfoSort.CreateDate;
				UpdateProjectSort ();
				_showMap = false;
			}

			public bool ShowProjectInfo
			{
				get => _showProjectInfo;
				set
				{
                   _showProjectInfo = value;
                   OnPropertyChanged();
                }
			}

			public bool ShowProjects
			{
				get => _showProjects; 
				set
				{
					_showProjects = value;
					OnPropertyChanged ();
				}
			}

			public string Antenna
			{
				get => _antenna;
				set
				{
					_antenna = value;
					OnPropertyChanged();
				}
			}

			public string PositioningType
			{
				get => _positioningType;
				set
				{
					_positioningType = value;
					OnPropertyChanged();
				}
			}

			public string TrigDist
			{
				get => _trigDist;
				set
				{
					_trigDist = value;
					OnPropertyChanged();
				}
			}

			public ObservableCollection<ProjectInfoThumbnail> ProjectInfoThumbnails
			{
				get => _projectInfoThumbnails;
				set
				{
					_projectInfoThumbnails = value;
					OnPropertyChanged();
				}
			}

			public bool ShowListView
			{
				get => _ShowListView;
				set
				{
					_ShowListView = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// Builds one display card from a ProjectInfo. As a side effect it overwrites the
			/// shared Antenna, PositioningType and TrigDist properties with this project's values,
			/// so during a refresh the last project processed leaves its values there. Any
			/// exception is logged, and the method returns null.
			/// </summary>
			private ProjectInfoThumbnail GetProjectInfoThumbnail (ProjectInfo projectInfo)
			{
				try
				{
					var enUsCulture = new System.Globalization.CultureInfo("en-us");
					// The en-us culture fixes the decimal point. For example, a 3D project with
					// spacings 0.5 and 1.25 gets the label "3D [0.50 / 1.25 m]". Every other type
					// gets "2D".
					var projectType = projectInfo.GetProjectType() == RalroNex.Models.Enums.ProjectType.Project3D
						? $"3D [{projectInfo.HorizontalLinespacing.ToString("F2", enUsCulture)} / " +
						  $"{ projectInfo.VerticalLinespacing.ToString("F2", enUsCulture)} m]"
						: "2D";

					float totalProjectSize = 0;
					int profileCount = 0;
					string positionType = "";
					List<string> positionTypes = new List<string>();
					List<string> trigDists = new List<string>();
					List<string> antennas = new List<string>();

					if (projectInfo.Profiles != null)
					{
						profileCount = projectInfo.Profiles.Count;
						// Profiles are visited by Direction and then ProfileNumber. That order
						// decides the order of the first-seen values in the joined strings below.
						foreach (var profile in projectInfo.Profiles.OrderBy(p => p.Direction)
							.ThenBy(p => p.ProfileNumber).ToList())
						{
							// Parses everything after the first four characters of the name as an
							// integer. A name that is shorter or not numeric throws, and the whole
							// card becomes null.
							var profileNumber = Convert.ToInt32(profile.Name.Substring(4));
							// Counts 4 bytes per sample. For example, 500 traces × 1024 samples
							// gives 2,048,000 bytes, which is 2.048 in sizeInMb.
							float sizeInBytes = profile.Traces * profile.Samples * 4;
							totalProjectSize += sizeInBytes;
							float sizeInMb = sizeInBytes / 1000000.0f;

							string trigDist = "";

							// A distance interval takes priority, then a time interval, then the
							// Manual label. For example, DISTANCE_INTERVAL 0.05 becomes "5.00 cm"
							// and TIME_INTERVAL 0.1 becomes "0.10 s". These ToString calls use the
							// current culture, not en-us.
							if (profile.radFile.DISTANCE_INTERVAL > 0)
							{
								trigDist = (profile.radFile.DISTANCE_INTERVAL * 100.0).ToString("0.00") + " cm";
								var distance = (profile.radFile.LAST_TRACE * profile.radFile.DISTANCE_INTERVAL).ToString("0.0") + " m";
							}
							else if (profile.radFile.TIME_INTERVAL > 0)
							{
								trigDist = profile.radFile.TIME_INTERVAL.ToString("0.00") + " s";
								var time = (profile.radFile.LAST_TRACE * profile.radFile.TIME_INTERVAL).ToString("0.0") + " s";
							}
							else
							{
								trigDist = AppResources.Manual;
								var traces = profile.radFile.LAST_TRACE + $" {AppResources.traces}";
							}

							// Keeps only distinct values, in first-seen order. For example,
							// profiles at 5.00 cm, 5.00 cm and Manual join into "5.00 cm/Manual".
							if (!trigDists.Contains(trigDist)) trigDists.Add(trigDist);
							
							positionType = GetPositionTypeFromProfile(profile);
							if (!positionTypes.Contains(positionType)) positionTypes.Add(positionType);

							// antennas			
							string antennaName = GetReadableAntennaName(string.IsNullOrEmpty(profile.radFile.ANTENNAS) ? "--" : profile.radFile.ANTENNAS);
							if (!antennas.Contains(antennaName)) antennas.Add(antennaName);

							// positionType
							positionType = GetPositionTypeFromProfile(profile);
							if (!positionTypes.Contains(positionType)) positionTypes.Add(positionType);
							
						}

						// These three properties are set only when Profiles is non-null. Otherwise
						// they keep whatever the previous card left.
						Antenna = antennas.Count > 0 ? string.Join("/", antennas) : "--";
						PositioningType = positionTypes.Count > 0 ? string.Join("/", positionTypes) : "--";
						TrigDist = trigDists.Count > 0 ? string.Join("/", trigDists) : "--";
					}

					// Missing timestamps fall back to the Unix epoch in UTC, so FromUtcString
					// always receives a non-empty value. The raw strings are still used for
					// sorting.
					var createdUtc = string.IsNullOrEmpty(projectInfo.Created) ? "1970-01-01T00:00:00Z" : projectInfo.Created;
					var modifiedUtc = string.IsNullOrEmpty(projectInfo.Modified) ? "1970-01-01T00:00:00Z" : projectInfo.Modified;
					
					// FileName is filled with the folder path, and TemplateMarkerSet is always
					// empty. The spacing fields compare the ProjectType string with the enum name.
					// ImageUrl shows the 2D image only for Project2D and the 3D image for every
					// other type.
					var projectInfoThumbnail = new ProjectInfoThumbnail
					{
						ProjectFolderPath = projectInfo.ProjectFolderPath,
						ProjectName = projectInfo.ProjectName,
						FileName = projectInfo.ProjectFolderPath,
						ProjectType = projectType,
						ProjectId = projectInfo.ProjectId,
						TemplateMarkerSet = "",
						HorizontalLineSpacing =  projectInfo.ProjectType == RalroNex.Models.Enums.ProjectType.Project3D.ToString() ? projectInfo.HorizontalLinespacing.ToString("F2", enUsCulture): "--",
						VerticalLineSpacing =  projectInfo.ProjectType == RalroNex.Models.Enums.ProjectType.Project3D.ToString() ? projectInfo.VerticalLinespacing.ToString("F2", enUsCulture) : "--",
						Geocode = string.IsNullOrEmpty(projectInfo.Geocode) ? "N/A" : projectInfo.Geocode,
						Size = projectInfo.Size,
						Created = DateTimeUtilities.ToDisplayFormat(DateTimeUtilities.FromUtcString(createdUtc)),
						Modified = DateTimeUtilities.ToDisplayFormat(DateTimeUtilities.FromUtcString(modifiedUtc)),
						ProfileCount = profileCount.ToString(),
						ImageUrl = projectInfo.GetProjectType() == RalroNex.Models.Enums.ProjectType.Project2D ? "Project2D.png" : "Project3D.png"
					};

					return projectInfoThumbnail;
				}
				catch (Exception e)
				{
					_actorSystemService.Log(Services.Messages.SEVERITY.Error, "GetProjectInfoThumbnail: Unexpected exception " + e.ToString());
					return null;
				}
			}

			/// <summary>
			/// Keeps the first space-separated token and expands "EL" to "EL Core". For example,
			/// "EL 400" becomes "EL Core" and "X 200" becomes "X".
			/// </summary>
			private static string GetReadableAntennaName(string antennas)
			{
				return antennas.Split(' ')[0] == "EL" ? "EL Core" : antennas.Split(' ')[0];
			}

			/// <summary>
			/// POSITION_TYPE values 0 to 3 are looked up in Constants.PositionSettingToLabel. Any
			/// other value yields "Pos:N/A".
			/// </summary>
			private static string GetPositionTypeFromProfile(ProfileInfo profile)
			{
				switch (profile.radFile.POSITION_TYPE)
				{
					case 0: 
						return Constants.PositionSettingToLabel[profile.radFile.POSITION_TYPE];
					case 1: 
						return Constants.PositionSettingToLabel[profile.radFile.POSITION_TYPE];
					case 2:
						return Constants.PositionSettingToLabel[profile.radFile.POSITION_TYPE];
					case 3:
						return Constants.PositionSettingToLabel[profile.radFile.POSITION_TYPE];
					default:
						return $"Pos:N/A";
				}
			}

			/// <summary>
			/// Rebuilds the card list from the service. It replaces the collection object rather
			/// than editing it, so bindings react to the ProjectInfoThumbnails property change. If
			/// anything throws, including a null list from the service, the error is logged and the
			/// previous collection stays in place.
			/// </summary>
			public void RefreshProjectInfoThumbnails ()
			{
				try
				{
					List<ProjectInfo> projectInfoList = _projectService.GetProjectInfoList();

					if (projectInfoList.Count > 0)
					{
						var projectInfoThumbnails = new ObservableCollection<ProjectInfoThumbnail>();
						int ncard = 0;
						List<ProjectInfo> list = null;

						// Every key except ProjectName breaks ties by ProjectName in ascending
						// order, whichever direction is chosen. Created and Modified are compared
						// as raw strings, so empty values sort first in ascending order.
						switch (_sortProjectBy)
						{
						   case ProjectInfoSort.ProjectName:
							   if (_sortAscending)
								   list = projectInfoList.OrderBy(p => p.ProjectName).ToList();
							   else
								   list = projectInfoList.OrderByDescending(p => p.ProjectName).ToList();
							   break;
						   		
						   case ProjectInfoSort.Size:
							   if (_sortAscending)
								   list = projectInfoList.OrderBy(p => p.Size).ThenBy(p => p.ProjectName).ToList();
							   else
								   list = projectInfoList.OrderByDescending(p => p.Size).ThenBy(p => p.ProjectName).ToList();
							   break;

						   case ProjectInfoSort.ProfileCount:
							   if (_sortAscending)
								   list = projectInfoList.OrderBy(p => p.ProfileCount).ThenBy(p => p.ProjectName).ToList();
							   else
								   list = projectInfoList.OrderByDescending(p => p.ProfileCount).ThenBy(p => p.ProjectName).ToList();
							   break;

						   case ProjectInfoSort.CreateDate:
							   if (_sortAscending)
								   list = projectInfoList.OrderBy(p => p.Created).ThenBy(p => p.ProjectName).ToList();
							   else
								   list = projectInfoList.OrderByDescending(p => p.Created).ThenBy(p => p.ProjectName).ToList();
							   break;

						   case ProjectInfoSort.Modified:
							   if (_sortAscending)
							   	list = projectInfoList.OrderBy(p => p.Modified).ThenBy(p => p.ProjectName).ToList();
							   else
							   	list = projectInfoList.OrderByDescending(p => p.Modified).ThenBy(p => p.ProjectName).ToList();
							   break;

						   default:
							   list = projectInfoList;
							   break;
					   }

						// Cards that fail to build are skipped. Option1 always shows the creation
						// date. Option2 shows profiles for ProfileCount, the modified date for
						// Modified, and the formatted size for every other key.
						foreach (ProjectInfo pInfo in list)
						{
							// If GetProjectInfoThumbnail returned null, only that one card is
							// skipped and the rest of the refresh continues.
							ProjectInfoThumbnail card = GetProjectInfoThumbnail(pInfo);
							if (card == null) continue;
							card.Option1Label = AppResources.CreatedColon;
							card.Option1 = card.Created;
							switch(_sortProjectBy)
							{
								case ProjectInfoSort.ProfileCount:
									card.Option2Label = AppResources.ProfilesColon;
									card.Option2 = pInfo.ProfileCount.ToString();
									break;

								case ProjectInfoSort.Modified:
									card.Option2Label = AppResources.ModifiedColon;
									card.Option2 = card.Modified;
									break;

								default:
									card.Option2Label = AppResources.SizeColon;
									card.Option2 = Services.Utils.FileSizeFormatter.SizeSuffix(card.Size, 1);
									break;
							}

							ncard++;
							projectInfoThumbnails.Add(card);
						}

						// Assigning the selection through its property hides the info panel
						// whenever a card had been selected.
						ProjectInfoThumbnails = projectInfoThumbnails;
						SelectedProjectInfoThumbnail = null;
					}
					else
					{
						ProjectInfoThumbnails = new ObservableCollection<ProjectInfoThumbnail>();
						// This writes the field directly, so no PropertyChanged fires and
						// ShowProjectInfo keeps its current value.
						_selectedProjectInfoThumbnail = null;
					}

				}
				catch (Exception e)
				{
					_actorSystemService.Log(Services.Messages.SEVERITY.Error, "RefreshProjectInfoThumbnails: Unexpected exception " + e.ToString());
				}
			}


			/// <summary>
			/// The order of steps matters. The method resets the list view and selection, then
			/// replaces any open dialog with a loading dialog. The short delay yields so the dialog
			/// can appear before the synchronous refresh runs. If no cards result, it shows a toast
			/// and leaves ShowProjects unchanged.
			/// </summary>
			public async Task ShowAllProjects()
			{
				ShowListView = true;
				ShowProjectInfo = false;
				SelectedProjectInfoThumbnail = null;

				Services.Utils.Helpers.HideGenericDialog();
				Services.Utils.Helpers.ShowGenericDialog($"{AppResources.Loadingprojects}\n\n");
				await Task.Delay(10);
				RefreshProjectInfoThumbnails ();

				if (ProjectInfoThumbnails == null || ProjectInfoThumbnails.Count == 0)
				{
					_toaster.LongAlert(AppResources.Noprojectsfound);
					Services.Utils.Helpers.HideGenericDialog();
					return;
				}

				Services.Utils.Helpers.HideGenericDialog();
				ShowProjects = true;
			}

			public void StopShowAllProjects()
			{
				ShowProjects = false;
			}

			/// <summary>
			/// Sets the label and default direction for the current key. ProjectName, and any
			/// undefined key, sorts ascending; every other key sorts descending. The bindable
			/// SortProjectAscending is updated to match.
			/// </summary>
			private void UpdateProjectSort()
			{
				string label = "";
				switch (_sortProjectBy)
				{
					case ProjectInfoSort.ProjectName:
					default:
						label = AppResources.Name;
						_sortAscending = true;
						break;
					case ProjectInfoSort.Size:
						label = AppResources.Size;
						_sortAscending = false;
						break;
					case ProjectInfoSort.ProfileCount:
						label = AppResources.Profiles;
						_sortAscending = false;
						break;
					case ProjectInfoSort.CreateDate:
						label = AppResources.Created;
						_sortAscending = false;
						break;
					case ProjectInfoSort.Modified:
						label = AppResources.Modified;
						_sortAscending = false;
						break;
				}

				ProjectInfoSortLabel = label;
				SortProjectAscending = _sortAscending;
			}

			/// <summary>
			/// Flips only the direction. The key stays the same, and the list is rebuilt at once.
			/// </summary>
			public void SortProjectAscDesc ()
			{
				_sortAscending = !_sortAscending;
				SortProjectAscending = _sortAscending;
				RefreshProjectInfoThumbnails();
			}

			private bool GetInitialSortOrder(ProjectInfoSort projectInfoSort)
			{
				if (ProjectInfoSort.CreateDate == projectInfoSort) return false;
				if (ProjectInfoSort.Modified == projectInfoSort) return false;
				return true;
			}

			/// <summary>
			/// Advances to the next enum value by its integer. When that integer is not defined,
			/// the key wraps to ProjectName. For example, from the highest defined value the key
			/// returns to ProjectName.
			/// </summary>
			public void SortProjectBy()
			{
				int sortId = (int)_sortProjectBy + 1;
				bool exists = Enum.IsDefined(typeof(ProjectInfoSort), sortId);

				if (exists)
				{
					_sortProjectBy = (ProjectInfoSort) sortId;
				}
				else
				{
					_sortProjectBy = ProjectInfoSort.ProjectName;
				}

				_sortAscending = GetInitialSortOrder(_sortProjectBy);
				// UpdateProjectSort overwrites the direction from GetInitialSortOrder. As a
				// result, Size and ProfileCount end up descending even though GetInitialSortOrder
				// returns true for them.
				UpdateProjectSort();
				RefreshProjectInfoThumbnails();
			}

			/// <summary>
			/// The label reads "Map" while the map is shown and "Info" otherwise.
			/// </summary>
			public void SwitchMapInfo ()
			{
				ShowMap = !ShowMap;
                MapOrInfoText = _showMap ? "Map" : "Info";
			}

			/// <summary>
			/// Uses the selected card's name. An empty name does nothing. After the user confirms,
			/// the project is deleted by name and ShowAllProjects reloads the list and clears the
			/// selection. That reload is not awaited, so the result toast appears while loading is
			/// still running.
			/// </summary>
			public async Task DeleteProject()
			{
				string projectName = _selectedProjectInfoThumbnail.ProjectName;

				if (projectName != "")
				{
					var delete = await Application.Current.MainPage.DisplayAlert(
						$"{AppResources.Delete} {projectName}?", AppResources.ThisProjAndAllContDeleted, AppResources.Delete, AppResources.Cancel);

					if (delete)
					{
						bool deleted = _projectService.DeleteProject(projectName);
						ShowAllProjects();
						_toaster.LongAlert(deleted ? $"{projectName} {AppResources.deleted}" : $"{AppResources.FailedToDeleteProject} {projectName}");
					}
					else
					{
						_toaster.LongAlert(AppResources.Cancelled);
					}
				}
			}

			/// <summary>
			/// Maps the open project's type to menu index 3 (2D) or 4 (3D) for NavigateFromMenu.
			/// Any other type returns 0, and a failure toast is posted on the main thread.
			/// </summary>
			private int GetMenuItemType()
			{
				var projectType = _projectService.GetProjectType();
				var menuType = 0;

				switch (projectType)
				{
					case RalroNex.Models.Enums.ProjectType.Project2D:
						menuType = 3;
						break;
					case RalroNex.Models.Enums.ProjectType.Project3D:
						menuType = 4;
						break;
					default:
						Device.BeginInvokeOnMainThread(() =>
						{
							_toaster.LongAlert(AppResources.FailedToLoadBadProjType);
						});

						break;
				}

				return menuType;
			}

			/// <summary>
			/// Reopens through the service only when the selected name differs from the current
			/// project's name. On success it stores the id and name in Preferences, then waits,
			/// hides the list and navigates. On an open failure it hides the dialog and returns
			/// without navigating. Exceptions are logged as warnings, and the dialog is hidden.
			/// </summary>
			public async Task OpenProject()
			{
				try
				{
					int menuType = 0;
					string projectName = _selectedProjectInfoThumbnail.ProjectName;
					var oldProject = _projectService.GetCurrentProject();
					var oldProjectName = oldProject == null ? "" : oldProject.ProjectName;

					if (projectName == "")
					{
						_toaster.ShortAlert(AppResources.Cancelled);
						return;
					}

					Services.Utils.Helpers.HideGenericDialog();
					Services.Utils.Helpers.ShowGenericDialog($"{AppResources.Loadingproject}\n\n");
					await Task.Delay(5);

					if (oldProjectName != projectName)
					{
						if (!_projectService.OpenProject(projectName))
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								_toaster.LongAlert($"{AppResources.FailedToLoadChooseNewProj}");
							});

							Services.Utils.Helpers.HideGenericDialog();
							return;
						}

						var projectId = _projectService.GetProjectId();
						Preferences.Set("CURRENTPROJECID", projectId);
						Preferences.Set("CURRENTPROJECTNAME", projectName);

						await Task.Delay(100);
					}

					menuType = GetMenuItemType();
					ShowProjects = false;

					await RootPage.NavigateFromMenu(menuType, true);
				}
				catch (Exception e)
				{
					_actorSystemService.Log(Services.Messages.SEVERITY.Warn, $"Failed to open project, {e.Message}");
					Services.Utils.Helpers.HideGenericDialog();
				}
			}

			/// <summary>
			/// Fills the detail properties for the selected card. A copy of the card is the
			/// fallback, and a fresh parse of the project folder replaces it when the parse
			/// succeeds. A successful rebuild also resets Antenna, PositioningType and TrigDist to
			/// this project's values. A null folder path logs a warning and changes nothing.
			/// </summary>
			private void UpdateSelectedProject()
			{
				if (_selectedProjectInfoThumbnail.ProjectFolderPath == null)
				{
					_actorSystemService.Log(Services.Messages.SEVERITY.Warn, "UpdateSelectedProject: _selectedProjectInfoThumbnail.ProjectFolderPath is null");
					return;
				}

				ProjectInfoThumbnail t = _selectedProjectInfoThumbnail.Copy ();

				if (_projectService.ParseProjectInfo(_selectedProjectInfoThumbnail.ProjectFolderPath, true, out var pInfo))
				{
					t = GetProjectInfoThumbnail (pInfo) ?? t;
				}

				ProjectName = t.ProjectName;
				FileName = t.FileName;
				ProjectType = t.ProjectType;
				ProjectId = t.ProjectId;
				TemplateMarkerSet = t.TemplateMarkerSet;
				HorizontalLineSpacing = t.HorizontalLineSpacing;
				VerticalLineSpacing = t.VerticalLineSpacing;
				Location = t.Geocode;
				Size = Services.Utils.FileSizeFormatter.SizeSuffix(t.Size, 1);
				Created = t.Created;
				Modified = t.Modified;
				ProfileCount = t.ProfileCount;
				ImageUrl = t.ImageUrl;
				
				ShowProjectInfo = true;
			}

			/// <summary>
			/// Uses reference equality, so assigning the same card again does nothing. Null hides
			/// the info panel. A card fills the details, and the change event fires only after they
			/// are updated.
			/// </summary>
			public ProjectInfoThumbnail SelectedProjectInfoThumbnail
			{
				get => _selectedProjectInfoThumbnail;
				set
				{
					if (!ReferenceEquals(_selectedProjectInfoThumbnail, value))
					{
						_selectedProjectInfoThumbnail = value;
						if (_selectedProjectInfoThumbnail == null)
						{
							ShowProjectInfo = false;
						}
						else
						{
							UpdateSelectedProject();
						}

						OnPropertyChanged();
					}
				}
			}

			/// <summary>
			/// Context and Action exist only on the inner instance, and the facade exposes neither.
			/// </summary>
			public object Context
			{
				get => _context;
				set
				{
					_context = value;
					OnPropertyChanged();
				}
			}

			public RalroNex.Map.Action Action
			{
				get => _action;
				set
				{
					_action = value;
					OnPropertyChanged();
				}
			}

			public bool ShowMap
			{
				get => _showMap;
				set
				{
					_showMap = value;
					OnPropertyChanged();
				}
			}

			public bool SortProjectAscending
			{
				get => _sortProjectAscending;
				set
				{
					_sortProjectAscending = value;
					OnPropertyChanged();
				}
			}

            public string MapOrInfoText
			{
				get => _mapOrInfoText;
				set
				{
					_mapOrInfoText = value;
					OnPropertyChanged();
				}
            }

			public string ProjectInfoSortLabel
			{
				get => _projectInfoSortLabel;
				set
				{
					_projectInfoSortLabel = value;
					OnPropertyChanged();
				}
			}

			// thumbnail info

			public string ProjectName
			{
				get => _projectName;
				set
				{
					_projectName = value;
					OnPropertyChanged();
				}
			}

			public string FileName
			{
				get => _fileName;
				set
				{
					_fileName = value;
					OnPropertyChanged();
				}
			}

			public string ProjectType
			{
				get => _projectType;
				set
				{
					_projectType = value;
					OnPropertyChanged();
				}
			}

			public string ProjectId
			{
				get => _projectId;
				set
				{
					_projectId = value;
					OnPropertyChanged();
				}
			}

			public string TemplateMarkerSet
			{
				get => _templateMarkerSet;
				set
				{
					_templateMarkerSet = value;
					OnPropertyChanged();
				}
			}

			public string HorizontalLineSpacing
			{
				get => _horizontalLineSpacing;
				set
				{
					_horizontalLineSpacing = value;
					OnPropertyChanged();
				}
			}

			public string VerticalLineSpacing
			{
				get => _verticalLineSpacing;
				set
				{
					_verticalLineSpacing = value;
					OnPropertyChanged();
				}
			}

			public string Location
			{
				get => _location;
				set
				{
					_location = value;
					OnPropertyChanged();
				}
			}

			public string Size
			{
				get => _size;
				set
				{
					_size = value;
					OnPropertyChanged();
				}
			}

			public string Created
			{
				get => _created;
				set
				{
					_created = value;
					OnPropertyChanged();
				}
			}

			public string Modified
			{
				get => _modified;
				set
				{
					_modified = value;
					OnPropertyChanged();
				}
			}

			public string ProfileCount
			{
				get => _profileCount;
				set
				{
					_profileCount = value;
					OnPropertyChanged();
				}
			}

			public string ImageUrl
			{
				get => _imageUrl;
				set
				{
					_imageUrl = value;
					OnPropertyChanged();
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// CallerMemberName supplies the calling property's name, and the sender is always this
			/// inner instance.
			/// </summary>
			private void OnPropertyChanged([CallerMemberName]string name = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
