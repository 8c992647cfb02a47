/*
 * Keeps one meter's identity, connection settings and live status, and drives its background work
 * over a serial-style protocol. Device info comes from DeviceInfoRequest, which opens a data port,
 * asks for the firmware version and then the hardware serial, and fills FirmwareVersion and
 * HardwareSerial through packet handlers. ListCompareStatusResult then compares this entry with
 * CompareList. TransferUpdatePackageToMeter copies a package through a FileWrapper (mass storage
 * on USB, FTP on WiFi), and may reboot the meter with RebootMeterForUpdate, which ejects the drive
 * and disables mass storage before sending its request. State is shared across worker tasks and
 * reported through PropertyChanged, and persistence goes through MeterJSONEntry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using EldeTix.RemoteControl;

namespace EldeTix
{
    /// <summary>
    /// Bindable values are announced through UpdateProperty. The EventHandler members below are
    /// public fields rather than events, so any holder can invoke them or replace them. Callers
    /// check them for null before invoking.
    /// </summary>
    public class MeterEntry : INotifyPropertyChanged
    {
        public EventHandler OnUpdateTransferStarted;
        public EventHandler OnUpdateTransferFinished;
        public EventHandler OnMeterInfoEdited;
        public EventHandler OnDeviceInfoReceived;
        public EventHandler OnRemoteKeyRequested;
        public EventHandler OnDeviceInfoConnectionFailed;
        public EventHandler OnDeviceInfoNotReceived;

        public event PropertyChangedEventHandler PropertyChanged;

        private string _name = "";
        private string _hardwareSerial = "";
        /// <summary>
        /// A null list makes ListCompareStatusResult return NO_LIST and makes
        /// RetrieveNameFromCompareList do nothing. CompareListMatch reads the list without a null
        /// check, so it is only reached after that check.
        /// </summary>
        public ObservableCollection<MeterEntry> CompareList = null;
        private bool _rebootOnUpdateInstall = true;
        private string _updateDeviceStatus = "";
        private double _eapWriteProgress = 0d;
        /// <summary>
        /// Holds the continuation chained in TransferUpdatePackageToMeter, so a later transfer
        /// waits for the whole previous run, finished event included.
        /// </summary>
        private Task MeterUpdateTask = null;
        /// <summary>
        /// Set by CancelTransfer and by failure paths, and read by the write loop between blocks.
        /// MeterUpdateTaskRunning also reads it, so a set flag reports "not running" before the
        /// task has ended.
        /// </summary>
        private bool StopUpdateTransfer = false;
        private bool _onceConnected = false;
        private string _hostName = "";
        private int _hostPort = 21;
        /// <summary>
        /// Cleared at the start of each DeviceInfoRequest, so OnRemoteKeyRequested fires at most
        /// once per request however many locked packets arrive.
        /// </summary>
        private bool RemoteKeyRequestedOnce = false;
        /// <summary>
        /// Keeps DeviceInfoRequest to one running task; a call made while it is still running
        /// returns at once.
        /// </summary>
        private Task DeviceInfoRequestTask = null;

        public VersionInfo FirmwareVersion { get; set; } = new VersionInfo();

        public string COMPortName { get; set; } = "";

        public string RemoteKey { get; set; } = "";

        public List<string> DriveLetters { get; internal set; } = new List<string>();

        public MeterEntry()
        {
        }

        /// <summary>
        /// Values go through the property setters. HostName and HostPort start a reconnect when
        /// they differ from their defaults ("" and 21), so loading a WiFi entry starts a
        /// DeviceInfoRequest. The int connection type is cast unchecked; values other than 0 to 3
        /// fall into the default branches.
        /// </summary>
        public MeterEntry(MeterJSONEntry JSONEntry)
        {
            Name = JSONEntry.Name;
            HardwareSerial = JSONEntry.HardwareSerial;
            MeterConnectionType = (ConnectionType)JSONEntry.ConnectionType;
            COMPortName = JSONEntry.COMPortName;
            HostName = JSONEntry.HostName;
            HostPort = JSONEntry.HostPort;
            RemoteKey = JSONEntry.RemoteKey;
            FirmwareVersion = new VersionInfo(JSONEntry.VersionMajor, JSONEntry.VersionMinor, JSONEntry.Revision, JSONEntry.OEM);
        }

        /// <summary>
        /// Builds a new snapshot on each read. Its fields match what the MeterJSONEntry constructor
        /// reads back, so an entry round-trips through JSON.
        /// </summary>
        public MeterJSONEntry JSONEntry
        {
            get
            {
                return new MeterJSONEntry
                {
                    Name = Name,
                    HardwareSerial = HardwareSerial,
                    ConnectionType = (int)MeterConnectionType,
                    COMPortName = COMPortName,
                    HostName = HostName,
                    HostPort = HostPort,
                    RemoteKey = RemoteKey,
                    VersionMajor = FirmwareVersion.VersionMajor,
                    VersionMinor = FirmwareVersion.VersionMinor,
                    Revision = FirmwareVersion.Revision,
                    OEM = FirmwareVersion.OEM
                };
            }
        }

        public string Name
        {
            get { return _name; }
            // OnMeterInfoEdited fires only when the text actually changes, but PropertyChanged is
            // raised on every assignment.
            set
            {
                string previous = _name;
                _name = value;
                if (OnMeterInfoEdited != null && !previous.Equals(value))
                {
                    OnMeterInfoEdited(this, new DeviceDetectionEventArgs(this));
                }
                UpdateProperty("Name");
            }
        }

        public string HardwareSerial
        {
            get { return _hardwareSerial; }
            set
            {
                _hardwareSerial = value;
                UpdateProperty("HardwareSerial");
            }
        }

        /// <summary>
        /// A plain auto property: changing it raises no notification and starts no reconnect.
        /// CreateDataPort, FileWrapper and the path properties read it each time.
        /// </summary>
        public ConnectionType MeterConnectionType { get; set; }

        public string ConnectionTypeName
        {
            get
            {
                switch (MeterConnectionType)
                {
                    case ConnectionType.USB:
                        return "USB";
                    case ConnectionType.BLUETOOTH:
                        return "Bluetooth";
                    case ConnectionType.WIFI:
                        return "WiFi / TCP";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Matches on serial and connection type only, so the entry itself is returned if it is in
        /// the list. A meter seen over USB and over Bluetooth counts as two different entries.
        /// </summary>
        public MeterEntry CompareListMatch
        {
            get
            {
                return CompareList.Where(device => device.HardwareSerial.Equals(HardwareSerial)
                                                   && device.MeterConnectionType.Equals(MeterConnectionType))
                                  .FirstOrDefault();
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first that applies wins. For example, a list
        /// entry with the same serial and type on the same port but with a different version or OEM
        /// gives VERSION_CHANGED. If the port also differs, the result is PORT_CHANGED, because the
        /// port check comes first.
        /// </summary>
        public ListCompareStatus ListCompareStatusResult
        {
            get
            {
                if (CompareList == null)
                {
                    return ListCompareStatus.NO_LIST;
                }
                if (!DeviceInfoAvailable)
                {
                    return ListCompareStatus.NOT_AVALIABLE;
                }
                MeterEntry match = CompareListMatch;
                if (match == null)
                {
                    return ListCompareStatus.NEW;
                }
                if (!match.DeviceInfoAvailable)
                {
                    return ListCompareStatus.NOT_AVALIABLE;
                }
                if (!match.GeneralPortName.Equals(GeneralPortName))
                {
                    return ListCompareStatus.PORT_CHANGED;
                }
                if (!match.FirmwareVersion.VersionText.Equals(FirmwareVersion.VersionText) || !match.FirmwareVersion.OEM.Equals(FirmwareVersion.OEM))
                {
                    return ListCompareStatus.VERSION_CHANGED;
                }
                return ListCompareStatus.DUPLICATE;
            }
        }

        public string ListCompareStatusText
        {
            get
            {
                switch (ListCompareStatusResult)
                {
                    case ListCompareStatus.NEW:
                        return "New";
                    case ListCompareStatus.PORT_CHANGED:
                        return "Port changed";
                    case ListCompareStatus.VERSION_CHANGED:
                        return "Version changed";
                    case ListCompareStatus.DUPLICATE:
                        return "Already added";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Both properties are computed, so nothing raises their notifications by itself. This is
        /// called after device info or the list changes.
        /// </summary>
        public void UpdateCompareListStatus()
        {
            UpdateProperty("ListCompareStatusResult");
            UpdateProperty("ListCompareStatusText");
        }

        /// <summary>
        /// Prefers a named entry with the same serial and connection type, and otherwise takes any
        /// named entry with that serial. For example, a meter named over Bluetooth keeps that name
        /// when it is found again over USB. Unnamed entries are never used as a source.
        /// </summary>
        public void RetrieveNameFromCompareList()
        {
            if (CompareList == null)
            {
                return;
            }
            List<MeterEntry> namedMatches = CompareList.Where(connection => connection.HardwareSerial != null
                                                                            && HardwareSerial != null
                                                                            && connection.HardwareSerial.Equals(HardwareSerial)
                                                                            && connection.Name != null
                                                                            && connection.Name.Length > 0).ToList();
            MeterEntry sameType = namedMatches.FirstOrDefault(connection => connection.MeterConnectionType.Equals(MeterConnectionType));
            MeterEntry source = sameType ?? namedMatches.FirstOrDefault();
            if (source != null && source.Name != null && source.Name.Length > 0)
            {
                Name = source.Name;
            }
        }

        /// <summary>
        /// USB and Bluetooth both reach the meter through a COM port; WiFi uses host and port. Any
        /// other type yields null, and every caller returns early on null.
        /// </summary>
        private IDataPort CreateDataPort()
        {
            if (MeterConnectionType.Equals(ConnectionType.USB) || MeterConnectionType.Equals(ConnectionType.BLUETOOTH))
            {
                return new COMPortWrapper(COMPortName);
            }
            if (MeterConnectionType.Equals(ConnectionType.WIFI))
            {
                return new NetworkPortWrapper(HostName, HostPort);
            }
            return null;
        }

        /// <summary>
        /// Blocks the calling thread for about three seconds before the reboot task starts.
        /// EnableMassStorage only starts its own task, so the last sleep is the only gap before
        /// this method opens the port again.
        /// </summary>
        public void RebootMeterForUpdate()
        {
            Thread.Sleep(1000);
            EjectUserPartition();
            Thread.Sleep(1000);
            EnableMassStorage(false);
            Thread.Sleep(1000);
            // The port is reopened for each attempt and closed right after it. A failed send
            // retries every 100 ms until PendSendPacket succeeds or 10 seconds pass. Nothing
            // reports the outcome.
            Task rebootTask = new Task(() =>
            {
                IDataPort port = CreateDataPort();
                if (port == null)
                {
                    return;
                }
                EASerialProtocol protocol = new EASerialProtocol(port, true);
                bool sent;
                DateTime started = DateTime.Now;
                do
                {
                    protocol.OpenPort();
                    // The payload is a zero 16-bit value, the bytes 'U', 'P', 'D', '1', and
                    // another zero 16-bit value.
                    EASerialMessage message = new EASerialMessage((int)SerialMessage.MSG_RMT_SET_SELECTED_APP, 6);
                    message.AddInt16(0);
                    message.AddDataByte((byte)'U');
                    message.AddDataByte((byte)'P');
                    message.AddDataByte((byte)'D');
                    message.AddDataByte((byte)'1');
                    message.AddInt16(0);
                    sent = protocol.PendSendPacket(message);
                    protocol.ClosePort();
                    if (!sent)
                    {
                        Thread.Sleep(100);
                    }
                } while (!sent && (DateTime.Now - started).TotalSeconds < 10d);
            });
            rebootTask.Start();
        }

        public bool RebootOnUpdateInstall
        {
            get { return _rebootOnUpdateInstall; }
            set
            {
                // Notifies only on a real change, so a binding that writes the same value back
                // raises nothing.
                if (_rebootOnUpdateInstall != value)
                {
                    _rebootOnUpdateInstall = value;
                    UpdateProperty("RebootOnUpdateInstall");
                }
            }
        }

        public string UpdateDeviceStatus
        {
            get
            {
                // For USB, evaluating UserDataBasePath can run FindDrives and its WMI queries, but
                // HasMassStorage makes the stored text show anyway. The fixed message appears only
                // for connection types with neither a path nor mass storage, such as Bluetooth.
                return (UserDataBasePath.Length > 0 || HasMassStorage) ? _updateDeviceStatus : "Connection must support file transfer";
            }
            private set
            {
                _updateDeviceStatus = value;
                UpdateProperty("UpdateDeviceStatus");
            }
        }

        /// <summary>
        /// A percentage from 0 to 100 in whole steps, because the write loop computes it with
        /// integer division.
        /// </summary>
        public double EAPWriteProgress
        {
            get { return _eapWriteProgress; }
            private set
            {
                _eapWriteProgress = value;
                UpdateProperty("EAPWriteProgress");
            }
        }

        /// <summary>
        /// Each call chains a new run after the current one, then a continuation that refreshes
        /// MeterUpdateTaskRunning and CanUpdateMeter and fires OnUpdateTransferFinished. Early
        /// returns, errors and cancellation all end in that continuation.
        /// </summary>
        public void TransferUpdatePackageToMeter(string sourcePath)
        {
            Task previousTask = MeterUpdateTask;
            MeterUpdateTask = Task.Run(() =>
            {
                // A cancelled transfer may still be leaving its write loop. It ends, cleanup
                // included, before this one resets the stop flag.
                previousTask?.Wait();
                bool isUsb = MeterConnectionType == ConnectionType.USB;
                // The getter creates a new wrapper on each read and returns null for Bluetooth and
                // unknown types. That null is the "Cannot upload" path.
                FileWrapper fileWrapper = this.FileWrapper;
                if (fileWrapper == null)
                {
                    EAPWriteProgress = 0d;
                    UpdateDeviceStatus = "Cannot upload to meter";
                    // Setting the stop flag here makes MeterUpdateTaskRunning report false at
                    // once, while the task is still returning.
                    StopUpdateTransfer = true;
                    UpdateProperty("MeterUpdateTaskRunning");
                    return;
                }

                // Reset only after the previous run has finished, so a cancel aimed at that run
                // cannot end this one, and a stale flag cannot stop it.
                StopUpdateTransfer = false;
                OnUpdateTransferStarted?.Invoke(this, new EventArgs());
                UpdateProperty("MeterUpdateTaskRunning");
                UpdateProperty("CanUpdateMeter");
                UpdateDeviceStatus = "Connecting...";
                // On USB, the drive is looked up by serial. If no user-data drive exists,
                // BrowseFiles asks the meter to enable mass storage and opens Explorer when the
                // drive is already there.
                if (isUsb)
                {
                    FindDrives();
                    if (!Directory.Exists(MSCUserData))
                    {
                        BrowseFiles();
                    }
                }
                EAPWriteProgress = 0d;
                string updatesDir = "UPDATES";
                // Only USB waits for the drive to mount, polling up to 20 times at 500 ms (about
                // 10 seconds) for the UPDATES folder. WiFi goes straight to the FTP path.
                if (!isUsb || WaitUserDataMount(updatesDir))
                {
                    UpdateDeviceStatus = "Transfering package...";
                    try
                    {
                        string targetDir = UserDataBasePath + updatesDir;
                        string targetPath = targetDir + "/" + Path.GetFileName(sourcePath);
                        // Wrappers without long-name support always get the fixed name UPDATE.EAP,
                        // so the file name of the source is dropped.
                        if (!fileWrapper.LongNamesSupported)
                        {
                            targetPath = targetDir + "/UPDATE.EAP";
                        }
                        // A file left at the target from an earlier upload is removed before the
                        // new one is written.
                        fileWrapper.Delete(targetPath);
                        byte[] buffer = new byte[4096];
                        using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                        {
                            long length = source.Length;
                            long written = 0L;
                            using (Stream target = fileWrapper.OpenWrite(targetPath))
                            {
                                // A null stream ends the run here. The using statement accepts
                                // null, and the continuation still runs.
                                if (target == null)
                                {
                                    StopUpdateTransfer = true;
                                    EAPWriteProgress = 0d;
                                    UpdateDeviceStatus = "Cannot upload to meter";
                                    UpdateProperty("MeterUpdateTaskRunning");
                                    return;
                                }
                                // Copies in 4096-byte blocks. For a 10000-byte file, progress goes
                                // 4096*100/10000 = 40, then 81, then 100. A cancel is seen only
                                // between blocks.
                                while (written < length && !StopUpdateTransfer)
                                {
                                    int read = source.Read(buffer, 0, buffer.Length);
                                    target.Write(buffer, 0, read);
                                    written += read;
                                    EAPWriteProgress = written * 100L / length;
                                }
                            }
                        }
                        // After a cancel, the directory is rescanned and then the partial file is
                        // deleted, so no truncated package is left on the meter.
                        if (StopUpdateTransfer)
                        {
                            fileWrapper.RescanDirectory(targetDir + "/");
                            fileWrapper.Delete(targetPath);
                            EAPWriteProgress = 0d;
                            UpdateDeviceStatus = "Cancelled";
                            UpdateProperty("MeterUpdateTaskRunning");
                            return;
                        }
                        if (RebootOnUpdateInstall)
                        {
                            UpdateDeviceStatus = "Transfer Ok. Rebooting meter for installation";
                            // RebootMeterForUpdate returns after its sleeps while the reboot
                            // request is still retrying, so "Transfer Ok" replaces the rebooting
                            // text before the meter has restarted.
                            RebootMeterForUpdate();
                            UpdateDeviceStatus = "Transfer Ok";
                        }
                        else
                        {
                            UpdateDeviceStatus = "Transfer Ok. Meter ready to install update";
                        }
                        // The version comes from the package file name. Only a valid meter update
                        // package marks the current firmware as outdated, which also starts a new
                        // device info request.
                        SoftwareReleasesManager package = SoftwareReleasesManager.PackageFromFileName(sourcePath);
                        if (package.Version.Valid && package.IsMeterUpdatePackage)
                        {
                            InvalidateCurrentVersion(package.Version);
                        }
                    }
                    catch (Exception ex)
                    {
                        UpdateDeviceStatus = "Transfer error: " + ex.Message;
                        EAPWriteProgress = 0d;
                    }
                }
                else
                {
                    UpdateDeviceStatus = "Error: Cannot connect to meter";
                    EAPWriteProgress = 0d;
                }
                UpdateProperty("MeterUpdateTaskRunning");
            }).ContinueWith(task =>
            {
                UpdateProperty("MeterUpdateTaskRunning");
                UpdateProperty("CanUpdateMeter");
                OnUpdateTransferFinished?.Invoke(this, new EventArgs());
            });
        }

        /// <summary>
        /// Only raises the flag; the write loop stops at its next block. A later transfer waits for
        /// the cancelled run's cleanup before clearing the flag.
        /// </summary>
        public void CancelTransfer()
        {
            StopUpdateTransfer = true;
        }

        public bool CanUpdateMeter
        {
            // For USB, reading UserDataBasePath may run drive discovery, as in UpdateDeviceStatus.
            get { return (UserDataBasePath.Length > 0 || HasMassStorage) && !MeterUpdateTaskRunning; }
        }

        public bool MeterUpdateTaskRunning
        {
            // False once a stop is requested, even though the task may still be writing or
            // cleaning up.
            get { return MeterUpdateTask != null && !MeterUpdateTask.IsCompleted && !StopUpdateTransfer; }
        }

        /// <summary>
        /// Connected, HasRemoteDisplay and HasMassStorage depend on this flag, so each assignment
        /// raises their notifications.
        /// </summary>
        private bool OnceConnected
        {
            get { return _onceConnected; }
            set
            {
                _onceConnected = value;
                UpdateProperty("Connected");
                UpdateProperty("HasRemoteDisplay");
                UpdateProperty("HasMassStorage");
            }
        }

        public bool Connected
        {
            // Both a complete set of device info and a successful exchange on a port are needed.
            // InvalidateCurrentVersion can drop the first by marking the firmware outdated.
            get { return DeviceInfoAvailable && OnceConnected; }
        }

        /// <summary>
        /// Clearing OnceConnected makes Connected false, so DeviceInfoRequest does not return early
        /// and queries the meter at the new address.
        /// </summary>
        private void ReconnectMeter()
        {
            UpdateProperty("Connected");
            OnceConnected = false;
            DeviceInfoRequest(true);
        }

        public string HostName
        {
            get { return _hostName; }
            set
            {
                // An unchanged value does nothing. Any change fires OnMeterInfoEdited, refreshes
                // GeneralPortName and reconnects.
                if (_hostName == null || !_hostName.Equals(value))
                {
                    _hostName = value;
                    OnMeterInfoEdited?.Invoke(this, new DeviceDetectionEventArgs(this));
                    UpdateProperty("GeneralPortName");
                    UpdateProperty("HostName");
                    ReconnectMeter();
                }
            }
        }

        public int HostPort
        {
            get { return _hostPort; }
            set
            {
                // Same pattern as HostName: only a real change raises the edit event and starts a
                // reconnect.
                if (_hostPort != value)
                {
                    _hostPort = value;
                    OnMeterInfoEdited?.Invoke(this, new DeviceDetectionEventArgs(this));
                    UpdateProperty("HostPort");
                    UpdateProperty("GeneralPortName");
                    ReconnectMeter();
                }
            }
        }

        /// <summary>
        /// This is the key PORT_CHANGED compares on. For WiFi, host "meter" with port 21 gives
        /// "meter:21".
        /// </summary>
        public string GeneralPortName
        {
            get
            {
                switch (MeterConnectionType)
                {
                    case ConnectionType.USB:
                        return COMPortName;
                    case ConnectionType.BLUETOOTH:
                        return COMPortName;
                    case ConnectionType.WIFI:
                        return HostName + ":" + HostPort.ToString();
                    default:
                        return "";
                }
            }
        }

        private bool VersionValid
        {
            get { return FirmwareVersion != null && FirmwareVersion.Valid; }
        }

        private bool VersionOutDated
        {
            get { return FirmwareVersion != null && FirmwareVersion.Valid && FirmwareVersion.OutDated; }
        }

        private bool HardwareSerialValid
        {
            get { return HardwareSerial != null && HardwareSerial.Length > 0; }
        }

        /// <summary>
        /// Unlike Connected, this says nothing about a live link. Values loaded from JSON with a
        /// valid, current version and a serial already count as available.
        /// </summary>
        public bool DeviceInfoAvailable
        {
            get { return VersionValid && HardwareSerialValid && !FirmwareVersion.OutDated; }
        }

        /// <summary>
        /// The word count rounds up with room for at least one zero byte. A key "abc" gives 2 words
        /// (a, b, c, 0); "abcd" gives 3 words (a, b, c, d, 0, 0). Each char is cast to a byte,
        /// keeping its low 8 bits. The message is sent without waiting for a reply.
        /// </summary>
        private void UnlockRemoteConnection(EASerialProtocol connection)
        {
            int wordCount = (RemoteKey.Length + 2) / 2;
            EASerialMessage message = new EASerialMessage((int)SerialMessage.MSG_REMOTE_CONTROL_UNLOCK, wordCount);
            char[] keyChars = RemoteKey.ToCharArray();
            for (int index = 0; index < wordCount * 2; index++)
            {
                message.AddDataByte(index < keyChars.Length ? (byte)keyChars[index] : (byte)0);
            }
            connection.SendPacketTransmitOnly(message);
        }

        /// <summary>
        /// Runs on the protocol's receive path. Assigning HardwareSerial ends the serial loop in
        /// DeviceInfoRequest through HardwareSerialValid.
        /// </summary>
        private void SerialNumberPacket_OnRXPacketReceived(EASerialProtocol sender, EASerialProtocol.PacketAvailableEventArgs e)
        {
            EASerialMessage packet = e.Packet;
            HardwareSerial = packet.GetString(0);
            UpdateProperty("HardwareSerial");
        }

        /// <summary>
        /// A locked reply is answered with the stored key. Without a key, the owner is asked once
        /// per request through OnRemoteKeyRequested, and the polling loop keeps running meanwhile.
        /// </summary>
        private void UnlockRemotePacket_OnRXPacketReceived(EASerialProtocol sender, EASerialProtocol.PacketAvailableEventArgs e)
        {
            if (RemoteKey != null && RemoteKey.Length > 0)
            {
                UnlockRemoteConnection(sender);
            }
            else if (!RemoteKeyRequestedOnce && OnRemoteKeyRequested != null)
            {
                RemoteKeyRequestedOnce = true;
                OnRemoteKeyRequested(this, new EventArgs());
            }
        }

        private void VersionReceivedPacket_OnRXPacketReceived(EASerialProtocol sender, EASerialProtocol.PacketAvailableEventArgs e)
        {
            EASerialMessage packet = e.Packet;
            int major = packet.ReadParam16(0);
            int minor = packet.ReadParam16(1);
            int revision = packet.ReadParam16(2);
            // Only the low byte of the fourth parameter is the OEM, and 0 becomes 1. For example,
            // 0x0100 masks to 0 and is stored as 1.
            int oem = packet.ReadParam16(3) & 0xFF;
            oem = oem == 0 ? 1 : oem;
            VersionInfo received = new VersionInfo(major, minor, revision, oem);
            // While the stored version is outdated, a reply with the same version and OEM is
            // ignored, so the outdated mark stays until the meter reports different firmware.
            if (received.Valid && (!FirmwareVersion.OutDated || !FirmwareVersion.VersionTextWithOEM.Equals(received.VersionTextWithOEM)))
            {
                VersionInfo previous = FirmwareVersion;
                FirmwareVersion = received;
                OnceConnected = true;
                UpdateProperty("FirmwareVersion");
                UpdateProperty("Connected");
                // The edit event compares VersionText only, so a change of OEM alone does not fire
                // it.
                if (OnMeterInfoEdited != null && !previous.VersionText.Equals(received.VersionText))
                {
                    OnMeterInfoEdited(this, new DeviceDetectionEventArgs(this));
                }
            }
        }

        /// <summary>
        /// The target version is recorded only when both versions are valid and differ. A request
        /// is started in every case, and it returns at once if the entry is still Connected.
        /// </summary>
        public void InvalidateCurrentVersion(VersionInfo targetVersion)
        {
            if (FirmwareVersion.Valid && targetVersion.Valid && !FirmwareVersion.VersionTextWithOEM.Equals(targetVersion.VersionTextWithOEM))
            {
                FirmwareVersion.UpdateVersion = targetVersion;
                UpdateProperty("FirmwareVersion");
                UpdateProperty("FirmwareVersion.VersionTextWithOutDated");
            }
            DeviceInfoRequest(false);
        }

        /// <summary>
        /// Runs in phases on one task: create and open a port, poll for the version, poll for the
        /// serial, close the port, then report OnDeviceInfoReceived or OnDeviceInfoNotReceived.
        /// </summary>
        public void DeviceInfoRequest(bool SingleShot = false)
        {
            if (Connected)
            {
                return;
            }
            // Reset before the running-task check, so a call made during a request also re-allows
            // the key prompt for that request.
            RemoteKeyRequestedOnce = false;
            if (DeviceInfoRequestTask != null && !DeviceInfoRequestTask.IsCompleted)
            {
                return;
            }
            DeviceInfoRequestTask = new Task(() =>
            {
                IDataPort port = CreateDataPort();
                if (port == null)
                {
                    // With no port type, OnceConnected is cleared. When an open port fails, it is
                    // left as it was.
                    OnceConnected = false;
                    OnDeviceInfoConnectionFailed?.Invoke(this, new EventArgs());
                    return;
                }

                EASerialProtocol protocol = new EASerialProtocol(port, true);
                protocol.OpenPort();
                if (!protocol.IsPortOpen)
                {
                    OnDeviceInfoConnectionFailed?.Invoke(this, new EventArgs());
                    return;
                }

                // Captured so that an outdated version forces at least one version request even
                // when the version is valid and the link was up. It is cleared after the first
                // send, so later passes depend only on VersionValid and OnceConnected.
                bool outDated = VersionOutDated;
                if (!VersionValid || !OnceConnected || outDated)
                {
                    EASerialProtocol.PacketRequest versionRequest = protocol.GetRXHandler((int)SerialMessage.MSG_RMT_VERSION_INFO);
                    EASerialProtocol.PacketRequest lockedRequest = protocol.GetRXHandler((int)SerialMessage.MSG_REMOTE_CONTROL_LOCKED);
                    versionRequest.OnRXPacketReceived += VersionReceivedPacket_OnRXPacketReceived;
                    lockedRequest.OnRXPacketReceived += UnlockRemotePacket_OnRXPacketReceived;
                    // The loop ends when the port closes, the version handler reports Done, a valid
                    // version has been received on this connection, or 10 s have passed without
                    // one.
                    DateTime started = DateTime.Now;
                    while (protocol.IsPortOpen && !versionRequest.Done && (!VersionValid || !OnceConnected || outDated) && (DateTime.Now - started).TotalSeconds < 10d)
                    {
                        // Over WiFi, the unlock is sent before every version request, not only
                        // after a locked reply.
                        if (MeterConnectionType.Equals(ConnectionType.WIFI))
                        {
                            UnlockRemoteConnection(protocol);
                        }
                        EASerialMessage getVersion = new EASerialMessage((int)SerialMessage.MSG_RMT_GET_VERSION_INFO, 0);
                        protocol.SendPacketTransmitOnly(getVersion);
                        Thread.Sleep(1000);
                        outDated = false;
                    }
                }
                // The serial is asked for only once a valid version is known. This loop has no
                // time limit; it stops when the port closes, the handler reports Done, or a serial
                // arrives.
                if (VersionValid && !HardwareSerialValid)
                {
                    EASerialProtocol.PacketRequest serialRequest = protocol.GetRXHandler((int)SerialMessage.MSG_RMT_SERIAL_NUMBER);
                    serialRequest.OnRXPacketReceived += SerialNumberPacket_OnRXPacketReceived;
                    while (protocol.IsPortOpen && !serialRequest.Done && !HardwareSerialValid)
                    {
                        EASerialMessage getSerial = new EASerialMessage((int)SerialMessage.MSG_RMT_GET_SERIAL_NUMBER, 0);
                        protocol.SendPacketTransmitOnly(getSerial);
                        Thread.Sleep(1000);
                    }
                }
                protocol.ClosePort();

                // OnceConnected is set only when a valid, current version and a serial are all
                // present, which makes Connected true.
                if (DeviceInfoAvailable)
                {
                    OnceConnected = true;
                    OnDeviceInfoReceived?.Invoke(this, new EventArgs());
                }
                else
                {
                    OnDeviceInfoNotReceived?.Invoke(this, new EventArgs());
                }
                UpdateProperty("Connected");
                UpdateCompareListStatus();
            });
            DeviceInfoRequestTask.Start();
        }

        public void EnableMassStorage(bool enabled)
        {
            Task task = new Task(() =>
            {
                IDataPort port = CreateDataPort();
                if (port == null)
                {
                    return;
                }
                EASerialProtocol protocol = new EASerialProtocol(port, true);
                protocol.OpenPort();
                // The flag value is sent as a single 16-bit word. The send result is not checked
                // and nothing is retried, unlike the reboot request.
                int flags = enabled ? 268 : 266;
                EASerialMessage message = new EASerialMessage((int)SerialMessage.MSG_RMT_SET_USB_FLAGS, 1);
                message.AddInt16(flags);
                protocol.PendSendPacket(message);
                protocol.ClosePort();
            });
            task.Start();
        }

        private static string EscapeWql(string value)
        {
            // Escapes backslash and single quote for WQL string literals, so "a'b" becomes "a\'b".
            // Null becomes an empty string.
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public void EjectUserPartition()
        {
            try
            {
                // Selects volumes whose name starts with the drive of MSCUserData, then dismounts
                // each with Force and Permanent set. Any WMI failure is ignored.
                string query = string.Format("SELECT * FROM Win32_Volume WHERE Name LIKE '{0}%'", EscapeWql(MSCUserData));
                foreach (ManagementObject volume in new ManagementObjectSearcher(query).Get())
                {
                    ManagementBaseObject parameters = volume.GetMethodParameters("Dismount");
                    parameters["Force"] = true;
                    parameters["Permanent"] = true;
                    volume.InvokeMethod("Dismount", parameters, null);
                }
            }
            catch (Exception)
            {
            }
        }

        private string RemoteDisplayPath
        {
            // A new SoftwareReleasesManager is built for each read. An invalid version gives "",
            // which the display checks treat as not installed.
            get
            {
                if (VersionValid)
                {
                    return new SoftwareReleasesManager(FirmwareVersion, SoftwareReleasesManager.SoftwareType.REMOTE_DISPLAY).RemoteDisplayPath;
                }
                return "";
            }
        }

        public bool HasRemoteDisplay
        {
            get
            {
                // True when a display for this firmware is installed or can be downloaded.
                // HasActiveRemoteDisplay below accepts only an installed one.
                return Connected && ((!RemoteDisplayPath.Equals("") && Directory.Exists(RemoteDisplayPath))
                                     || SoftwareReleasesManager.FindDownloadableRemoteDisplay(FirmwareVersion) != null);
            }
        }

        public bool HasActiveRemoteDisplay
        {
            get { return Connected && !RemoteDisplayPath.Equals("") && Directory.Exists(RemoteDisplayPath); }
        }

        public void StartRemoteDisplay()
        {
            // Example arguments are "ELDETIX PORT_NAME=COM5 " for a serial link, or "ELDETIX
            // TCP_HOST=<host> REMOTE_KEY=<key> " for WiFi. HostPort is not passed. A missing
            // setting returns without starting anything, and start failures are ignored.
            string arguments = "ELDETIX ";
            if (!HasActiveRemoteDisplay)
            {
                return;
            }
            switch (MeterConnectionType)
            {
                case ConnectionType.USB:
                case ConnectionType.BLUETOOTH:
                    if (COMPortName == null || COMPortName.Length == 0)
                    {
                        return;
                    }
                    arguments = arguments + "PORT_NAME=" + COMPortName + " ";
                    break;
                case ConnectionType.WIFI:
                    if (HostName == null || RemoteKey == null || HostName.Length == 0 || RemoteKey.Length == 0)
                    {
                        return;
                    }
                    arguments = arguments + "TCP_HOST=" + HostName + " ";
                    arguments = arguments + "REMOTE_KEY=" + RemoteKey + " ";
                    break;
                default:
                    return;
            }
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = Path.Combine(RemoteDisplayPath, "RemoteDisplay.exe");
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.StartInfo.WorkingDirectory = RemoteDisplayPath;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
            }
            catch (Exception)
            {
            }
        }

        public string MSCUserData
        {
            // The last drive found for the meter's disk, or null when FindDrives found none.
            get { return DriveLetters.LastOrDefault(); }
        }

        public void FindDrives()
        {
            // A new list is assigned rather than the old one cleared, so a reader holding the
            // previous list keeps its old contents. The WMI chain goes from the disk with the
            // matching serial to its partitions, then to logical disk names such as "E:". Any
            // failure leaves the list empty.
            DriveLetters = new List<string>();
            try
            {
                ManagementObjectSearcher diskSearcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_DiskDrive WHERE SerialNumber = '" + EscapeWql(HardwareSerial) + "'");
                foreach (ManagementObject disk in diskSearcher.Get())
                {
                    string diskId = disk["DeviceID"].ToString();
                    foreach (ManagementObject partition in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + diskId + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get())
                    {
                        foreach (ManagementObject logicalDisk in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"]?.ToString() + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
                        {
                            DriveLetters.Add(logicalDisk["Name"].ToString());
                        }
                    }
                }
            }
            catch
            {
                DriveLetters = new List<string>();
            }
        }

        public string UserDataBasePath
        {
            get
            {
                // USB runs drive discovery lazily when no drive is known, and turns "E:" into
                // "E:\". WiFi uses the FTP root of HostName. Every other type, Bluetooth included,
                // yields "".
                switch (MeterConnectionType)
                {
                    case ConnectionType.USB:
                        if (MSCUserData == null)
                        {
                            FindDrives();
                        }
                        return MSCUserData != null ? MSCUserData + "\\" : "";
                    case ConnectionType.WIFI:
                        return "ftp://" + HostName + "/";
                }
                return "";
            }
        }

        public void BrowseFiles()
        {
            // Explorer opens only if the drive directory exists when FindDrives runs.
            // EnableMassStorage returns as soon as its task has started.
            EnableMassStorage(true);
            FindDrives();
            string drive = MSCUserData;
            if (Directory.Exists(drive))
            {
                using Process explorer = new Process();
                explorer.StartInfo.FileName = "Explorer.exe";
                explorer.StartInfo.Arguments = drive;
                explorer.Start();
            }
        }

        public FileWrapper FileWrapper
        {
            get
            {
                // A new wrapper on each read: mass storage for USB, and FTP for WiFi with a fixed
                // first argument and RemoteKey. Other types get null, which the transfer treats as
                // "Cannot upload".
                switch (MeterConnectionType)
                {
                    case ConnectionType.USB:
                        return new MSCFileWrapper();
                    case ConnectionType.WIFI:
                        return new FTPFileWrapper("EldeTix", RemoteKey);
                }
                return null;
            }
        }

        public bool HasMassStorage
        {
            get { return MeterConnectionType == ConnectionType.USB; }
        }

        public bool WaitUserDataMount(string SubDir)
        {
            // Checks up to 20 times at 500 ms, about 10 seconds, and rescans drives on each miss.
            // The result is a final fresh check, not the loop state.
            int attempts = 20;
            while (!Directory.Exists(MSCUserData + SubDir) && attempts > 0)
            {
                if (!Directory.Exists(MSCUserData + SubDir))
                {
                    FindDrives();
                }
                attempts--;
                Thread.Sleep(500);
            }
            return Directory.Exists(MSCUserData + SubDir);
        }

        /// <summary>
        /// Raised on the calling thread, which for the request, transfer and packet handlers is a
        /// worker thread.
        /// </summary>
        private void UpdateProperty(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public class DeviceDetectionEventArgs : EventArgs
        {
            public MeterEntry DetectedDevice { get; private set; }

            public DeviceDetectionEventArgs(MeterEntry DetectedDevice)
            {
                this.DetectedDevice = DetectedDevice;
            }
        }

        /// <summary>
        /// The flat shape that is saved. ConnectionType is stored as its int value, and the version
        /// is split into four ints.
        /// </summary>
        public class MeterJSONEntry
        {
            public string Name { get; set; }
            public string HardwareSerial { get; set; }
            public int ConnectionType { get; set; }
            public string COMPortName { get; set; }
            public string HostName { get; set; }
            public int HostPort { get; set; }
            public string RemoteKey { get; set; }
            public int VersionMajor { get; set; }
            public int VersionMinor { get; set; }
            public int Revision { get; set; }
            public int OEM { get; set; }

            public MeterJSONEntry()
            {
            }
        }

        /// <summary>
        /// These numbers are written into MeterJSONEntry.ConnectionType, so renumbering them
        /// changes the meaning of saved entries.
        /// </summary>
        public enum ConnectionType
        {
            UNKNOWN = 0,
            USB = 1,
            BLUETOOTH = 2,
            WIFI = 3,
        }

        public delegate void DeviceDetectedEvent(object sender, DeviceDetectionEventArgs e);

        /// <summary>
        /// NO_LIST and NOT_AVALIABLE have no text; ListCompareStatusText returns "" for them.
        /// </summary>
        public enum ListCompareStatus
        {
            NO_LIST = 0,
            NOT_AVALIABLE = 1,
            NEW = 2,
            PORT_CHANGED = 3,
            VERSION_CHANGED = 4,
            DUPLICATE = 5,
        }

        /// <summary>
        /// Message identifiers passed as ints. A request and its reply use different identifiers;
        /// for example, MSG_RMT_GET_VERSION_INFO is sent while the handler waits for
        /// MSG_RMT_VERSION_INFO.
        /// </summary>
        private enum SerialMessage
        {
            MSG_RMDISP_GET_VERSION_INFO = 64,
            MSG_RMDISP_VERSION_INFO = 65,
            MSG_RMT_GET_VERSION_INFO = 4112,
            MSG_RMT_VERSION_INFO = 4240,
            MSG_RMT_GET_SERIAL_NUMBER = 4128,
            MSG_RMT_SERIAL_NUMBER = 4256,
            MSG_RMT_SET_REBOOT = 4178,
            MSG_RMT_GET_USB_FLAGS = 4115,
            MSG_RMT_SET_USB_FLAGS = 4179,
            MSG_RMT_SET_SELECTED_APP = 4193,
            MSG_REMOTE_CONTROL_UNLOCK = 68,
            MSG_REMOTE_CONTROL_LOCKED = 69,
            MSG_REMOTE_CONTROL_UNLOCKED = 70,
        }
    }
}
