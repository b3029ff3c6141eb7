/*
 * Applies a saved language choice to the UI culture, registers services and view models with the
 * Xamarin.Forms DependencyService, shows the main page, and then sets up the back end on a
 * thread-pool task. That task resolves the registered services and view models by their interfaces
 * and initializes the hyperbola detection model. It also copies the log service's debug and trace
 * settings into Globals. Finally it schedules a system-started message and then a connect message
 * to the actor system. Registration must finish before any Get call, which the constructor ensures
 * by registering before it starts the task. OnStart shows the feature tour unless the user has
 * turned it off.
 */
using System.Threading;
using System.Threading.Tasks;
using RalroNex.Converters;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // When no language has been saved, the default "English" is used.
            string value = Preferences.Get("LANGUAGE", "English");

            // The text must match exactly: "German" gives de-DE, "TEST" gives ko-KR, and any
            // unknown or misspelled value falls through to en-US. Only the thread running the
            // constructor has its UI culture set here.
            if (value == "Svenska") Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("sv-SE");
            else if (value == "Français (machine translated)") Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("fr-FR");
            else if (value == "German") Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
            else if (value == "TEST") Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ko-KR");
            else Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

            // The interface lookups in the background task depend on these concrete types
            // implementing the interfaces asked for there.
            DependencyService.Register<ViewModels.LogWindowViewModel>();
            DependencyService.Register<RalroNex.Services.DataStoreService>();
            DependencyService.Register<RalroNex.Services.Cu4ComConnector>();
            DependencyService.Register<RalroNex.Services.AntennaService>();
            DependencyService.Register<RalroNex.Services.PositionService>();
            DependencyService.Register<RalroNex.Services.GXPageService>();
            DependencyService.Register<RalroNex.Services.GridProjectPageService>();
            DependencyService.Register<RalroNex.Services.ProjectService>();
            DependencyService.Register<RalroNex.Services.ActorSystemService>();
            DependencyService.Register<RalroNex.Services.Filesystem.LogService>();
            DependencyService.Register<ViewModels.AboutViewModel>();
            DependencyService.Register<ViewModels.AntennaStatusViewModel>();
            DependencyService.Register<ViewModels.MeasurementSettingsViewModel>();
            DependencyService.Register<RalroNex.Services.LogWindowService>();
            DependencyService.Register<ViewModels.TrafficDataViewModel>();
            DependencyService.Register<ViewModels.GxPageViewModel>();
            // This registration hands over a ready-built instance, so the status bar view model
            // exists before anything asks for it.
            DependencyService.RegisterSingleton<ViewModels.Interfaces.IStatusbarViewModel>(new ViewModels.StatusbarViewModel());
            DependencyService.Register<ViewModels.GridProjectViewModel>();
            DependencyService.Register<ViewModels.OperationsViewModel>();
            DependencyService.Register<ViewModels.TraceViewViewModel>();
            DependencyService.Register<ViewModels.ProjectsWindowModel>();
            DependencyService.Register<RalroNex.Services.AnnotationService>();
            DependencyService.Register<RalroNex.Interfaces.IHyperbolaDetectionService>();
            // The main page is set before the background task starts, so the UI appears while the
            // services are still being built.
            MainPage = new Views.MainPage();

            // The Get calls run here, off the UI thread, so the services and view models are built
            // without blocking page display. Most of the local variables are never read; resolving
            // them is what triggers construction.
            Task.Run(() =>
            {
                var log = DependencyService.Get<RalroNex.Interfaces.ILogFileService>();
                var cu4comConnector = DependencyService.Get<RalroNex.Interfaces.ICu4ComConnector>();
                var antennaService = DependencyService.Get<RalroNex.Interfaces.IAntennaService>();
                var positionService = DependencyService.Get<RalroNex.Interfaces.IPositionService>();
                var actorSystemService = DependencyService.Get<RalroNex.Services.IActorSystemService>();
                var dataStoreService = DependencyService.Get<RalroNex.Interfaces.IDataStoreService>();
                var gxPageService = DependencyService.Get<RalroNex.Interfaces.IGXPageService>();
                var gridProjectPageService = DependencyService.Get<RalroNex.Interfaces.IGridProjectPageService>();
                var projectService = DependencyService.Get<RalroNex.Interfaces.IProjectService>();
                var aboutInfoViewModel = DependencyService.Get<ViewModels.Interfaces.IAboutInfoViewModel>();
                var antennaStatusViewModel = DependencyService.Get<ViewModels.Interfaces.IAntennaStatusViewModel>();
                var measurementSettingsViewModel = DependencyService.Get<ViewModels.Interfaces.IMeasurementSettingsViewModel>();
                var logWindowService = DependencyService.Get<RalroNex.Interfaces.ILogWindowService>();
                var trafficDataViewModel = DependencyService.Get<ViewModels.Interfaces.ITrafficDataViewModel>();
                var logWindowViewModel = DependencyService.Get<ViewModels.Interfaces.ILogWindowViewModel>();
                var gxPageViewModel = DependencyService.Get<ViewModels.Interfaces.IGxPageViewModel>();
                var gridProjectViewModel = DependencyService.Get<ViewModels.Interfaces.IGridProjectViewModel>();
                var statusbarViewModel = DependencyService.Get<ViewModels.Interfaces.IStatusbarViewModel>();
                var operationsViewModel = DependencyService.Get<ViewModels.Interfaces.IOperationsViewModel>();
                var traceViewViewModel = DependencyService.Get<ViewModels.Interfaces.ITraceViewViewModel>();
                var projectWindowViewModel = DependencyService.Get<RalroNex.Interfaces.IProjectsWindowModel>();
                var annotationService = DependencyService.Get<RalroNex.Interfaces.IAnnotationService>();
                var hyperbolaDetectionService = DependencyService.Get<RalroNex.Interfaces.IHyperbolaDetectionService>();
                
                // Init the hyperbolic detection model
                hyperbolaDetectionService.InitModel();

                // These flags can only be read once the log service has been resolved above.
                Globals.IsDebugEnabled = log.IsDebugEnabled();
                Globals.IsTraceEnabled = log.IsTraceEnabled();

                // Both messages target the actor system's own instance. The second value is 10
                // larger (4010 against 4000), so MsgConnect is scheduled after MsgSystemStarted.
                actorSystemService.Schedule(actorSystemService.Instance, new RalroNex.Services.Messages.MsgSystemStarted(actorSystemService.Instance), 4000);
                actorSystemService.Schedule(actorSystemService.Instance, new RalroNex.Services.Messages.MsgConnect(actorSystemService.Instance), 4010);
            });
        }

        protected override void OnStart()
        {
            // The home page is up: the feature tour shows, as from the About page's button, until
            // its "Do not show again" box is ticked.
            if (Preferences.Get(Constants.PREF_STARTUPINFO, true))
            {
                // The cast to the concrete AboutViewModel is needed to reach
                // ShowNewFeaturesCommand. It throws if the registered implementation is a
                // different type.
                var viewModel = (ViewModels.AboutViewModel)DependencyService.Get<ViewModels.Interfaces.IAboutInfoViewModel>();
                // The command runs only when it reports it can execute.
                if (viewModel.ShowNewFeaturesCommand.CanExecute(null))
                {
                    viewModel.ShowNewFeaturesCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// No work is done on sleep or resume, and nothing started in the constructor is stopped or
        /// restarted here.
        /// </summary>
        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
