/*
 * Finds connected USB meters by reading the Windows device enumeration tree under HKLM.
 * ScanDevices rebuilds its entry list from the instance subkeys of one vendor/product key. It then
 * walks every enumerator for instances whose hardware-ID key fits the same identifier, and copies
 * their port name and mass-storage prefix onto entries whose ParentIdPrefix begins the instance
 * ID. Only entries whose port is in the live serial port list raise OnDeviceDetected. VersionInfo
 * holds a firmware version with an OEM code, compares versions and decides whether an update may
 * be applied.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Generic;

namespace EldeTix
{
    public class USBDeviceScanner
    {
        /// <summary>
        /// One record per device instance under the vendor/product key. ParentIDPrefix links it to
        /// child instances created under other enumerators.
        /// </summary>
        class USBDeviceEntry
        {
            public string  SerialNumber { get; internal set; } = "";
            public string COMName { get; internal set; } = "";
            internal string  ParentIDPrefix { get; set; } = "";
            internal string  MSCParentIDPrefix { get; set; } = "";
            internal string  MSCDeviceID { get; set; } = "";

            public bool COMConnected
            {
                // Queries the operating system's port list on each read, so the result reflects
                // the moment of the check, not the moment of the scan.
                get => System.IO.Ports.SerialPort.GetPortNames().Contains(COMName);
            }
        }

        /// <summary>
        /// Replaced on every ScanDevices call, so entries from earlier scans are not kept.
        /// </summary>
        private List<USBDeviceEntry> DetectedDeviceEntries;

        public event MeterEntry.DeviceDetectedEvent OnDeviceDetected;

        public USBDeviceScanner()
        {
        }

        public void ScanDevices()
        {
            //  1_COM_PID  //
            Regex RegexCOM = new Regex(@"^VID_16D0.PID_0855", RegexOptions.IgnoreCase);
            string[] RegisteredComPorts = System.IO.Ports.SerialPort.GetPortNames();

            //Registry 설정//
            RegistryKey BaseRegistryHKeyLM = Registry.LocalMachine;
            // Each child of Enum is an enumerator. Its children are hardware IDs, and their
            // children are instance IDs.
            RegistryKey USB_PID_VID_RegistryKey = BaseRegistryHKeyLM.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");

            DetectedDeviceEntries = new List<USBDeviceEntry>();

            // Each subkey name here is an instance ID and is used as the serial number. If the key
            // is absent the list stays empty and no event is raised.
            RegistryKey USB_TempKey = USB_PID_VID_RegistryKey.OpenSubKey(@"USB\VID_16D0&PID_0855");

            if (USB_TempKey != null)
            {
                foreach (string SerialNumber in USB_TempKey.GetSubKeyNames())
                {
                    RegistryKey DeviceRegistryKey = USB_TempKey.OpenSubKey(SerialNumber);

                    USBDeviceEntry Device = new USBDeviceEntry()
                    {
                        SerialNumber = SerialNumber,
                        ParentIDPrefix = (string)DeviceRegistryKey.GetValue("ParentIdPrefix") ?? "",
                        COMName = "",
                    };
                    DetectedDeviceEntries.Add(Device);
                }
            }
            foreach (string Vendor_ProductID in USB_PID_VID_RegistryKey.GetSubKeyNames())
            {
                RegistryKey Vendor_ProductKey = USB_PID_VID_RegistryKey.OpenSubKey(Vendor_ProductID);

                foreach (string SubSubKeyName in Vendor_ProductKey.GetSubKeyNames())
                {
                    if (RegexCOM.Match(SubSubKeyName).Success)
                    {
                        RegistryKey SubkKey = Vendor_ProductKey.OpenSubKey(SubSubKeyName);
                        foreach (string SubSubSubkKeyName in SubkKey.GetSubKeyNames())
                        {
                            RegistryKey SubSubkKey = SubkKey.OpenSubKey(SubSubSubkKeyName);
                            RegistryKey SubSubSubkKey = SubSubkKey.OpenSubKey("Device Parameters");
                            string PortName = (string)SubSubSubkKey.GetValue("PortName");
                        }
                    }
                }
            }

            //2_MSC_PID//
            foreach (string Vendor_ProductID in USB_PID_VID_RegistryKey.GetSubKeyNames())
            {
                RegistryKey Vendor_ProductKey = USB_PID_VID_RegistryKey.OpenSubKey(Vendor_ProductID);

                foreach (string Device_SerialNumber in Vendor_ProductKey.GetSubKeyNames())
                {
                    if (RegexCOM.Match(Device_SerialNumber).Success)
                    {
                        RegistryKey Device_RegistryKey = Vendor_ProductKey.OpenSubKey(Device_SerialNumber);
                        foreach (string InstanceID in Device_RegistryKey.GetSubKeyNames())
                        {
                            //2Depth:Instacnce ID//
                            RegistryKey Device_InstanceID_RegistryKey = Device_RegistryKey.OpenSubKey(InstanceID);
                            RegistryKey Device_InstanceID_RegistryKey_Param = Device_InstanceID_RegistryKey.OpenSubKey("Device Parameters");
                            string PortName = (string)Device_InstanceID_RegistryKey_Param.GetValue("PortName");

                            // Service names the driver bound to the instance. USBSTOR marks the
                            // mass-storage function, whose own ParentIDPrefix is stored separately
                            // from the port.
                            string Service = (string)Device_InstanceID_RegistryKey.GetValue("Service");

                            // Matching is by prefix, so several entries can take the same
                            // instance's port or prefix. A later instance overwrites an earlier
                            // one. An entry without a prefix matches no instance.
                            var COMConns = DetectedDeviceEntries.Where(device => device.ParentIDPrefix.Length > 0 && InstanceID.StartsWith(device.ParentIDPrefix)).ToList();
                            if (Service != null)
                            {
                                if (Service.Equals("USBSTOR"))
                                {
                                    string MSCParentIDPrefix = (string)Device_InstanceID_RegistryKey.GetValue("ParentIDPrefix");
                                    if (MSCParentIDPrefix != null)
                                    {
                                        COMConns.ForEach(device => { device.MSCParentIDPrefix = MSCParentIDPrefix; });
                                    }
                                }
                            }
                            if (PortName != null)
                            {
                                // The port is assigned whatever the Service value, so a later
                                // matching instance that has a PortName replaces one set earlier.
                                COMConns.ForEach(device => { device.COMName = PortName; });
                            }
                        }
                    }
                }
            }

            // Entries found in the registry but whose port is not present now are dropped
            // silently. This covers devices that were once attached but are unplugged.
            foreach (var Device in DetectedDeviceEntries)
            {
                if (Device.COMConnected)
                {
                    if (OnDeviceDetected != null)
                    {
                        MeterEntry Meter = new MeterEntry() { HardwareSerial = Device.SerialNumber, COMPortName = Device.COMName, MeterConnectionType = MeterEntry.ConnectionType.USB };
                        // Handlers run synchronously inside ScanDevices, in list order, one
                        // MeterEntry per connected device. The mass-storage fields are not passed
                        // on.
                        OnDeviceDetected.Invoke(this, new MeterEntry.DeviceDetectionEventArgs(Meter));
                    }
                }
            }
        }

    }

    /// <summary>
    /// Valid is false after the parameterless constructor and after an unrecognised OEM name. It is
    /// true after the integer constructor for any code, including codes missing from the name
    /// table, which then read as "Unknown".
    /// </summary>
    public class VersionInfo
    {
        public int VersionMajor { get; private set; }
        public int VersionMinor { get; private set; }
        public int Revision { get; private set; }
        public int OEM { get; private set; }
        public bool Valid { get; private set; }
        /// <summary>
        /// Compares the OEM-qualified text rather than using CompareTo. Any difference, older,
        /// newer or another OEM, counts as outdated: 3.1.0 with an update of 3.0.9 reads as
        /// outdated.
        /// </summary>
        public bool OutDated      => UpdateVersion != null && UpdateVersion.Valid && UpdateVersion.VersionTextWithOEM != VersionTextWithOEM;
        /// <summary>
        /// An invalid version prints as "-.-.-", so two invalid versions of the same kind compare
        /// equal in OutDated.
        /// </summary>
        public string VersionText => Valid? VersionMajor.ToString() + "." + VersionMinor.ToString() + "." + Revision.ToString() : "-.-.-";
        public string VersionTextWithOutDated => VersionText + (OutDated? " -> " + UpdateVersion.VersionText : "");
        public string VersionTextWithOEM => OEMName + " " + VersionText;

        public VersionInfo UpdateVersion { get; set; } = null;

        public string OEMName
        {
            get
            {
                // An invalid version yields an empty name. The trailing return gives "Unknown" for
                // a valid code absent from the table, such as 0.
                if (!Valid) return "";

                switch (OEM)
                {
                case 1:   return "SM50";
                case 2:   return "SDi";
                case 3:   return "SM90";
                case 4:   return "Flamestop";
                case 5:   return "SM30";
                case 6:   return "Neyue";
                case 10:  return "i5";
                case 11:  return "i9";
                case 41:  return "SB41";
                case 42:  return "SB42";
                case 100: return "AM100";
                case 101: return "NovaPro";
                case 102: return "i10";
                case 115: return "BTB115";
                }
                return "Unknown";
            }
            private set
            {
                // Valid is set first and cleared only by the default branch. The input is
                // lower-cased, so matching ignores case, and OEM keeps its prior value when the
                // name is unrecognised.
                Valid = true;
                switch (value.ToLower())
                {
                case "sm50":      OEM = 1; break;
                case "sdi":       OEM = 2; break;
                case "sm90":      OEM = 3; break;
                case "flamestop": OEM = 4; break;
                case "sm30":      OEM = 5; break;
                case "neyue":     OEM = 6; break;
                case "i5":        OEM = 10; break;
                case "i9":        OEM = 11; break;
                case "sb41":      OEM = 41; break;
                case "sb42":      OEM = 42; break;
                case "am100":     OEM = 100; break;
                case "novapro":   OEM = 101; break;
                case "i10":       OEM = 102; break;
                case "btb115":    OEM = 115; break;
                default: Valid = false; break;
                }
            }
        }

        public VersionInfo() { }
        public VersionInfo(int version_major, int version_minor, int revision, int OEM)
        {
            VersionMajor = version_major;
            VersionMinor = version_minor;
            Revision = revision;
            this.OEM = OEM;
            Valid = true;
        }

        public VersionInfo(int version_major, int version_minor, int revision, string OEMName)
        {
            VersionMajor = version_major;
            VersionMinor = version_minor;
            Revision = revision;
            // Unlike the integer constructor, this leaves Valid false when the name is not in the
            // table.
            this.OEMName =  OEMName;
        }

        /// <summary>
        /// Orders by major, then minor, then revision, ignoring OEM and Valid. For example, 3.10.0
        /// against 3.2.5 returns 1 because minor 10 is greater than 2.
        /// </summary>
        public int CompareTo(VersionInfo Target)
        {
            if (VersionMajor > Target.VersionMajor) return 1;
            else if (VersionMajor < Target.VersionMajor) return -1;
            else if (VersionMinor > Target.VersionMinor) return 1;
            else if (VersionMinor < Target.VersionMinor) return -1;
            else if (Revision > Target.Revision) return 1;
            else if (Revision < Target.Revision) return -1;
            else return 0;
        }

        /// <summary>
        /// Trace with a current version of 3.1.5. A target of 3.1.9 passes the first clause. A
        /// target of 3.2.0 passes the second clause only for a main firmware update. A target of
        /// 3.3.0 fails all three clauses. A current version of 3.2.0 with a target of 3.1.0 also
        /// fails, so a move across 3.2.0 is refused in either direction except the main-firmware
        /// step.
        /// </summary>
        public bool IsMeterUpdateCompatible(VersionInfo Target, bool IsMainFirmwareUpdate)
        {
            // Only the version numbers matter for the threshold, since CompareTo ignores the OEM
            // value.
            VersionInfo Ver3_2_0 = new VersionInfo(3, 2, 0, 0);
            if ((CompareTo(Ver3_2_0) < 0 && Target.CompareTo(Ver3_2_0) < 0) ||                      // (module / meter) < 3.2.0 && of target < 3.2.0
                (CompareTo(Ver3_2_0) <= 0 && Target.CompareTo(Ver3_2_0) == 0 && IsMainFirmwareUpdate) ||    // module < 3.2.0 && Target == 3.2.0 && Main firmware update 
                (CompareTo(Ver3_2_0) >= 0 && Target.CompareTo(Ver3_2_0) >= 0))                      // module version OR meter version >= 3.2.0 && Target >= 3.2.0 
            {
                // A target OEM of 0 accepts any meter OEM. Otherwise the codes must be equal.
                return Target.OEM == 0 || Target.OEM == OEM;
            }
            return false;
        }    
    }
}
