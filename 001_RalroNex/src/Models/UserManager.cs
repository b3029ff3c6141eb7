using Xamarin.Essentials;

namespace RalroNex.Models
{
    /// <summary>
    /// The app's user as the support form knows them.
    /// </summary>
    public class UserManager
    {
        public SupportUser CurrentUser { get; } = new SupportUser();
    }

    /// <summary>
    /// Name, e-mail and the kinds of files last chosen for a support request, kept in the
    /// preferences so the next request starts from them.
    /// </summary>
    public class SupportUser
    {
        public string Name
        {
            get => Preferences.Get(Constants.PREF_HELP_AND_SUPPORT_NAME, "");
            set => Preferences.Set(Constants.PREF_HELP_AND_SUPPORT_NAME, value ?? "");
        }

        public string Email
        {
            get => Preferences.Get(Constants.PREF_HELP_AND_SUPPORT_EMAIL, "");
            set => Preferences.Set(Constants.PREF_HELP_AND_SUPPORT_EMAIL, value ?? "");
        }

        public bool SettingDataFiles
        {
            get => Preferences.Get(Constants.PREF_HELP_AND_SUPPORT_DATAFILES, false);
            set => Preferences.Set(Constants.PREF_HELP_AND_SUPPORT_DATAFILES, value);
        }

        public bool SettingCoordinatesFiles
        {
            get => Preferences.Get(Constants.PREF_HELP_AND_SUPPORT_COORDINATESFILES, false);
            set => Preferences.Set(Constants.PREF_HELP_AND_SUPPORT_COORDINATESFILES, value);
        }

        public bool SettingLogFiles
        {
            get => Preferences.Get(Constants.PREF_HELP_AND_SUPPORT_LOGFILES, false);
            set => Preferences.Set(Constants.PREF_HELP_AND_SUPPORT_LOGFILES, value);
        }

        public bool SettingAnnotationFiles
        {
            get => Preferences.Get(Constants.PREF_HELP_AND_SUPPORT_ANNOTATIONFILES, false);
            set => Preferences.Set(Constants.PREF_HELP_AND_SUPPORT_ANNOTATIONFILES, value);
        }
    }
}
