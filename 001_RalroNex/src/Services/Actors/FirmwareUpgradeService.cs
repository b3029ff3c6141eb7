/*
 * Scans the app's fw folder for .ggm zip packages and reads the configuration.fmw JSON inside each
 * one. It keeps the packages whose mcu firmware version matches the requested version in the top
 * 16 bits. The constructor resolves the project service once, and GetFirmwarePackages uses it to
 * locate the public external folder. A package that cannot be opened, parsed or matched to an mcu
 * entry is skipped, so callers get a possibly empty list rather than an exception.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.Models;
using RalroNex.Services.Messages;
using Newtonsoft.Json;

using Xamarin.Forms;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// FirmwareUpgrade handles all firmware upgrade stuff.
    /// </summary>
    internal class FirmwareUpgradeService
    {
        private readonly IProjectService _projectService;
        private readonly IActorSystemService _actorSystem;

        /// <summary>
        /// Create a new instance of an FirmwareUpgradeService.
        /// </summary>
        public FirmwareUpgradeService()
        {
            // Resolved once at construction; GetFirmwarePackages depends on it for the folder
            // path.
            _projectService = DependencyService.Get<IProjectService>();
            _actorSystem = DependencyService.Get<IActorSystemService>();
        }

        public List<FirmwarePackage> GetFirmwarePackages(uint firmwareVersion)
        {
            var firmwarePackages = new List<FirmwarePackage>();
            // Creates the parent folder and the fw folder first, so enumeration below always has a
            // directory to read. CreateDirectory does nothing when a folder already exists.
            Directory.CreateDirectory(Path.Combine(_projectService.GetPublicExternalFolder(), "OBNEVANController"));
            var projectFolderPath = Path.Combine(_projectService.GetPublicExternalFolder(), "OBNEVANController", "fw");
            Directory.CreateDirectory(projectFolderPath);

            var dir = new DirectoryInfo(projectFolderPath);
            // Only top-level files whose extension is exactly .ggm are considered, because Equals
            // is case-sensitive. For example, PKG.GGM is ignored.
            var files = dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .Where(file => file.Extension.Equals(".ggm"));
            foreach (var file in files)
            {
                //get the zip reading from the filestream
                try
                {
                    // Each file is opened as a zip archive. A file that is not a valid zip throws,
                    // is skipped by the catch below, and leaves the other packages unaffected.
                    using (FileStream fs = File.OpenRead(file.FullName))
                    {
                        using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                FirmwareConfig? firmware = null;
                                // Entry.Name is the file part of the entry path, so
                                // configuration.fmw is found at any folder depth. An archive
                                // without one contributes nothing.
                                if (entry.Name == "configuration.fmw")
                                {
                                    var bytesToRead = entry.Length;
                                    using (var sr = entry.Open())
                                    {
                                        var buffer = new byte[bytesToRead];
                                        // The entry is read into a buffer sized to its
                                        // uncompressed length, then decoded as UTF-8 and
                                        // deserialised into FirmwareConfig.
                                        sr.Read(buffer, 0, (int)bytesToRead);
                                        string fileReadTxt = Encoding.UTF8.GetString(buffer);
                                        firmware = JsonConvert.DeserializeObject<FirmwareConfig>(fileReadTxt);
                                    }

                                    // Takes the first firmware whose Unit is mcu in any letter
                                    // case and parses its version as hex. For example, "01020305"
                                    // becomes 0x01020305. A missing mcu entry throws here, and the
                                    // package is skipped.
                                    var fw = Convert.ToUInt32(
                                        firmware.Firmwares.FirstOrDefault(fw => fw.Unit.ToLower() == "mcu")
                                            .FirmwareVersion, 16);
                                    // The mask keeps the top 16 bits. A package version of
                                    // 0x01020305 and a requested version of 0x010207FF both reduce
                                    // to 0x01020000 and match, while 0x01030000 does not.
                                    if ((fw & 4294901760) == (firmwareVersion & 4294901760)) // compare only major and minor version part
                                    {
                                        FirmwarePackage firmwarePackage = new FirmwarePackage()
                                        {
                                            FirmwarePackageName = file.Name,
                                            FirmwarePackagePath = file.FullName,
                                            FirmwareConfigItem = firmware
                                        };
                                        firmwarePackages.Add(firmwarePackage);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Packages appear in file enumeration order, unsorted; the list is empty when nothing
            // matches.
            return firmwarePackages;
        }
    }
}
