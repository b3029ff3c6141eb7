/*
 * Shows the app and antenna details on the About page and runs firmware upgrades. The antenna
 * service pushes a settings report to OnAntennaSettings, which fills the display strings and keeps
 * the MCU word that later chooses the firmware packages offered. An upgrade goes from
 * UpgradeFirmware, which checks the connection and asks for a package and a confirmation, to
 * UpgradePackage, which sends each unit's image from the package's zip file. After each send,
 * WaitForUpgrade polls the antenna, and the next unit starts only when the previous one has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Resx;
using RalroNex.Services.Actors;
using RalroNex.Services.Utils;
using RalroNex.UserControls.PopupPages;
using RalroNex.ViewModels.Interfaces;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using static RalroNex.Services.Cu4ComLib;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The About page: app version and expiry, the connected antenna's identity and sampling
    /// values (from the antenna service's settings report), the feature tour and the firmware
    /// upgrade.
    /// </summary>
    public class AboutViewModel : BaseViewModel, IAboutInfoViewModel
    {
        /// <summary>
        /// Upgrade targets by the unit names of a package's configuration.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> UpgradeTargets = new Dictionary<string, int>
        {
            { "mcu", 0 },
            { "fpga", 1 },
            { "usa_mcu", 2 },
            { "usa_fpga", 3 }
        };

        /// <summary>
        /// Each poll waits this long. With the start timeout below, that allows 20 polls (10000 /
        /// 500) for progress to drop below 100.
        /// </summary>
        private const int UpgradePollMs = 500;
        private const int UpgradeStartTimeoutMs = 10000;

        private readonly IAntennaService _antennaService;
        private readonly IToaster _toaster;
        private bool _connected;
        /// <summary>
        /// The last reported MCU word, 0 until a settings report arrives. UpgradeFirmware passes it
        /// to GetFirmwarePackages to choose the packages offered.
        /// </summary>
        private uint _mcu;
        /// <summary>
        /// "--" stands for each antenna value until the first settings report fills it.
        /// </summary>
        private string _antennaModel = "--";
        private string _antennaFirmware = "--";
        private string _antennaFirmwareFullVersion = "--";
        private string _antennaSerial = "--";
        private string _samplingFreq = "--";
        private string _antennaSeparation = "--";
        private string _usaSamples = "--";
        private string _delayAdjustment = "--";

        public ICommand ShowNewFeaturesCommand { get; private set; }
        public ICommand UpgradeFirmwareCommand { get; private set; }

        public AboutViewModel()
        {
            _toaster = DependencyService.Get<IToaster>();
            _antennaService = DependencyService.Get<IAntennaService>();
            // Handlers are registered before the connection state is read, so a connect between
            // the two still ends with Connected true.
            _antennaService.OnAntennaSettings(OnAntennaSettings);
            _antennaService.OnConnected(model => Connected = true);
            _antennaService.OnDisconnected(() => Connected = false);
            _connected = _antennaService.IsConnected();
            // Made after the connect, it asks for the settings report it missed.
            if (_connected)
                _antennaService.GetAntennaSettings();

            ShowNewFeaturesCommand = new Command(async () => await ShowNewFeatures());
            UpgradeFirmwareCommand = new Command(async () => await UpgradeFirmware());
        }

        /// <summary>
        /// Falls back to Globals.AppVersion when no platform version service is registered or it
        /// gives null.
        /// </summary>
        public string VersionNumber => DependencyService.Get<IAppVersion>()?.GetVersion() ?? Globals.AppVersion;

        public string ComlibVersionNumber => DependencyService.Get<ICu4ComConnector>()?.GetComLibVersion() ?? "--";

        public string ExpirationDate => HomeViewModel.ExpirationDate.ToString("yyyy-MM-dd");

        public bool Connected
        {
            get => _connected;
            set
            {
                _connected = value;
                OnPropertyChanged();
            }
        }

        public string AntennaModel
        {
            get => _antennaModel;
            set { _antennaModel = value; OnPropertyChanged(); }
        }

        public string AntennaFirmware
        {
            get => _antennaFirmware;
            set { _antennaFirmware = value; OnPropertyChanged(); }
        }

        public string AntennaFirmwareFullVersion
        {
            get => _antennaFirmwareFullVersion;
            set { _antennaFirmwareFullVersion = value; OnPropertyChanged(); }
        }

        public string AntennaSerial
        {
            get => _antennaSerial;
            set { _antennaSerial = value; OnPropertyChanged(); }
        }

        public string SamplingFreq
        {
            get => _samplingFreq;
            set { _samplingFreq = value; OnPropertyChanged(); }
        }

        public string AntennaSeparation
        {
            get => _antennaSeparation;
            set { _antennaSeparation = value; OnPropertyChanged(); }
        }

        public string USASamples
        {
            get => _usaSamples;
            set { _usaSamples = value; OnPropertyChanged(); }
        }

        public string DelayAdjustment
        {
            get => _delayAdjustment;
            set { _delayAdjustment = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Firmware as the other screens show it: the MCU's low word in hex; the full version adds
        /// the MCU and FPGA words.
        /// </summary>
        private void OnAntennaSettings(AntennaProp props)
        {
            // Kept whole; the display strings below use only parts of the report.
            _mcu = props.mcu;
            AntennaModel = AntennaModels.GetAntennaModel(props.model, props.type);
            // Example: mcu 0x0102ABCD shows as firmware "ABCD", and the full version holds "0102
            // ABCD", each word as eight hex digits split after the fourth.
            AntennaFirmware = (props.mcu & 0xffff).ToString("X");
            AntennaFirmwareFullVersion = string.Format("({0}  {1})",
                props.mcu.ToString("X8").Insert(4, " "), props.fpga.ToString("X8").Insert(4, " "));
            AntennaSerial = props.antennaid.ToString();
            SamplingFreq = $"{props.adc_freq * props.runs / 1000} MHz";
            AntennaSeparation = props.antennaSeparation.ToString();
            USASamples = props.usa_nsamples.ToString();
            DelayAdjustment = props.delayAdjValue.ToString();
        }

        /// <summary>
        /// The feature tour; ticking "do not show again" stops it showing at start-up.
        /// </summary>
        private async Task ShowNewFeatures()
        {
            var page = new StartupInfoPopupPage();
            await PopupNavigation.Instance.PushAsync(page);
            await page.PopupClosedTask;
            if (page.GetSelection() == 1)
                Preferences.Set(Constants.PREF_STARTUPINFO, false);
        }

        /// <summary>
        /// Lists the packages in the firmware folder that fit the antenna's firmware, and after a
        /// choice and a confirmation sends each unit's image to the antenna, waiting for each to
        /// finish.
        /// </summary>
        private async Task UpgradeFirmware()
        {
            var mainPage = Application.Current.MainPage;
            if (!Connected)
            {
                _toaster.LongAlert(AppResources.FWUpgradeNotPossible);
                return;
            }

            // Only the packages GetFirmwarePackages picks for the stored MCU word are offered;
            // with none, a notice shows and no sheet opens.
            var packages = new FirmwareUpgradeService().GetFirmwarePackages(_mcu);
            if (packages.Count == 0)
            {
                _toaster.LongAlert(AppResources.NoFWPackagesFound);
                return;
            }

            string choice = await mainPage.DisplayActionSheet(AppResources.SelectFirmware, AppResources.Cancel, null,
                packages.Select(p => p.FirmwarePackageName).ToArray());
            // Cancel or a dismissed sheet gives a choice that matches no package name, so the
            // upgrade stops here without a notice.
            var package = packages.FirstOrDefault(p => p.FirmwarePackageName == choice);
            if (package == null)
                return;

            // The confirmation shows the antenna's current firmware next to the version of the
            // package's mcu unit.
            var mcuVersion = package.FirmwareConfigItem.Firmwares.First(f => f.Unit.ToLower() == "mcu").FirmwareVersion;
            if (!await mainPage.DisplayAlert(AppResources.Confirmfirmwareupgrade,
                    string.Format(AppResources.UpgradeantennaFromTo, AntennaFirmware, mcuVersion), AppResources.OK, AppResources.Cancel))
            {
                _toaster.LongAlert(AppResources.FirmWareUpgadeAbortedbyUser);
                return;
            }

            bool success = false;
            // The flag stays set for the whole upgrade. The finally block clears it and hides the
            // progress dialog even when UpgradePackage throws, and a throw counts as a failure.
            Globals.IsUpgradingFirmware = true;
            Helpers.ShowGenericDialog(AppResources.FWUpgradeInProgress);
            try
            {
                success = await UpgradePackage(package);
            }
            catch (Exception)
            {
                success = false;
            }
            finally
            {
                Globals.IsUpgradingFirmware = false;
                Helpers.HideGenericDialog();
            }

            _toaster.LongAlert(success ? AppResources.Firmwareupgradesuccess : AppResources.FWUpgradeFailed);
            // A new settings report refreshes the firmware shown, whether the upgrade worked or
            // not.
            _antennaService.GetAntennaSettings();
        }

        private async Task<bool> UpgradePackage(FirmwarePackage package)
        {
            // The archive stays open while every unit is sent. Units go in the order of the
            // package configuration.
            using (var archive = ZipFile.OpenRead(package.FirmwarePackagePath))
            {
                foreach (var firmware in package.FirmwareConfigItem.Firmwares)
                {
                    // A unit whose lower-case name is not in UpgradeTargets is skipped without
                    // failing the upgrade.
                    if (!UpgradeTargets.TryGetValue(firmware.Unit.ToLower(), out int target))
                        continue;
                    var entry = archive.GetEntry(firmware.FirmwareVersionFilename);
                    // A missing image ends the upgrade with failure. Later units are not sent, but
                    // earlier units have already been sent.
                    if (entry == null)
                        return false;

                    byte[] data;
                    using (var stream = entry.Open())
                    using (var memory = new MemoryStream())
                    {
                        // The whole image is read into memory, since Upgrade takes the bytes and
                        // their count.
                        stream.CopyTo(memory);
                        data = memory.ToArray();
                    }

                    _antennaService.Upgrade(target, data, data.Length);
                    // An error or a start timeout ends the upgrade here, before any further unit
                    // is sent.
                    if (!await WaitForUpgrade())
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Polls the antenna until the image has been taken (progress seen below 100 and then at
        /// 100) or it reports an error; an upgrade that never starts counts as failed.
        /// </summary>
        private async Task<bool> WaitForUpgrade()
        {
            bool started = false;
            int waited = 0;
            // Example: progress reads 0 at the first poll, so started is set; later polls read 40,
            // 90 and then 100, which returns true. If every poll reads 100, started never becomes
            // true, and the poll at 10000 ms returns false. Once started, the wait has no time
            // limit.
            while (true)
            {
                await Task.Delay(UpgradePollMs);
                waited += UpgradePollMs;
                int progress = 0, error = 0;
                // The status return is stored in Globals.UpgradingStatus at every poll.
                Globals.UpgradingStatus = _antennaService.UpgradeStatus(ref progress, ref error);
                // A non-zero error ends the wait with failure, whatever the progress.
                if (error != 0)
                    return false;
                if (progress < 100)
                    started = true;
                else if (started)
                    return true;
                if (!started && waited >= UpgradeStartTimeoutMs)
                    return false;
            }
        }
    }
}
