/*
 * Tracks one meter or remote display software package through a loader object chosen from the
 * SoftwareType, and reports whether its file or folder exists under the user's AppData EldeTix
 * folder. A package is obtained by downloading it from a web folder, synchronously or
 * asynchronously, or by copying a local file the user picks. In each case the bytes go to the
 * loader's Save, and CheckLoaded then recomputes Progress and raises change notifications for
 * bound WPF views. Static helpers parse package file names into versions, fetch an online index of
 * file names once and cache it, and merge that list with packages found on disk.
 */
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace EldeTix
{

    public class SoftwareReleasesManager : INotifyPropertyChanged
    {

        /// <summary>
        /// The value selects which loader the constructor creates; UNKNOWN, and any value not
        /// handled there, leaves the no-op loader in place.
        /// </summary>
        public enum SoftwareType
        {
            UNKNOWN = 0,
            FIRMWARE_UPDATE = 1,
            BOOTLOADER_FLASH_UPDATE = 2,
            POWER_FLASH_UPDATE = 3,
            LANGUAGE_PACKS_UPDATE = 4,
            REMOTE_DISPLAY = 5
        }

        /// <summary>
        /// Contract between the manager and a concrete package kind: where the package comes from,
        /// where it is stored, how a picked file is matched and how a stream is written. Save
        /// returns success and leaves a readable message in Status.
        /// </summary>
        internal interface IPackageLoader
        {
            VersionInfo Version { get; }
            string TargetPath { get; }
            bool TargetPathIsDirectory { get; }
            bool TargetPathIsFile { get; }
            string SourcePath { get; }
            string PackageFileName { get; }
            string PackageName { get; }
            string ExtensionFilter { get; }
            string Status { get; }
            bool Save(Stream stream);
            bool SourcePathCompatible(string path);
        }

        /// <summary>
        /// Used when the type is UNKNOWN. Neither target flag is set, so nothing counts as
        /// installed; every path is rejected and Save fails, so browsing ends with the
        /// wrong-version status.
        /// </summary>
        internal class DummyPackageLoader : IPackageLoader
        {
            public VersionInfo Version => new VersionInfo();
            public string TargetPath => "";
            public bool TargetPathIsDirectory => false;
            public bool TargetPathIsFile => false;
            public string SourcePath => "";
            public string PackageFileName => "";
            public string PackageName => "Unknown package";
            public string ExtensionFilter => "All files;*.*";
            public string Status => "";
            public bool Save(Stream stream) => false;
            public bool SourcePathCompatible(string path) => false;
        }

        /// <summary>
        /// Handles a remote display archive, whose file name carries the version and OEM name, and
        /// unpacks it into a per-OEM folder in AppData.
        /// </summary>
        internal class RemoteDisplayDownloader : IPackageLoader
        {
            private static string UrlBase = "https://www.vendor-downloads.example/phocadownload/";

            /// <summary>
            /// Used only to build PackageFileName; the manager passes .rar.
            /// </summary>
            internal string Extension { get; private set; } = ".rar";

            private static string AppDataFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/EldeTix";
            private static string RemoteDisplayPathCollectionRoot => "/RemoteDisplay/";
            private string RemoteDisplayPathRoot => RemoteDisplayPathCollectionRoot + Version.OEMName;
            /// <summary>
            /// Example: version 3.1.0 gives /RemoteDisplay/ followed by the OEM name and /3_1_0,
            /// the folder whose existence marks the package as installed.
            /// </summary>
            private string RemoteDisplayPathBase => RemoteDisplayPathRoot + "/" + Version.VersionMajor.ToString() + "_" + Version.VersionMinor.ToString() + "_" + Version.Revision.ToString();
            private string RemoteDisplayPathRootAppData => AppDataFolderPath + RemoteDisplayPathRoot;
            private string RemoteDisplayPathBaseAppData => AppDataFolderPath + RemoteDisplayPathBase;


            public VersionInfo Version { get; private set; }

            public string TargetPath => RemoteDisplayPathBaseAppData;
            public bool TargetPathIsDirectory => true;
            public bool TargetPathIsFile => false;

            public string SourcePath => UrlBase + PackageFileName;

            /// <summary>
            /// Example: version 3.1.0 with extension .rar gives RemoteDisplay3_1_0_ followed by the
            /// OEM name and .rar, the layout PackageFromFileName parses back.
            /// </summary>
            public string PackageFileName => "RemoteDisplay" + Version.VersionMajor.ToString() + "_" + Version.VersionMinor.ToString() + "_" + Version.Revision.ToString() + "_" + Version.OEMName + Extension;

            public string PackageName => "Remote display";
            public string ExtensionFilter => "Archives(*.zip, *.rar, *.7z) | *.zip;*.rar;*.7z";

            public string Status { get; private set; }

            public RemoteDisplayDownloader(VersionInfo Version, string extension)
            {
                this.Version = Version;
                Extension = extension;
            }

            /// <summary>
            /// Reads any archive format SharpCompress detects from the stream and writes each file
            /// entry below the per-OEM root, keeping its archive path and overwriting existing
            /// files. The archive itself must therefore contain the major_minor_revision folder for
            /// TargetPath to exist afterwards. Directory entries are skipped because
            /// ExtractFullPath creates the folders they would make.
            /// </summary>
            private void ExtractRemoteDisplayArchive(Stream SourceStream, string DestPath)
            {
                using (var reader = ReaderFactory.Open(SourceStream))
                {
                    while (reader.MoveToNextEntry())
                    {
                        if (!reader.Entry.IsDirectory)
                        {
                            reader.WriteEntryToDirectory(RemoteDisplayPathRootAppData, new ExtractionOptions()
                            {
                                ExtractFullPath = true,
                                Overwrite = true
                            });
                        }
                    }
                }
            }

            public bool Save(Stream stream)
            {
                try
                {
                    // Creates the RemoteDisplay collection folder first and then the per-OEM
                    // folder, so extraction has an existing destination.
                    if (!Directory.Exists(RemoteDisplayPathRootAppData))
                    {
                        var rootPath = Path.GetDirectoryName(RemoteDisplayPathRootAppData);
                        if (!Directory.Exists(rootPath))
                        {
                            Directory.CreateDirectory(rootPath);
                        }

                        Directory.CreateDirectory(RemoteDisplayPathRootAppData);
                    }
                    ExtractRemoteDisplayArchive(stream, RemoteDisplayPathRootAppData);
          
                    Status = "Ok";
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure, including an unreadable archive, is reported through Status and
                    // the false return instead of being thrown.
                    Status = "Error extracting remote display: " + e.Message;
                }
                return false;
            }

            /// <summary>
            /// Compares names without extensions and ignores case, so a .zip or .7z copy of the
            /// expected archive is accepted even though PackageFileName ends in .rar.
            /// </summary>
            public bool SourcePathCompatible(string path)
            {
                return Path.GetFileNameWithoutExtension(path).Equals(Path.GetFileNameWithoutExtension(PackageFileName), StringComparison.OrdinalIgnoreCase);

            }
        }

        /// <summary>
        /// Shared behaviour of the meter package kinds: each is a single .eap file copied unchanged
        /// into the AppData EAP folder, and subclasses only define the file name and display name.
        /// </summary>
        internal abstract class MeterEAPLoader : IPackageLoader
        {

            private static string UrlBase = "https://www.vendor-downloads.example/phocadownload/";
            public string EAPPath => EAPCollectionPath + "/" + PackageFileName;
            /// <summary>
            /// Same folder that the manager's static EAPCollectionPath scans in GetInstalled, so
            /// saved files are listed there.
            /// </summary>
            private static string EAPCollectionPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/EldeTix/EAP";
            public abstract string PackageFileName
            {
                get;
            }

            public abstract string PackageName
            {
                get;
            }
            public VersionInfo Version { get; private set; }

            public string TargetPath => EAPPath;
            public bool TargetPathIsDirectory => false;
            public bool TargetPathIsFile => true;

            public string SourcePath => UrlBase + PackageFileName;
            public string ExtensionFilter => "Bedrock firmware package|*.eap";

            public string Status { get; private set; }

            public MeterEAPLoader(VersionInfo Version)
            {
                this.Version = Version;
            }

            /// <summary>
            /// Creates the EAP folder if needed, then copies the stream into the target file,
            /// replacing any file of that name. Returns true with Status Ok, or false with the
            /// exception message.
            /// </summary>
            public bool Save(Stream stream)
            {
                if (!Directory.Exists(EAPCollectionPath))
                {
                    Directory.CreateDirectory(EAPCollectionPath);
                }


                try
                {
                    using (var fileStream = new System.IO.FileStream(TargetPath, FileMode.Create))
                    {
                        stream.CopyTo(fileStream);
                    }
                    Status = "Ok";
                    return true;
                }
                catch (Exception e)
                {
                    Status = "Error saving package: " + e.Message;
                }
                return false;
            }

            /// <summary>
            /// Requires the exact expected file name, ignoring case, so a renamed package is
            /// refused.
            /// </summary>
            public bool SourcePathCompatible(string path) => Path.GetFileName(path).Equals(PackageFileName, StringComparison.OrdinalIgnoreCase);
        }

        internal class MeterFirmwareVersionEAPLoader : MeterEAPLoader
        {
            /// <summary>
            /// Example: version 2.5.13 gives pkg2_5_13_ followed by the OEM name and .eap; the OEM
            /// name ties a firmware package to one device family.
            /// </summary>
            public override string PackageFileName => "pkg" + Version.VersionMajor.ToString() + "_" + Version.VersionMinor.ToString() + "_" + Version.Revision.ToString() + "_" + Version.OEMName + ".eap";
            public override string PackageName => "Firmware package";
            public MeterFirmwareVersionEAPLoader(VersionInfo Version) : base(Version)
            {
            }
        }

        internal class MeterBootFlashEAPLoader : MeterEAPLoader
        {
            /// <summary>
            /// Example: version 2.5.13 gives pkg2_5_13_Flash.eap. No OEM name is used, and
            /// PackageFromFileName maps such files to OEM 0.
            /// </summary>
            public override string PackageFileName => "pkg" + Version.VersionMajor.ToString() + "_" + Version.VersionMinor.ToString() + "_" + Version.Revision.ToString() + "_" + EAPPostFix + ".eap";
            public override string PackageName => "Boot flash update";
            public static string EAPPostFix => "Flash";
            public MeterBootFlashEAPLoader(VersionInfo Version) : base(Version)
            {
            }
        }

        internal class MeterPowerPathEAPLoader : MeterEAPLoader
        {
            /// <summary>
            /// Same layout with the PowerPath postfix, for example pkg2_5_13_PowerPath.eap.
            /// </summary>
            public override string PackageFileName => "pkg" + Version.VersionMajor.ToString() + "_" + Version.VersionMinor.ToString() + "_" + Version.Revision.ToString() + "_" + EAPPostFix + ".eap";
            public override string PackageName => "Power flash update";
            public static string EAPPostFix => "PowerPath";
            public MeterPowerPathEAPLoader(VersionInfo Version) : base(Version)
            {
            }
        }

        internal class MeterLanguagePacksEAPLoader : MeterEAPLoader
        {
            /// <summary>
            /// Same layout with the LanguagePacks postfix, for example pkg2_5_13_LanguagePacks.eap.
            /// </summary>
            public override string PackageFileName => "pkg" + Version.VersionMajor.ToString() + "_" + Version.VersionMinor.ToString() + "_" + Version.Revision.ToString() + "_" + EAPPostFix + ".eap";
            public override string PackageName => "Language packs";

            public static string EAPPostFix => "LanguagePacks";

            public MeterLanguagePacksEAPLoader(VersionInfo Version) : base(Version)
            {
            }
        }

        public SoftwareType TargetSoftwareType { get; private set; }
        public VersionInfo Version { get; private set; }

        /// <summary>
        /// Starts as the no-op loader so every member can be used before, or without, a matching
        /// type.
        /// </summary>
        IPackageLoader Package = new DummyPackageLoader();
        /// <summary>
        /// Set by the download methods and kept after completion; IsDownloading reads its IsBusy
        /// flag.
        /// </summary>
        WebClient downloader = null;

        /// <summary>
        /// Set only for entries built from the online index in GetDownloadable; CanDownloadSoftware
        /// requires it.
        /// </summary>
        private bool Downloadable = false;


        /// <summary>
        /// Stores the version and type, picks the loader, then runs CheckLoaded so Progress
        /// reflects what already exists on disk.
        /// </summary>
        public SoftwareReleasesManager(VersionInfo version, SoftwareType softwareType)
        {
            Version = version;
            TargetSoftwareType = softwareType;
            switch (softwareType)
            {
                case SoftwareType.FIRMWARE_UPDATE:
                    Package = new MeterFirmwareVersionEAPLoader(Version);
                    break;
                case SoftwareType.BOOTLOADER_FLASH_UPDATE:
                    Package = new MeterBootFlashEAPLoader(Version);
                    break;
                case SoftwareType.POWER_FLASH_UPDATE:
                    Package = new MeterPowerPathEAPLoader(Version);
                    break;
                case SoftwareType.LANGUAGE_PACKS_UPDATE:
                    Package = new MeterLanguagePacksEAPLoader(Version);
                    break;
                case SoftwareType.REMOTE_DISPLAY:
                    Package = new RemoteDisplayDownloader(Version, ".rar");
                    break;
            }
            CheckLoaded();
        }

        /// <summary>
        /// Progress is 100 when the target exists and 0 otherwise. The command properties build a
        /// new DelegateCommand on each read, so raising their names makes bound controls fetch
        /// commands whose CanExecute reflects the new state.
        /// </summary>
        private void CheckLoaded()
        {
            Progress = IsInstalled ? 100 : 0;

            UpdateProperty("Progress");
            UpdateProperty("IsDownloading");

            UpdateProperty("DownloadPackageCommand");
            UpdateProperty("BrowsePackageCommand");
            UpdateProperty("DeletePackageCommand");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Empty for remote display and unknown packages, which have no .eap file.
        /// </summary>
        public string EAPPath => Package is MeterEAPLoader ? Package.TargetPath : "";
        public bool IsDownloading => downloader != null && downloader.IsBusy;
        /// <summary>
        /// A package is installed when its target exists in the form its loader declares: a file
        /// for .eap packages, a folder for remote displays. The no-op loader declares neither.
        /// </summary>
        public bool IsInstalled => (Package.TargetPathIsFile && File.Exists(Package.TargetPath)) || (Package.TargetPathIsDirectory && Directory.Exists(Package.TargetPath));
        public bool IsMeterUpdatePackage => Package is MeterEAPLoader;
        public string TargetPath => Package.TargetPath;
        /// <summary>
        /// True only when the device is present and allowed to update, the package is an .eap
        /// package, and the firmware version check passes; that check is told whether this is a
        /// firmware package or one of the OEM-independent flash and language packages.
        /// </summary>
        public bool IsMeterCompatible(MeterEntry TargetDevice)
        {
            return TargetDevice != null &&
                   TargetDevice.CanUpdateMeter &&
                   Package is MeterEAPLoader &&
                   TargetDevice.FirmwareVersion.IsMeterUpdateCompatible(Version, Package is MeterFirmwareVersionEAPLoader);
        }

        /// <summary>
        /// Turns a package file name back into a manager, or returns null. Example:
        /// pkg2_5_13_Flash.eap loses pkg and .eap to give 2_5_13_Flash, which splits into four
        /// parts. The last part is first tried as an OEM name, and when that gives no valid version
        /// with a positive OEM it is matched against the postfixes, here yielding a boot flash
        /// update with OEM 0.
        /// </summary>
        public static SoftwareReleasesManager PackageFromFileName(string path)
        {
            var fileName = Path.GetFileName(path);
            var preFix = "pkg";
            // The prefix test ignores case but the .eap test does not.
            if (fileName.StartsWith(preFix, StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".eap"))
            {
                try
                {
                    var versionStr = Path.GetFileNameWithoutExtension(fileName).Remove(0, preFix.Length);
                    var parts = versionStr.Split('_');
                    if (parts.Length == 4)
                    {
                        var major = int.Parse(parts[0]);
                        var minor = int.Parse(parts[1]);
                        var rev = int.Parse(parts[2]);
                        var version = new VersionInfo(major, minor, rev, parts[3]);
                        // A valid version with a positive OEM makes a firmware package; other
                        // endings fall through to the postfix checks.
                        if (version.Valid && version.OEM > 0)
                        {
                            return new SoftwareReleasesManager(version, SoftwareType.FIRMWARE_UPDATE);
                        } else if (parts[3].Equals(MeterBootFlashEAPLoader.EAPPostFix))
                        {
                            // Flash, power and language packages carry OEM 0, which GetInstalled
                            // treats as common to all devices.
                            version = new VersionInfo(major, minor, rev, 0);
                            return new SoftwareReleasesManager(version, SoftwareType.BOOTLOADER_FLASH_UPDATE);
                        } else if (parts[3].Equals(MeterPowerPathEAPLoader.EAPPostFix))
                        {
                            version = new VersionInfo(major, minor, rev, 0);
                            return new SoftwareReleasesManager(version, SoftwareType.POWER_FLASH_UPDATE);
                        }
                        else if (parts[3].Equals(MeterLanguagePacksEAPLoader.EAPPostFix))
                        {
                            version = new VersionInfo(major, minor, rev, 0);
                            return new SoftwareReleasesManager(version, SoftwareType.LANGUAGE_PACKS_UPDATE);
                        }
                    }
                }
                catch 
                {
                    // A non-numeric version part makes int.Parse throw, and the whole name is
                    // rejected without trying the remote display pattern.
                    return null;
                }
            }
            // Remote display names are RemoteDisplay plus major_minor_revision_OEM with one of
            // these archive extensions. The prefix test is case-sensitive, the extension test is
            // not.
            var supportedExtensions = new string[] { ".zip", ".rar", ".7z" };
            var remoteDisplayPreFix = "RemoteDisplay";
            if (fileName.StartsWith(remoteDisplayPreFix)){
                foreach(var ext in supportedExtensions)
                {
                    if (Path.GetExtension(fileName).ToLower().Equals(ext))
                    {
                        try
                        {
                            var versionStr = Path.GetFileNameWithoutExtension(fileName).Remove(0, remoteDisplayPreFix.Length);
                            var parts = versionStr.Split('_');
                            if (parts.Length == 4)
                            {
                                var major = int.Parse(parts[0]);
                                var minor = int.Parse(parts[1]);
                                var rev = int.Parse(parts[2]);
                                var version = new VersionInfo(major, minor, rev, parts[3]);
                                // Unlike .eap names there is no postfix fallback: an invalid
                                // version or an OEM of 0 yields null.
                                if (version.Valid && version.OEM > 0)
                                {
                                    return new SoftwareReleasesManager(version, SoftwareType.REMOTE_DISPLAY);
                                }
                            }
                        }
                        catch 
                        {
                            return null;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Cache of the online index, filled on first use of DownloadablePackages.
        /// </summary>
        static List<SoftwareReleasesManager> _downloadablePackages = null;
        /// <summary>
        /// Calls GetDownloadable for all OEMs on first use. A failed fetch returns null, which
        /// leaves the cache empty, so the next access tries the network again.
        /// </summary>
        static List<SoftwareReleasesManager> DownloadablePackages
        {
            get
            {
                if (_downloadablePackages == null)
                {
                    _downloadablePackages = GetDownloadable(null);
                }
                return _downloadablePackages;
            }
        }

        public static void LoadDownloadablePackagesList()
        {
        }

        /// <summary>
        /// Sets process-wide ServicePointManager options so HTTPS requests made through WebClient
        /// can negotiate TLS 1.0, 1.1 or 1.2.
        /// </summary>
        private static void ConfigureServicePoint()
        {
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Downloads the index text, treats each line as a package file name and keeps, marked
        /// downloadable, the ones PackageFromFileName accepts. A null referenceVersion keeps all
        /// OEMs; otherwise only packages with the same OEM number are kept, which drops OEM 0
        /// packages unless the reference OEM is also 0. Duplicates by type and version text are
        /// skipped, and any exception makes the whole result null instead of an empty list.
        /// </summary>
        public static List<SoftwareReleasesManager> GetDownloadable(VersionInfo referenceVersion)

        {
            var UrlBase = "https://www.vendor-downloads.example/phocadownload/";
            var indexPath = UrlBase + "/BRIDX.TXT";
            var result = new List<SoftwareReleasesManager>();

            try
            {

                var progessDialog = new ProgressDialog() { ShowTimeRemaining=true};
                var cancelToken = new CancellationTokenSource();
                progessDialog.WindowTitle = "Package manager";
                progessDialog.Text = "Checking for online packages...";
                progessDialog.ProgressBarStyle = ProgressBarStyle.MarqueeProgressBar;
                // A marquee dialog is shown while the blocking index request runs; the token is
                // cancelled once the text has arrived.
                progessDialog.Show(cancelToken.Token);

                ConfigureServicePoint();

                var downloader = new WebClient();
                //only to speed up connection
                downloader.Proxy = null;
                var content = downloader.DownloadString(new Uri(indexPath));

                cancelToken.Cancel();
               
                if (content == null) return null;

                var filenames = content.Split('\n');
                 
                foreach (var filename in filenames)
                {
                    var newPackage = PackageFromFileName(filename);
                    if (newPackage!=null)
                    {
                        newPackage.Downloadable = true;
                        if (newPackage != null && (referenceVersion == null || newPackage.Version.OEM == referenceVersion.OEM))
                        {
                            // Keeps the first entry for each pair of type and version text.
                            bool found = result.Any(package => (package.TargetSoftwareType == newPackage.TargetSoftwareType &&
                                                                package.Version.VersionTextWithOEM.Equals(newPackage.Version.VersionTextWithOEM)));
                            if (!found)
                            {
                                result.Add(newPackage);
                            }
                        }
                    }
                }

            }
            catch
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// May trigger the index download through DownloadablePackages. Looks up an indexed remote
        /// display with exactly the same version text, OEM included, and returns it only while it
        /// can be downloaded, meaning it is neither installed nor downloading; otherwise returns
        /// null.
        /// </summary>
        public static SoftwareReleasesManager FindDownloadableRemoteDisplay(VersionInfo referenceVersion)
        {
            if (DownloadablePackages != null && referenceVersion.Valid)
            {
                var package = DownloadablePackages.Where(package => package.TargetSoftwareType == SoftwareType.REMOTE_DISPLAY && package.Version.VersionTextWithOEM.Equals(referenceVersion.VersionTextWithOEM)).FirstOrDefault();
                if (package!=null)
                {
                    return package.CanDownloadSoftware() ? package : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Same folder that MeterEAPLoader writes .eap files into.
        /// </summary>
        private static string EAPCollectionPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/EldeTix/EAP";
        /// <summary>
        /// Builds the package list shown to the user in three steps: indexed packages for the
        /// reference OEM (all of them when the reference is invalid), then .eap files in the EAP
        /// folder for that OEM or OEM 0, then remote display folders for the reference OEM name.
        /// Entries already present by type and version text are not added again, so an indexed
        /// package keeps its downloadable flag when the same file also exists locally.
        /// </summary>
        public static List<SoftwareReleasesManager> GetInstalled(VersionInfo referenceVersion, bool showRemoteDisplays)
        {

            var result = DownloadablePackages == null ? new List<SoftwareReleasesManager>() : new List<SoftwareReleasesManager>(DownloadablePackages.Where(package => referenceVersion.Valid == false || package.Version.OEM == referenceVersion.OEM));
            if (!showRemoteDisplays)
            {
                // This filter runs before the disk scan, and the remote display scan below is also
                // skipped when the flag is false.
                result = result.Where(package => package.TargetSoftwareType != SoftwareType.REMOTE_DISPLAY).ToList();
            }

            // Created so that listing the folder works on first run, when it is still empty.
            if (!Directory.Exists(EAPCollectionPath))
            {
                Directory.CreateDirectory(EAPCollectionPath);
            }

            var files = Directory.GetFiles(EAPCollectionPath);

            if (Directory.Exists(EAPCollectionPath))
            {
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    var preFix = "pkg";
                    if (fileName.StartsWith(preFix) && Path.GetExtension(fileName).ToLower().Equals(".eap"))
                    {
                        var newPackage = PackageFromFileName(fileName);
                        // OEM 0 covers flash, power and language packages, which suit every
                        // device.
                        if (newPackage != null && (newPackage.Version.OEM == referenceVersion.OEM || newPackage.Version.OEM == 0 /*common EAP*/))
                        {
                            bool found = result.Any(package => (package.TargetSoftwareType == newPackage.TargetSoftwareType &&
                                                                package.Version.VersionTextWithOEM.Equals(newPackage.Version.VersionTextWithOEM)));
                            if (!found)
                            {
                                result.Add(newPackage);
                            }
                        }
                    }
                }
            }

            // Remote displays on disk are found by folder rather than by archive name: each
            // subfolder of the per-OEM RemoteDisplay folder named like 3_1_0 becomes version 3.1.0
            // with the reference OEM name.
            if (referenceVersion != null & showRemoteDisplays)
            {
                var oem = referenceVersion.OEMName;
                var remoteDisplayPath = AppDataFolderPath + RemoteDisplayPathCollectionRoot + oem;
                if (Directory.Exists(remoteDisplayPath))
                {
                    var dirs = Directory.GetDirectories(remoteDisplayPath);
                    foreach (var dir in dirs)
                    {
                        if (Directory.Exists(dir))
                        {
                            var verStr = Path.GetFileName(dir);
                            var parts = verStr.Split('_');
                            // Folders whose names are not three integers joined by underscores are
                            // ignored, so the int.Parse calls below cannot throw.
                            if (parts.Length == 3 && parts.All(part => int.TryParse(part, out _)))
                            {
                                var major = int.Parse(parts[0]);
                                var minor = int.Parse(parts[1]);
                                var rev = int.Parse(parts[2]);
                                var version = new VersionInfo(major, minor, rev, oem);
                                if (version.Valid)
                                {
                                    bool found = result.Any(package => (package.TargetSoftwareType == SoftwareType.REMOTE_DISPLAY &&
                                                                package.Version.VersionTextWithOEM.Equals(version.VersionTextWithOEM)));
                                    if (!found)
                                    {
                                        // Such entries are installed and not marked downloadable,
                                        // so of the three commands only delete is enabled for
                                        // them.
                                        result.Add(new SoftwareReleasesManager(version, SoftwareType.REMOTE_DISPLAY));
                                    }
                                }
                            }
                        }
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// Copies a user-selected file into the package target when the file name matches. The
        /// result, or the reason for refusal, ends up in Status, and CheckLoaded runs in every case
        /// to refresh Progress and the commands.
        /// </summary>
        public void SaveFrom(string path)
        {
            try
            {
                if (Package.SourcePathCompatible(path))
                {
                    using (var fileStream = new System.IO.FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        Package.Save(fileStream);
                    }
                    Status = Package.Status;
                }
                else
                {
                    Status = "Invalid package selected";
                }
            }
            catch (Exception e)
            {
                Status = "Error opening file: " + e.Message;
            }
            CheckLoaded();
        }

        public bool CanDeleteSoftware() => Version.Valid && !IsDownloading && IsInstalled;
        /// <summary>
        /// Removes the stored .eap file, or the whole remote display folder recursively. Errors are
        /// shown in a message box instead of Status.
        /// </summary>
        public void Delete()
        {
            try
            {
                if (IsInstalled)
                {
                    if (Package.TargetPathIsFile)
                    {
                        File.Delete(Package.TargetPath);
                    }
                    if (Package.TargetPathIsDirectory)
                    {
                        Directory.Delete(Package.TargetPath, true);
                        
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error deleting package: " + e.Message, "EldeTix", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            CheckLoaded();
        }

        /// <summary>
        /// These mirror the paths built in RemoteDisplayDownloader and must stay in step with them,
        /// or GetInstalled and RemoteDisplayPath would look in a different folder from where
        /// archives are extracted.
        /// </summary>
        private static string AppDataFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/EldeTix";
        private static string RemoteDisplayPathCollectionRoot => "/RemoteDisplay/";        
        private string RemoteDisplayPathRoot => RemoteDisplayPathCollectionRoot + Version.OEMName;
       
        
        private string RemoteDisplayPathBase => RemoteDisplayPathRoot + "/" + Version.VersionMajor.ToString() + "_" + Version.VersionMinor.ToString() + "_" + Version.Revision.ToString();
       
        /// <summary>
        /// Resolves the folder to load the remote display from: the AppData copy first, then the
        /// same relative path under the working directory, then a legacy folder for OEM numbers
        /// below 100 other than 41 and 42. Returns an empty string when none of these applies or
        /// the version is invalid.
        /// </summary>
        public string RemoteDisplayPath
        {
            get
            {
                if (Version.Valid)
                {                    
                    var local_path = "."+RemoteDisplayPathBase;
                    var appdata_path = AppDataFolderPath + RemoteDisplayPathBase;                    
                    if (System.IO.Directory.Exists(appdata_path)) return appdata_path;
                    if (System.IO.Directory.Exists(local_path)) return local_path;
                    if (Version.OEM < 100 && Version.OEM != 42 && Version.OEM != 41 )
                    {
                        return "./RemoteDisplay/Legacy";
                    }
                }
                return "";
            }
        }
        
        /// <summary>
        /// Only indexed packages that are valid, not already present and not currently downloading
        /// qualify.
        /// </summary>
        public bool CanDownloadSoftware() => Downloadable && Version.Valid && !IsDownloading && !IsInstalled;
        /// <summary>
        /// Starts an asynchronous download and returns at once; DownloadProgressChanged updates
        /// Progress and DownloadCompleted saves the bytes. If the download fails to start,
        /// downloader is cleared so IsDownloading is false again.
        /// </summary>
        public void DownloadSoftware()
        {
            if (CanDownloadSoftware())
            {
                try
                {
                    ConfigureServicePoint();
                    downloader = new WebClient();
                    downloader.DownloadProgressChanged += DownloadProgressChanged;
                    downloader.DownloadDataCompleted += DownloadCompleted;
                    downloader.DownloadDataAsync(new Uri(Package.SourcePath));
                }
                catch (Exception e)
                {
                    downloader = null;
                    Status = "Download failed: " + e.Message;
                }
            }
        }
        /// <summary>
        /// Blocking variant that downloads into memory and hands the bytes to Save. It returns true
        /// when Save succeeds, even if the target still does not exist afterwards, in which case a
        /// message box says the download is unavailable. Extraction and network failures are shown
        /// in message boxes and return false.
        /// </summary>
        public bool DownloadSync()
        {
            if (CanDownloadSoftware())
            {
                try
                {
                    downloader = new WebClient();
                    downloader.DownloadProgressChanged += DownloadProgressChanged;
                    downloader.DownloadDataCompleted += DownloadCompleted;
                    var content = downloader.DownloadData(new Uri(Package.SourcePath));
                    using (var stream = new MemoryStream(content))
                    {
                        if (Package.Save(stream))
                        {
                            CheckLoaded();
                            if (!IsInstalled)
                            {
                                MessageBox.Show("Download unavailable", "EldeTix", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                            return true;
                        }
                        else
                        {
                            MessageBox.Show("Cannot extract achive", "EldeTix", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }
                catch (Exception e)
                {
                    downloader = null;
                    MessageBox.Show("Download failed: " + e.Message, "EldeTix", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            CheckLoaded();
            return false;
        }

        /// <summary>
        /// Unlike downloading, browsing does not need the package to be in the online index.
        /// </summary>
        public bool CanBrowseSoftware() => Version.Valid && !IsDownloading && !IsInstalled;
        /// <summary>
        /// Opens a file dialog pre-filled with the expected file name and the loader's filter, then
        /// installs the chosen file.
        /// </summary>
        public void BrowseSoftware()
        {
            if (CanBrowseSoftware())
            {
                var browserDialog = new Microsoft.Win32.OpenFileDialog();
                browserDialog.FileName = Package.PackageFileName;
                browserDialog.Filter = Package.ExtensionFilter;
                if (browserDialog.ShowDialog() == true)
                {
                    InstallFromFile(browserDialog.FileName);
                }
            }
        }

        /// <summary>
        /// Only updates Progress; the install state is refreshed when the download completes.
        /// </summary>
        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Progress = e.ProgressPercentage;
            UpdateProperty("Progress");
        }

        
        /// <summary>
        /// Reading e.Result throws when the download failed, so the catch reports e.Error instead.
        /// A failing Save does not throw but leaves its message in Package.Status, which is copied
        /// here.
        /// </summary>
        private void DownloadCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                using (var stream = new System.IO.MemoryStream(e.Result))
                {

                    Package.Save(stream);

                }
                Status = Package.Status;
            }
            catch
            {
                Status = "Download failed: " + e.Error.Message;
            }
            CheckLoaded();
        }

        /// <summary>
        /// Ranges from 0 to 100: the download percentage while downloading, and 0 or 100 as set by
        /// CheckLoaded.
        /// </summary>
        public int Progress { get; private set;}
        public string PackageName => Package.PackageName;
        private string _status = "";
        /// <summary>
        /// Raises a change notification only when the text actually changes.
        /// </summary>
        public string Status { get { return _status; } private set { if (_status.Equals(value)) { return; } _status = value; UpdateProperty("Status"); } }

        /// <summary>
        /// Same flow as SaveFrom with a different refusal message; BrowseSoftware calls this one.
        /// </summary>
        public void InstallFromFile(string path)
        {
            try
            {
                if (Package.SourcePathCompatible(path))
                {
                    using (var fileStream = new System.IO.FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        Package.Save(fileStream);
                    }
                    Status = Package.Status;
                } else
                {
                    Status = "Wrong package version selected";
                }
            }
            catch (Exception e)
            {
                Status = "Error opening file: " + e.Message;
            }
            CheckLoaded();
        }

        private void UpdateProperty(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each read creates a new command bound to this instance's can-execute check and action.
        /// </summary>
        public ICommand DownloadPackageCommand => new DelegateCommand(this.CanDownloadSoftware, this.DownloadSoftware);
        public ICommand BrowsePackageCommand => new DelegateCommand(this.CanBrowseSoftware, this.BrowseSoftware);
        public ICommand DeletePackageCommand => new DelegateCommand(this.CanDeleteSoftware, this.Delete);
    }
}
