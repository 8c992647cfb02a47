using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace EldeTix.Tests
{
    public class PackageNameTests
    {
        [Fact]
        public void PackageNamesGiveTypeAndVersion()
        {
            // A leading folder path is accepted. The name pkg, then major_minor_revision, then an
            // OEM name, then .eap, gives a firmware update.
            SoftwareReleasesManager firmware = SoftwareReleasesManager.PackageFromFileName("/downloads/pkg3_4_5_SM90.eap");
            Assert.Equal(SoftwareReleasesManager.SoftwareType.FIRMWARE_UPDATE, firmware.TargetSoftwareType);
            Assert.Equal("SM90 3.4.5", firmware.Version.VersionTextWithOEM);

            // Flash, PowerPath and LanguagePacks stand where the OEM name would be and select
            // their own package types.
            Dictionary<string, SoftwareReleasesManager.SoftwareType> common = new Dictionary<string, SoftwareReleasesManager.SoftwareType>
            {
                { "pkg3_4_5_Flash.eap", SoftwareReleasesManager.SoftwareType.BOOTLOADER_FLASH_UPDATE },
                { "pkg3_4_5_PowerPath.eap", SoftwareReleasesManager.SoftwareType.POWER_FLASH_UPDATE },
                { "pkg3_4_5_LanguagePacks.eap", SoftwareReleasesManager.SoftwareType.LANGUAGE_PACKS_UPDATE },
            };
            foreach (KeyValuePair<string, SoftwareReleasesManager.SoftwareType> package in common)
            {
                SoftwareReleasesManager manager = SoftwareReleasesManager.PackageFromFileName(package.Key);
                Assert.Equal(package.Value, manager.TargetSoftwareType);
                // These shared packages carry OEM 0 rather than an OEM of their own.
                Assert.Equal(0, manager.Version.OEM);
            }
            foreach (string extension in new[] { ".zip", ".rar", ".7z" })
            {
                SoftwareReleasesManager display = SoftwareReleasesManager.PackageFromFileName("RemoteDisplay3_4_5_SM90" + extension);
                Assert.Equal(SoftwareReleasesManager.SoftwareType.REMOTE_DISPLAY, display.TargetSoftwareType);
                Assert.Equal("SM90 3.4.5", display.Version.VersionTextWithOEM);
            }
            // Each of these gives null: a missing revision, an unknown OEM name, a non-numeric
            // major, an archive extension outside the three accepted, or an unrelated name.
            foreach (string other in new[] { "pkg3_4_SM90.eap", "pkg3_4_5_Nobody.eap", "pkgA_4_5_SM90.eap", "RemoteDisplay3_4_5_SM90.tar", "notes.txt" })
            {
                Assert.Null(SoftwareReleasesManager.PackageFromFileName(other));
            }
        }

        [Fact]
        public void OnlyMetersWithFileTransferAreCompatible()
        {
            SoftwareReleasesManager firmware = SoftwareReleasesManager.PackageFromFileName("pkg3_4_5_SM90.eap");
            VersionInfo version = new VersionInfo(3, 4, 0, 3);
            // Package and version are the same in both calls, and only the connection type
            // differs: USB is accepted, Bluetooth refused.
            Assert.True(firmware.IsMeterCompatible(new MeterEntry { MeterConnectionType = MeterEntry.ConnectionType.USB, FirmwareVersion = version }));
            Assert.False(firmware.IsMeterCompatible(new MeterEntry { MeterConnectionType = MeterEntry.ConnectionType.BLUETOOTH, FirmwareVersion = version }));
        }

        [Fact]
        public void BluetoothMeterIsRefusedAnUpdate()
        {
            // A COM port is set, yet the Bluetooth type alone leads to the refusal checked below.
            MeterEntry meter = new MeterEntry { MeterConnectionType = MeterEntry.ConnectionType.BLUETOOTH, COMPortName = "COM9" };
            int started = 0;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            meter.OnUpdateTransferStarted += (sender, e) => started++;
            meter.OnUpdateTransferFinished += (sender, e) => finished.Set();

            meter.TransferUpdatePackageToMeter("pkg3_4_6_SM90.eap");

            // The finished event must come, OnUpdateTransferStarted must never fire, and the
            // status must give the reason. The wait lets the event arrive from another thread.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(0, started);
            Assert.Equal("Connection must support file transfer", meter.UpdateDeviceStatus);
        }
    }

    public class MeterToUpdate : MeterFixture
    {
        public MeterToUpdate() : base("127.0.0.14", 3)
        {
            // Transfers write UPDATE.EAP into this folder of the fake meter's FTP folder, so it
            // has to exist before any test runs.
            Directory.CreateDirectory(Path.Combine(Folder, "UPDATES"));
        }
    }

    /// <summary>
    /// Installs into the program's EAP and remote display folders under ApplicationData, which
    /// .ci/run points at a fresh folder.
    /// </summary>
    public class PackageInstallTests : IClassFixture<MeterToUpdate>, IDisposable
    {
        /// <summary>
        /// One fixture, and so one fake meter and FTP folder, serves every test in this class.
        /// </summary>
        private readonly MeterToUpdate Fixture;
        /// <summary>
        /// Runs for each test instance, so each test gets a new downloads folder, which Dispose
        /// deletes.
        /// </summary>
        private readonly string Downloads = Directory.CreateTempSubdirectory("downloads").FullName;

        public PackageInstallTests(MeterToUpdate fixture)
        {
            Fixture = fixture;
        }

        public void Dispose()
        {
            Directory.Delete(Downloads, true);
        }

        /// <summary>
        /// Writes the content under the given name in the downloads folder and returns the full
        /// path, as a browser download would leave it.
        /// </summary>
        private string Download(string name, string content)
        {
            string path = Path.Combine(Downloads, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void InstalledPackagesAreListedForTheirOem()
        {
            SoftwareReleasesManager firmware = SoftwareReleasesManager.PackageFromFileName("pkg3_4_5_SM90.eap");
            firmware.InstallFromFile(Download("pkg3_4_5_SM90.eap", "firmware"));
            SoftwareReleasesManager.PackageFromFileName("pkg3_4_5_Flash.eap").InstallFromFile(Download("pkg3_4_5_Flash.eap", "flash"));

            Assert.True(firmware.IsInstalled);
            Assert.Equal("firmware", File.ReadAllText(firmware.EAPPath));
            // For an OEM 3 meter, both the SM90 firmware and the OEM-free flash package are
            // listed.
            List<SoftwareReleasesManager> forSM90 = SoftwareReleasesManager.GetInstalled(new VersionInfo(3, 4, 5, 3), false);
            Assert.Contains(forSM90, package => package.TargetSoftwareType == SoftwareReleasesManager.SoftwareType.FIRMWARE_UPDATE && package.Version.VersionTextWithOEM == "SM90 3.4.5");
            Assert.Contains(forSM90, package => package.TargetSoftwareType == SoftwareReleasesManager.SoftwareType.BOOTLOADER_FLASH_UPDATE);
            List<SoftwareReleasesManager> forSM30 = SoftwareReleasesManager.GetInstalled(new VersionInfo(3, 4, 5, 5), false);
            // For OEM 5, only the OEM-free flash package remains, because the firmware belongs to
            // SM90.
            Assert.Equal(SoftwareReleasesManager.SoftwareType.BOOTLOADER_FLASH_UPDATE, Assert.Single(forSM30).TargetSoftwareType);

            // Delete can't run here: its error path shows a WPF MessageBox, so it isn't compiled
            // without WPF.
            SoftwareReleasesManager other = SoftwareReleasesManager.PackageFromFileName("pkg3_4_7_SM90.eap");
            // A manager for 3.4.7 fed a file named for 3.4.8 refuses it, gives this status and
            // installs nothing.
            other.InstallFromFile(Download("pkg3_4_8_SM90.eap", "wrong"));
            Assert.Equal("Wrong package version selected", other.Status);
            Assert.False(other.IsInstalled);
            // SaveFrom with a mismatched name reports a different text from InstallFromFile.
            other.SaveFrom(Download("pkg3_4_9_SM90.eap", "wrong"));
            Assert.Equal("Invalid package selected", other.Status);
        }

        [Fact]
        public void ShorterPackageReplacesTheWholeFile()
        {
            SoftwareReleasesManager firmware = SoftwareReleasesManager.PackageFromFileName("pkg3_5_0_SM90.eap");
            firmware.SaveFrom(Download("pkg3_5_0_SM90.eap", "an older and longer package"));
            // The second save is shorter than the first. Reading back exactly "new package" shows
            // no tail of the older content is left.
            firmware.SaveFrom(Download("pkg3_5_0_SM90.eap", "new package"));
            Assert.Equal("new package", File.ReadAllText(firmware.EAPPath));

            string onDrive = Path.Combine(Downloads, "UPDATE.EAP");
            File.WriteAllText(onDrive, "an older and longer package");
            // The same shorter-overwrite check, for MSCFileWrapper.OpenWrite on a plain file.
            using (StreamWriter writer = new StreamWriter(new MSCFileWrapper().OpenWrite(onDrive)))
            {
                writer.Write("new package");
            }
            Assert.Equal("new package", File.ReadAllText(onDrive));
        }

        [Fact]
        public void RemoteDisplayStartsForTheConnectedMeter()
        {
            string arguments = Path.Combine(Downloads, "arguments.txt");
            string archive = Path.Combine(Downloads, "RemoteDisplay3_4_5_SM90.zip");
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            using (StreamWriter script = new StreamWriter(zip.CreateEntry("3_4_5/RemoteDisplay.exe").Open()))
            {
                // The archive's RemoteDisplay.exe is a shell script under 3_4_5/. It writes its
                // working folder and then each argument, one per line, into arguments.txt.
                script.Write("#!/bin/sh\nprintf '%s\\n' \"$PWD\" \"$@\" > " + arguments + "\n");
            }
            SoftwareReleasesManager display = SoftwareReleasesManager.PackageFromFileName(archive);
            display.InstallFromFile(archive);
            Assert.Equal("Ok", display.Status);
            string program = Path.Combine(display.RemoteDisplayPath, "RemoteDisplay.exe");
            // Makes the extracted script runnable, so this test needs a Unix host. The program is
            // looked up directly under RemoteDisplayPath.
            File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserExecute);

            MeterEntry meter = Fixture.ConnectedMeter();
            // With an empty key, nothing may be launched. Half a second is allowed for a launch
            // before checking that no file was written.
            meter.RemoteKey = "";
            meter.StartRemoteDisplay();
            Thread.Sleep(500);
            Assert.False(File.Exists(arguments));

            meter.RemoteKey = MeterFixture.Key;
            meter.StartRemoteDisplay();
            // Polls for up to five seconds for the file, then waits another 100 ms so the script
            // can finish writing it.
            for (int wait = 0; wait < 50 && !File.Exists(arguments); wait++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            // The script must run in the install folder and get ELDETIX, the fixture's host and
            // the key as its arguments, in that order.
            Assert.Equal(new[] { Path.GetFullPath(display.RemoteDisplayPath), "ELDETIX", "TCP_HOST=127.0.0.14", "REMOTE_KEY=K3y" }, File.ReadAllLines(arguments));
        }

        [Fact]
        public void UpdateTransfersThePackageAndRebootsOnlyWhenAsked()
        {
            string updates = Path.Combine(Fixture.Folder, "UPDATES");
            // Pre-filling with longer content lets the check below show the transfer replaces the
            // whole file.
            File.WriteAllText(Path.Combine(updates, "UPDATE.EAP"), "an older and longer package");
            string package = Download("pkg3_4_6_SM90.eap", "new package");

            MeterEntry installOnly = Fixture.ConnectedMeter();
            // Without reboot, the status text says the meter is ready to install, and the meter
            // must have no app selected.
            installOnly.RebootOnUpdateInstall = false;
            Transfer(installOnly, package);
            Assert.Equal("Transfer Ok. Meter ready to install update", installOnly.UpdateDeviceStatus);
            Assert.Equal("new package", File.ReadAllText(Path.Combine(updates, "UPDATE.EAP")));
            Assert.Null(Fixture.Meter.LastSelectedApp);

            File.WriteAllText(Path.Combine(updates, "UPDATE.EAP"), "an older and longer package");
            // A fresh entry with RebootOnUpdateInstall left at its default; here that leads the
            // meter to record a selected app.
            MeterEntry reboot = Fixture.ConnectedMeter();
            Transfer(reboot, package);
            Assert.Equal("Transfer Ok", reboot.UpdateDeviceStatus);
            Assert.Equal("new package", File.ReadAllText(Path.Combine(updates, "UPDATE.EAP")));
            // The app selection reaches the fake meter after the transfer's finished event, so
            // this polls for up to five seconds.
            for (int wait = 0; wait < 50 && Fixture.Meter.LastSelectedApp == null; wait++)
            {
                Thread.Sleep(100);
            }
            // Compared with what the fake meter recorded from its last request.
            Assert.Equal(266, Fixture.Meter.LastUsbFlags);
            Assert.Equal("UPD1", Fixture.Meter.LastSelectedApp);
        }

        [Fact]
        public void CancelledTransferLeavesNoPackageOnTheMeter()
        {
            // Ten million characters give the transfer enough writes for the cancel to land
            // mid-way.
            string package = Download("pkg3_4_6_SM90.eap", new string('0', 10000000));
            MeterEntry meter = Fixture.ConnectedMeter();
            // Cancels from inside the first progress notification above zero.
            meter.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "EAPWriteProgress" && meter.EAPWriteProgress > 0)
                {
                    meter.CancelTransfer();
                }
            };
            Transfer(meter, package);
            // After a cancel, the status reads Cancelled, progress is back to zero and no
            // UPDATE.EAP is left on the meter.
            Assert.Equal("Cancelled", meter.UpdateDeviceStatus);
            Assert.Equal(0d, meter.EAPWriteProgress);
            Assert.False(File.Exists(Path.Combine(Fixture.Folder, "UPDATES", "UPDATE.EAP")));
        }

        [Fact]
        public void TransferStartedAgainAfterACancelLetsTheCancelledOneEnd()
        {
            string large = Download("pkg3_4_6_SM90.eap", new string('0', 10000000));
            string small = Download("pkg3_4_7_SM90.eap", "new package");
            MeterEntry meter = Fixture.ConnectedMeter();
            meter.RebootOnUpdateInstall = false;
            List<string> statuses = new List<string>();
            int restarted = 0;
            // Counts two because the cancelled transfer and the restarted one each raise the
            // finished event.
            CountdownEvent finished = new CountdownEvent(2);
            meter.OnUpdateTransferFinished += (sender, e) => finished.Signal();
            meter.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "UpdateDeviceStatus")
                {
                    lock (statuses)
                    {
                        statuses.Add(meter.UpdateDeviceStatus);
                    }
                }
                // Interlocked.Exchange lets only the first qualifying progress update cancel and
                // restart, even if updates arrive on several threads.
                if (e.PropertyName == "EAPWriteProgress" && meter.EAPWriteProgress > 0 && Interlocked.Exchange(ref restarted, 1) == 0)
                {
                    // As a user clicks Cancel and then Update while the first transfer still writes.
                    meter.CancelTransfer();
                    meter.TransferUpdatePackageToMeter(small);
                    // The pause runs inside the progress handler, so whatever raised it waits half
                    // a second with the second transfer already requested.
                    Thread.Sleep(500);
                }
            };

            meter.TransferUpdatePackageToMeter(large);

            // Both transfers must end within a minute. Cancelled must appear along the way, and
            // the final status and file content must be those of the small package.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
            Assert.Contains("Cancelled", statuses);
            Assert.Equal("Transfer Ok. Meter ready to install update", meter.UpdateDeviceStatus);
            Assert.Equal("new package", File.ReadAllText(Path.Combine(Fixture.Folder, "UPDATES", "UPDATE.EAP")));
        }

        /// <summary>
        /// Attaches new handlers to the given entry each call. Requires exactly one transfer start
        /// and a finish within thirty seconds.
        /// </summary>
        private static void Transfer(MeterEntry meter, string package)
        {
            int started = 0;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            meter.OnUpdateTransferStarted += (sender, e) => started++;
            meter.OnUpdateTransferFinished += (sender, e) => finished.Set();
            meter.TransferUpdatePackageToMeter(package);
            Assert.True(finished.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(1, started);
        }
    }
}
