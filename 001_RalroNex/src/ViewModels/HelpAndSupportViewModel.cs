/*
 * Drives the Help and Support screen. The user fills in a name, e-mail, subject and text, and
 * picks a project and kinds of files. The send command then validates the form, gathers the
 * matching files from the project and log folders, zips them into the temporary folder and posts
 * everything as one multipart ticket to the helpdesk URL. The file toggles live on the current
 * user through a shared static user manager, and each toggle or project change recomputes the
 * attachment labels. The outcome swaps the form for a thanks or unable-to-send panel, which the
 * resend command swaps back. A busy flag stops a second send while one runs, and the zip is
 * deleted after every attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Resx;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The Help and Support screen: the support form, sent as a helpdesk ticket with the chosen
    /// files in one zip, the thanks and unable-to-send panels, the product links and the Wi-Fi
    /// troubleshooting panel.
    /// </summary>
    public class HelpAndSupportViewModel : BaseViewModel
    {
        /// <summary>
        /// The helpdesk takes at most 20 MB of attachments per ticket.
        /// </summary>
        public const long MaxAttachmentBytes = 20L * 1024 * 1024;

        /// <summary>
        /// Matched against Path.GetExtension lowercased, which keeps the leading dot, so an entry
        /// only matches when written lowercase with its dot.
        /// </summary>
        private static readonly string[] DataFileExtensions =
        {
            Constants.FILEEXTENSION_PROJECTFILE, Constants.FILEEXTENSION_RAD_FILE, Constants.FILEEXTENSION_RD7_FILE,
            Constants.FILEEXTENSION_MARKERFILE, Constants.FILEEXTENSION_MARKERJSONFILE, Constants.FILEEXTENSION_TTS_FILE,
            Constants.FILEEXTENSION_TRACE_TIME_FILE
        };

        /// <summary>
        /// Position file extensions, matched the same way; a file that parses as an annotation is
        /// never taken as coordinates even when its extension is listed here.
        /// </summary>
        private static readonly string[] CoordinateFileExtensions =
        {
            Constants.FILEEXTENSION_COR_FILE, Constants.FILEEXTENSION_CORC_FILE, Constants.FILEEXTENSION_TIME_GGA_FILE,
            Constants.FILEEXTENSION_GGM_FILE
        };

        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        /// <summary>
        /// One client serves every instance, so connections are reused. Its 120 s timeout has to
        /// cover an upload of up to 20 MB, and running out surfaces as a TaskCanceledException,
        /// which PostTicket turns into a failed send.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        /// <summary>
        /// Static, so every instance reads and writes the same current user: the four toggles and
        /// the saved name and e-mail all go through it.
        /// </summary>
        public static readonly UserManager userManager = new UserManager();

        /// <summary>
        /// Built anew on each read from the localized strings; the order Question, Bug, Other is
        /// what SubjectChoicesIndex indexes into.
        /// </summary>
        public static List<string> Subjects => new List<string> { AppResources.Question, AppResources.Bug, AppResources.Other };

        /// <summary>
        /// Where tickets go: the PREF_HELPDESK_URL preference, by default the helpdesk's API.
        /// </summary>
        public static string HelpdeskUrl => Preferences.Get(Constants.PREF_HELPDESK_URL, Constants.FRESHDESK_URL);

        /// <summary>
        /// True for the whole of SendSupportRequest, so a second tap on send returns at once
        /// instead of posting a duplicate ticket.
        /// </summary>
        private bool _sending;

        /// <summary>
        /// Name and e-mail are prefilled from the current user through the backing fields, so no
        /// validation label is cleared and no change event fires. The attachment labels are then
        /// computed once from the stored toggles.
        /// </summary>
        public HelpAndSupportViewModel()
        {
            _subjectChoices = Subjects;
            _name = userManager.CurrentUser.Name;
            _email = userManager.CurrentUser.Email;
            UpdateAttachedFiles();

            GetProjectNameCmd = new Command(async () => await GetProjectName());
            SendMailCmd = new Command(async () => await SendSupportRequest());
            CleanupForResendCmd = new Command(CleanupForResend);
            ProductPageCmd = new Command(async () => await ProductPage());
            QuickGuideCmd = new Command(QuickGuide);
            // Both panel commands share one method, so the form and the troubleshooting panel are
            // switched together.
            ConnectivityTroubleshootingCmd = new Command(() => ShowConnectivityTroubleshooting(true));
            ShowHelpFormCmd = new Command(() => ShowConnectivityTroubleshooting(false));
        }

        public ICommand GetProjectNameCmd { get; private set; }
        public ICommand SendMailCmd { get; private set; }
        public ICommand CleanupForResendCmd { get; private set; }
        public ICommand ProductPageCmd { get; private set; }
        public ICommand QuickGuideCmd { get; private set; }
        public ICommand ConnectivityTroubleshootingCmd { get; private set; }
        public ICommand ShowHelpFormCmd { get; private set; }

        #region Form

        private IList<string> _subjectChoices;
        public IList<string> SubjectChoices
        {
            get => _subjectChoices;
            set { _subjectChoices = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// An index into SubjectChoices; when it is out of range, such as a picker's -1, PostTicket
        /// falls back to the first subject.
        /// </summary>
        private int _subjectChoicesIndex;
        public int SubjectChoicesIndex
        {
            get => _subjectChoicesIndex;
            set { _subjectChoicesIndex = value; OnPropertyChanged(); }
        }

        private string _name;
        public string Name
        {
            get => _name;
            // Typing clears the required label at once; Validate sets it again on the next send if
            // the field is still blank.
            set { _name = value; OnPropertyChanged(); ShowNameTextNull = false; }
        }

        private string _email;
        public string Email
        {
            get => _email;
            // Any edit clears both e-mail labels; the format is only checked again by Validate.
            set { _email = value; OnPropertyChanged(); ShowEmailTextNull = false; ShowEmailInvalid = false; }
        }

        private string _supportText;
        public string SupportText
        {
            get => _supportText;
            set { _supportText = value; OnPropertyChanged(); ShowSupportTextNull = false; }
        }

        private bool _showNameTextNull;
        public bool ShowNameTextNull
        {
            get => _showNameTextNull;
            set { _showNameTextNull = value; OnPropertyChanged(); }
        }

        private bool _showEmailTextNull;
        public bool ShowEmailTextNull
        {
            get => _showEmailTextNull;
            set { _showEmailTextNull = value; OnPropertyChanged(); }
        }

        private bool _showEmailInvalid;
        public bool ShowEmailInvalid
        {
            get => _showEmailInvalid;
            set { _showEmailInvalid = value; OnPropertyChanged(); }
        }

        private bool _showSupportTextNull;
        public bool ShowSupportTextNull
        {
            get => _showSupportTextNull;
            set { _showSupportTextNull = value; OnPropertyChanged(); }
        }

        #endregion

        #region Attachments

        public bool DataFilesToggle
        {
            get => userManager.CurrentUser.SettingDataFiles;
            // Stored on the shared current user rather than here, so every instance sees the same
            // choice. Each change recomputes the summary labels.
            set { userManager.CurrentUser.SettingDataFiles = value; OnPropertyChanged(); UpdateAttachedFiles(); }
        }

        public bool CoordinatesFilesToggle
        {
            get => userManager.CurrentUser.SettingCoordinatesFiles;
            set { userManager.CurrentUser.SettingCoordinatesFiles = value; OnPropertyChanged(); UpdateAttachedFiles(); }
        }

        public bool LogFilesToggle
        {
            get => userManager.CurrentUser.SettingLogFiles;
            set { userManager.CurrentUser.SettingLogFiles = value; OnPropertyChanged(); UpdateAttachedFiles(); }
        }

        public bool AnnotationsFilesToggle
        {
            get => userManager.CurrentUser.SettingAnnotationFiles;
            set { userManager.CurrentUser.SettingAnnotationFiles = value; OnPropertyChanged(); UpdateAttachedFiles(); }
        }

        /// <summary>
        /// The project whose files go with the request; null when none was chosen.
        /// </summary>
        private string _projectName;
        public string ProjectName
        {
            get => _projectName;
            // Setting null, as CleanupForResend does after a success, turns the button back to its
            // plain attach text.
            set { _projectName = value; OnPropertyChanged(); UpdateAttachedFiles(); }
        }

        private bool _attachedFilesVisible;
        public bool AttachedFilesVisible
        {
            get => _attachedFilesVisible;
            set { _attachedFilesVisible = value; OnPropertyChanged(); }
        }

        private string _attachedFilesName;
        public string AttachedFilesName
        {
            get => _attachedFilesName;
            set { _attachedFilesName = value; OnPropertyChanged(); }
        }

        private string _attachButtonText;
        public string AttachButtonText
        {
            get => _attachButtonText;
            set { _attachButtonText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Builds the summary shown with the attach button. For example, the data and log toggles
        /// with project "P1" give "P1: " followed by the data and log labels, and the button reads
        /// the attached-project text with ": P1". With no project and no toggles the summary is
        /// empty.
        /// </summary>
        private void UpdateAttachedFiles()
        {
            var kinds = new List<string>();
            if (DataFilesToggle) kinds.Add(AppResources.DataFiles);
            if (CoordinatesFilesToggle) kinds.Add(AppResources.CoordinateFiles);
            if (LogFilesToggle) kinds.Add(AppResources.LogFiles);
            if (AnnotationsFilesToggle) kinds.Add(AppResources.AnnotationFiles);

            AttachedFilesName = ProjectName == null ? string.Join(", ", kinds) : $"{ProjectName}: {string.Join(", ", kinds)}";
            AttachButtonText = ProjectName == null ? AppResources.Attachproject : $"{AppResources.Attachedproject}: {ProjectName}";
        }

        /// <summary>
        /// The attach button: the project to take files from (kept when the choice is cancelled),
        /// then the choice of files, which logs need no project for.
        /// </summary>
        private async Task GetProjectName()
        {
            IProjectService projectService = DependencyService.Get<IProjectService>();
            // Project paths are cut to their folder names and sorted case-insensitively; a null
            // result from the service counts as no projects.
            string[] names = (projectService.GetProjects() ?? new string[0])
                .Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();

            if (names.Length == 0)
            {
                await HelpHelper.DisplayToastAsync(AppResources.NoPRojectAvailable);
            }
            else
            {
                string choice = await Application.Current.MainPage.DisplayActionSheet(AppResources.SelectProject, AppResources.Cancel, null, names);
                // The sheet answers with the cancel text or null when dismissed, so only an answer
                // that is one of the names is taken, and cancelling keeps the earlier project.
                if (names.Contains(choice))
                {
                    ProjectName = choice;
                }
            }
            // The attachment options show even when no project was picked, since log files need
            // none.
            AttachedFilesVisible = true;
        }

        /// <summary>
        /// The files a request takes, as zip entry name and path: the chosen kinds from the project
        /// folder's own files ("project/file"; no project, no files) and the whole log folder
        /// ("log/file"). Data are the project, profile and marker files, coordinates the position
        /// files, annotations the files named as annotations are.
        /// </summary>
        public static List<KeyValuePair<string, string>> SelectAttachmentFiles(string projectFolder, string logFolder,
            bool dataFiles, bool coordinatesFiles, bool logFiles, bool annotationFiles)
        {
            var files = new List<KeyValuePair<string, string>>();
            // The project folder is only listed when one of the three project kinds is on. A
            // missing folder just yields no project files; SendSupportRequest reports that case
            // separately.
            if (projectFolder != null && Directory.Exists(projectFolder) && (dataFiles || coordinatesFiles || annotationFiles))
            {
                // TrimEnd drops a trailing separator so GetFileName yields the folder name:
                // "/x/Projects/P1/" gives "P1" rather than an empty string.
                string project = Path.GetFileName(projectFolder.TrimEnd(Path.DirectorySeparatorChar));
                // Only top-level files are taken, with no subfolders. Ordinal sorting keeps the
                // entry order stable from run to run.
                foreach (string path in Directory.GetFiles(projectFolder).OrderBy(p => p, StringComparer.Ordinal))
                {
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    AnnotationFile annotation = AnnotationFile.GetAnnotationFileFromPath(path);
                    // A file counts as an annotation only when it parses to a defined annotation
                    // type. Annotations are kept out of the data and coordinate kinds, and each
                    // file is tested once, so it is added at most once.
                    bool isAnnotation = annotation != null && annotation.GetAnnotationFileType() != AnnotationFileType.UNDEFINED;
                    if ((dataFiles && !isAnnotation && DataFileExtensions.Contains(extension))
                        || (coordinatesFiles && !isAnnotation && CoordinateFileExtensions.Contains(extension))
                        || (annotationFiles && isAnnotation))
                    {
                        // Entry names use a forward slash whatever the platform's separator, as
                        // zip paths do.
                        files.Add(new KeyValuePair<string, string>(project + "/" + Path.GetFileName(path), path));
                    }
                }
            }
            if (logFiles && logFolder != null && Directory.Exists(logFolder))
            {
                foreach (string path in Directory.GetFiles(logFolder).OrderBy(p => p, StringComparer.Ordinal))
                {
                    // Every file in the log folder is taken, with no extension filter, under the
                    // log folder name as prefix.
                    files.Add(new KeyValuePair<string, string>(Constants.FOLDER_LOG + "/" + Path.GetFileName(path), path));
                }
            }
            return files;
        }

        /// <summary>
        /// Compresses the files into the zip. Log files may still be open for writing, so they are
        /// read with sharing.
        /// </summary>
        private static void WriteZip(string zipPath, List<KeyValuePair<string, string>> files)
        {
            // Create mode writes a new archive and throws if the path already exists; the caller
            // catches that as a failed attachment.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    ZipArchiveEntry entry = zip.CreateEntry(file.Key, CompressionLevel.Optimal);
                    // Sharing ReadWrite and Delete lets the open succeed while another writer
                    // holds a log, and the copy takes whatever bytes are there at that moment.
                    using (var source = new FileStream(file.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = entry.Open())
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }

        #endregion

        #region Sending

        private bool _sentRequest = true;
        /// <summary>
        /// The form is shown; false once a request went out or failed.
        /// </summary>
        public bool SentRequest
        {
            get => _sentRequest;
            set { _sentRequest = value; OnPropertyChanged(); }
        }

        private bool _thanksVisible;
        public bool ThanksVisible
        {
            get => _thanksVisible;
            set { _thanksVisible = value; OnPropertyChanged(); }
        }

        private bool _unableToSendRequest;
        public bool UnableToSendRequest
        {
            get => _unableToSendRequest;
            set { _unableToSendRequest = value; OnPropertyChanged(); }
        }

        private bool _showFailureToAttach;
        public bool ShowFailureToAttach
        {
            get => _showFailureToAttach;
            set { _showFailureToAttach = value; OnPropertyChanged(); }
        }

        private bool _showFailureToAttachData;
        public bool ShowFailureToAttachData
        {
            get => _showFailureToAttachData;
            set { _showFailureToAttachData = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The id the helpdesk gave the last ticket sent.
        /// </summary>
        public long? TicketId { get; private set; }

        /// <summary>
        /// Sets the label of each rule the form breaks: a name, an e-mail and a text are needed,
        /// and the e-mail must look like one.
        /// </summary>
        public bool Validate()
        {
            // All four labels are set on every call rather than stopping at the first broken rule,
            // so the user sees every problem at once.
            ShowNameTextNull = string.IsNullOrWhiteSpace(Name);
            ShowEmailTextNull = string.IsNullOrWhiteSpace(Email);
            // The format check is skipped for an empty field, so only the required label shows.
            // The trimmed value is checked, matching the trimmed e-mail that PostTicket sends.
            ShowEmailInvalid = !ShowEmailTextNull && !EmailPattern.IsMatch(Email.Trim());
            ShowSupportTextNull = string.IsNullOrWhiteSpace(SupportText);
            return !(ShowNameTextNull || ShowEmailTextNull || ShowEmailInvalid || ShowSupportTextNull);
        }

        private async Task SendSupportRequest()
        {
            // Returns silently while a send is running or the form is invalid; in the second case
            // the labels Validate just set tell the user why.
            if (_sending || !Validate())
            {
                return;
            }
            _sending = true;
            string zipPath = null;
            try
            {
                IProjectService projectService = DependencyService.Get<IProjectService>();
                // All paths hang off the public external folder: projects under
                // base/projects/<name>, logs under base/log and the zip under base/temporary.
                string baseFolder = Path.Combine(projectService.GetPublicExternalFolder(), Constants.FOLDER_BASE);
                string projectFolder = ProjectName == null ? null : Path.Combine(baseFolder, Constants.FOLDER_PROJECTS, ProjectName);
                bool projectKinds = DataFilesToggle || CoordinatesFilesToggle || AnnotationsFilesToggle;
                // Marks project kinds that were asked for with no existing folder behind them,
                // such as the data toggle on and no project chosen. The ticket still goes, only
                // without those files, and the flag shows afterwards.
                bool dataFailed = projectKinds && (projectFolder == null || !Directory.Exists(projectFolder));
                bool attachFailed = false;

                var files = SelectAttachmentFiles(projectFolder, Path.Combine(baseFolder, Constants.FOLDER_LOG),
                    DataFilesToggle, CoordinatesFilesToggle, LogFilesToggle, AnnotationsFilesToggle);
                // With no files, no zip is made: zipPath stays null and the ticket goes without an
                // attachment.
                if (files.Count > 0)
                {
                    Helpers.ShowGenericDialog(AppResources.Compressingandattachingfiles);
                    // For example support_P1_<time>.zip, or support_app_<time>.zip without a
                    // project; DateTimeUtilities sets the time format.
                    string zipName = $"support_{(ProjectName ?? "app")}_{DateTimeUtilities.ToFileFormatString(DateTime.Now)}.zip";
                    zipPath = Path.Combine(baseFolder, Constants.FOLDER_TEMPORARY, zipName);
                    try
                    {
                        string path = zipPath;
                        // Zipping runs off the UI thread so the progress dialog can show. The
                        // folder is created first because the temporary folder may not exist yet.
                        await Task.Run(() =>
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            WriteZip(path, files);
                        });
                        // Over the limit, the zip is made but not sent: the ticket goes without it
                        // and the attach-failure label shows. For example, a 21 MB zip exceeds
                        // 20,971,520 bytes.
                        if (new FileInfo(zipPath).Length > MaxAttachmentBytes)
                        {
                            attachFailed = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any zip error, including a file that cannot be opened, only drops the
                        // attachment; the text is still posted.
                        Log(SEVERITY.Error, "Support request: compressing the files failed: " + ex.Message);
                        attachFailed = true;
                    }
                    finally
                    {
                        // Closes the dialog on success and failure alike, before the network call
                        // starts.
                        Helpers.HideGenericDialog();
                    }
                }

                // A failed attachment posts null, so the written request still goes out when the
                // files cannot.
                TicketId = await PostTicket(attachFailed ? null : zipPath);
                ShowFailureToAttach = attachFailed;
                ShowFailureToAttachData = dataFailed;
                // The form is hidden whatever the outcome; exactly one of the thanks or
                // unable-to-send panels follows.
                SentRequest = false;
                if (TicketId != null)
                {
                    // Name and e-mail are saved to the current user only once a ticket id comes
                    // back, so the constructor prefills them next time.
                    userManager.CurrentUser.Name = Name;
                    userManager.CurrentUser.Email = Email;
                    ThanksVisible = true;
                }
                else
                {
                    UnableToSendRequest = true;
                }
            }
            catch (Exception ex)
            {
                // Anything not handled further in, such as the project service or folder lookups
                // throwing, ends on the unable-to-send panel instead of leaving the form.
                Log(SEVERITY.Error, "Support request failed: " + ex.Message);
                SentRequest = false;
                UnableToSendRequest = true;
            }
            finally
            {
                // The zip is removed after every attempt, sent or not, so temporary files do not
                // pile up. _sending is cleared last to allow the next send.
                if (zipPath != null && File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                _sending = false;
            }
        }

        /// <summary>
        /// Posts the ticket as the helpdesk API takes it (form fields and attachments[]) and gives
        /// the id it answers with, or null when it refuses or cannot be reached.
        /// </summary>
        private async Task<long?> PostTicket(string zipPath)
        {
            // A null list falls back to the default subjects and an out-of-range index to the
            // first entry. An empty list throws, which SendSupportRequest catches as a failed
            // send.
            IList<string> subjects = SubjectChoices ?? Subjects;
            string subject = subjects[SubjectChoicesIndex >= 0 && SubjectChoicesIndex < subjects.Count ? SubjectChoicesIndex : 0];
            // The text is HTML-encoded first and its line breaks then become <br>, so "a<b\r\nc"
            // becomes "a&lt;b<br>c". The app version and device lines are appended below it.
            string description = WebUtility.HtmlEncode(SupportText.Trim()).Replace("\r\n", "\n").Replace("\n", "<br>")
                + $"<br><br>App: {AppInfo.VersionString}-{AppInfo.BuildString}<br>Device: {DeviceInfo.Manufacturer} {DeviceInfo.Model}, Android {DeviceInfo.VersionString}";

            // Held outside the using blocks and disposed in finally, so the file handle is
            // released before SendSupportRequest deletes the zip.
            FileStream zip = null;
            try
            {
                using (var form = new MultipartFormDataContent())
                using (var request = new HttpRequestMessage(HttpMethod.Post, HelpdeskUrl))
                {
                    form.Add(new StringContent(Name.Trim()), "name");
                    form.Add(new StringContent(Email.Trim()), "email");
                    form.Add(new StringContent(subject), "subject");
                    form.Add(new StringContent(description), "description");
                    form.Add(new StringContent("2"), "status");
                    form.Add(new StringContent("1"), "priority");
                    if (zipPath != null)
                    {
                        zip = File.OpenRead(zipPath);
                        var file = new StreamContent(zip);
                        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                        // The part carries the zip's own file name, so the attachment keeps that
                        // name.
                        form.Add(file, "attachments[]", Path.GetFileName(zipPath));
                    }
                    request.Content = form;
                    // The stored value is used as it stands, already Base64 encoded, so nothing is
                    // encoded here.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Constants.API_KEY_FRESHDESK_IN_BASE64);

                    using (HttpResponseMessage response = await Http.SendAsync(request))
                    {
                        // The body is read before the status check so a refusal's error text can
                        // be logged with its status code.
                        string body = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                        {
                            Log(SEVERITY.Warn, $"Support request refused: {(int)response.StatusCode} {body}");
                            return null;
                        }
                        // The id comes from the JSON answer's id field. A missing or null id gives
                        // null, which the caller treats as not sent, and a body that is not JSON
                        // throws a JsonException caught below.
                        long? id = JObject.Parse(body).Value<long?>("id");
                        Log(SEVERITY.Info, $"Support request sent as ticket {id}");
                        return id;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is Newtonsoft.Json.JsonException)
            {
                // Only network failures, the client timeout (TaskCanceledException) and bad JSON
                // become null here; any other exception reaches SendSupportRequest's own catch.
                Log(SEVERITY.Warn, "Support request could not be sent: " + ex.Message);
                return null;
            }
            finally
            {
                zip?.Dispose();
            }
        }

        /// <summary>
        /// "Send another request" starts a fresh form; "Try again" keeps what was written.
        /// </summary>
        private void CleanupForResend()
        {
            // ThanksVisible tells the two outcomes apart. After a success, the text, project and
            // attachment panel are cleared for a fresh request; after a failure they are kept.
            // Name, e-mail, subject and toggles stay either way.
            if (ThanksVisible)
            {
                SupportText = string.Empty;
                ProjectName = null;
                AttachedFilesVisible = false;
            }
            ThanksVisible = false;
            UnableToSendRequest = false;
            ShowFailureToAttach = false;
            ShowFailureToAttachData = false;
            SentRequest = true;
        }

        private static void Log(SEVERITY severity, string message)
        {
            // When no actor service is registered, logging does nothing instead of throwing.
            DependencyService.Get<IActorSystemService>()?.Log(severity, message);
        }

        #endregion

        #region Product support

        private bool _helpForm = true;
        public bool HelpForm
        {
            get => _helpForm;
            set { _helpForm = value; OnPropertyChanged(); }
        }

        private bool _connectivityTroubleshooting;
        public bool ConnectivityTroubleshooting
        {
            get => _connectivityTroubleshooting;
            set { _connectivityTroubleshooting = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Keeps HelpForm and ConnectivityTroubleshooting opposite, so only one of the two panels
        /// is visible at a time.
        /// </summary>
        private void ShowConnectivityTroubleshooting(bool show)
        {
            HelpForm = !show;
            ConnectivityTroubleshooting = show;
        }

        /// <summary>
        /// Copies the app version for the product page's contact form, then opens the page.
        /// </summary>
        private async Task ProductPage()
        {
            // Uses the same version-build form as the line appended to tickets, so the two match.
            await Clipboard.SetTextAsync($"{AppInfo.VersionString}-{AppInfo.BuildString}");
            await HelpHelper.DisplayToastAsync(AppResources.VersionCopiedToClipboard);
            HelpHelper.OpenWebsiteInExternalBrowser(AppResources.ProductPageHelpUrl);
        }

        /// <summary>
        /// The quick guide in the app's language where one exists (de, es, fr).
        /// </summary>
        private void QuickGuide()
        {
            string quickGuideUrl = AppResources.QuickGuideHelpUrl;
            // Takes the resource culture when one is set, otherwise the UI culture; for example
            // "de-CH" gives "de".
            string langCode = (AppResources.Culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName.ToLower();
            if (new[] { "de", "es", "fr" }.Contains(langCode))
            {
                // For example, a base URL ending in "guide" becomes "guide_fr.html" for French;
                // any other language opens the base URL unchanged.
                quickGuideUrl = $"{quickGuideUrl}_{langCode}.html";
            }
            HelpHelper.OpenWebsiteInExternalBrowser(quickGuideUrl);
        }

        #endregion
    }
}
