using System;
using System.Threading.Tasks;
using System.Windows.Input;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Resx;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The home page: new 2D and 3D projects, the project manager overlay, the cloud front end and
    /// the app's expiry check.
    /// </summary>
    public partial class HomeViewModel : BaseViewModel, IHomeViewModel
    {
        private readonly IProjectService _projectService;
        private readonly IToaster _toaster;
        private string _project2D;
        private string _project3D;
        private bool _isNotMeasuring = true;

        public ICommand ProjectsCmd { get; private set; }
        public ICommand CreateProject2D { get; private set; }
        public ICommand CreateProject3D { get; private set; }
        public ICommand CheckExpirationCmd { get; private set; }
        public ICommand PridaVexCmd { get; private set; }

        public HomeViewModel()
        {
            _projectService = DependencyService.Get<IProjectService>();
            _toaster = DependencyService.Get<IToaster>();

            var antennaService = DependencyService.Get<IAntennaService>();
            antennaService.OnMeasuringStarted(() => IsNotMeasuring = false);
            antennaService.OnMeasuringStopped(() => IsNotMeasuring = true);
            IsNotMeasuring = !Globals.Measuring;

            _project2D = NextProjectName(Constants.DEFAULT_2D_PROJECTNAME_PREFIX);
            _project3D = NextProjectName(Constants.DEFAULT_3D_PROJECTNAME_PREFIX);

            ProjectsCmd = new Command(() => ProjectsWindowModel?.ShowAllProjects());
            CreateProject2D = new Command(() => CreateProject(ProjectType.Project2D));
            CreateProject3D = new Command(() => CreateProject(ProjectType.Project3D));
            CheckExpirationCmd = new Command(async () => await CheckExpiration());
            PridaVexCmd = new Command(() => Device.OpenUri(new Uri(GetPridaVexFrontendUrl())));
        }

        /// <summary>
        /// The last day the app may be used is the day before this date.
        /// </summary>
        public static DateTime ExpirationDate =>
            Constants.EXPIRATION_START_TIME.AddDays(Constants.EXPIRATION_END_OFFSET_FROM_START_TIME);

        /// <summary>
        /// Whole days from the given day to the expiration date; 0 or less means expired.
        /// </summary>
        public static int DaysUntilExpiration(DateTime day)
        {
            return (ExpirationDate - day.Date).Days;
        }

        /// <summary>
        /// The front end that the stored cloud mode selects; an unknown mode gets production.
        /// </summary>
        public static string GetPridaVexFrontendUrl()
        {
            switch ((PridaVexUrlType)Preferences.Get(Constants.PREF_OBNEVAN_VISION_MODE, (int)PridaVexUrlType.Production))
            {
                case PridaVexUrlType.PreProd:
                    return Constants.OBNEVAN_VISION_STAGE_FRONTEND_URL;
                case PridaVexUrlType.Development:
                    return Constants.OBNEVAN_VISION_DEVELOPERS_FRONTEND_URL;
                default:
                    return Constants.OBNEVAN_VISION_PROD_FRONTEND_URL;
            }
        }

        public string Project2D
        {
            get => _project2D;
            set
            {
                _project2D = value;
                OnPropertyChanged();
            }
        }

        public string Project3D
        {
            get => _project3D;
            set
            {
                _project3D = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The projects overlay's visibility, kept by the shared project manager model.
        /// </summary>
        public bool ShowProjects
        {
            get => ProjectsWindowModel?.ShowProjects ?? false;
            set
            {
                if (ProjectsWindowModel != null)
                    ProjectsWindowModel.ShowProjects = value;
                OnPropertyChanged();
            }
        }

        public bool IsNotMeasuring
        {
            get => _isNotMeasuring;
            set
            {
                _isNotMeasuring = value;
                OnPropertyChanged();
            }
        }

        private static IProjectsWindowModel ProjectsWindowModel => DependencyService.Get<IProjectsWindowModel>();

        /// <summary>
        /// Sets Globals.AppVersionExpired from today's date and shows the expired message, or the
        /// warning in the last days before expiry.
        /// </summary>
        private async Task CheckExpiration()
        {
            int daysLeft = DaysUntilExpiration(DateTime.Now);
            Globals.AppVersionExpired = daysLeft <= 0;

            string message = null;
            if (Globals.AppVersionExpired)
                message = AppResources.ApplicationExpiredPleaseUpgrade;
            else if (daysLeft <= -Constants.EXPIRATION_WARNING_DAY_OFFSET_FROM_END_TIME)
                message = string.Format(AppResources.WillExpireInDaysWarning, daysLeft);

            var page = Application.Current?.MainPage;
            if (message != null && page != null)
                await page.DisplayAlert(AppResources.Applicationversionexpirationwarning, message, AppResources.OK);
        }

        /// <summary>
        /// Refused while the app is expired, for an empty name and for a name already taken.
        /// Otherwise the project is created, made current and opened on its measurement page.
        /// </summary>
        private void CreateProject(ProjectType projectType)
        {
            if (Globals.AppVersionExpired)
            {
                _toaster.LongAlert(AppResources.ApplicationExpiredPleaseUpgrade);
                return;
            }

            bool is3D = projectType == ProjectType.Project3D;
            string projectName = (is3D ? Project3D : Project2D)?.Trim();
            if (string.IsNullOrEmpty(projectName))
            {
                _toaster.LongAlert(AppResources.ProjectNameEmpty);
                return;
            }

            var templateMarkerSet = _projectService.GetCurrentTemplateMarkerSet();
            if (templateMarkerSet == null)
            {
                _projectService.SetCurrentTemplateMarkerSet(Preferences.Get(Constants.PREF_MARKERTEMPLATESELECTION, 0));
                templateMarkerSet = _projectService.GetCurrentTemplateMarkerSet();
            }

            var projectInfo = new ProjectInfo
            {
                ProjectName = projectName,
                ProjectType = projectType.ToString(),
                HorizontalLinespacing = is3D ? Constants.DEFAULT_LINESPACING : 0,
                VerticalLinespacing = is3D ? Constants.DEFAULT_LINESPACING : 0,
                TemplateMarkerSetId = templateMarkerSet?.ObjectID.ToString()
            };

            if (_projectService.ProjectExists(projectInfo))
            {
                _toaster.LongAlert(AppResources.ProjectNameTaken);
                return;
            }

            if (!_projectService.CreateNewProject(projectInfo))
            {
                _toaster.LongAlert(is3D ? AppResources.Failed3DProject : AppResources.Failed2DProject);
                return;
            }

            Preferences.Set(Constants.PREF_CURRENTPROJECTID, _projectService.GetProjectId());
            Preferences.Set(Constants.PREF_CURRENTPROJECTNAME, projectName);
            Preferences.Set(Constants.PREF_CURRENTPROJECTTYPE, projectType.ToString());

            if (is3D)
                Project3D = NextProjectName(Constants.DEFAULT_3D_PROJECTNAME_PREFIX);
            else
                Project2D = NextProjectName(Constants.DEFAULT_2D_PROJECTNAME_PREFIX);

            OpenMeasurementPage(is3D ? MenuItemType.GridMeasurement : MenuItemType.Measurement);
        }

        /// <summary>
        /// Implemented in HomeViewModel.Navigation.cs, which builds with MainPage.
        /// </summary>
        partial void OpenMeasurementPage(MenuItemType menuItemType);

        /// <summary>
        /// The prefix followed by the lowest number from 1 that no project folder has.
        /// </summary>
        private string NextProjectName(string prefix)
        {
            int number = 1;
            while (_projectService.ProjectExists(new ProjectInfo { ProjectName = prefix + number }))
                number++;
            return prefix + number;
        }
    }
}
