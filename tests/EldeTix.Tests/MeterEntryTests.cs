/*
 * Checks MeterEntry and VersionInfo apart from any real meter, except one entry whose host points
 * at an address with nothing listening. It covers saving and loading entries through their JSON
 * form, the edit event raised on a rename, and how a found meter is compared with a saved list and
 * takes a name from it. It also covers how VersionInfo maps OEM names and numbers and decides
 * whether an update suits a given version. Each test builds its own entries, so no state is shared
 * between tests.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Xunit;

namespace EldeTix.Tests
{
    public class MeterEntryTests
    {
        /// <summary>
        /// Uses an object initialiser, so the setters run in the order listed. The name defaults to
        /// empty because most comparisons need only serial, port and version.
        /// </summary>
        private static MeterEntry UsbMeter(string serial, string port, VersionInfo version, string name = "")
        {
            return new MeterEntry { Name = name, HardwareSerial = serial, COMPortName = port, FirmwareVersion = version, MeterConnectionType = MeterEntry.ConnectionType.USB };
        }

        [Fact]
        public void SavedListKeepsEveryField()
        {
            // As MainWindow.SaveConnections and LoadConnections do; nothing listens at this
            // address, so the info request that the host setter starts fails at once.
            MeterEntry saved = new MeterEntry(new MeterEntry.MeterJSONEntry
            {
                Name = "Hall",
                HardwareSerial = "SN0042",
                ConnectionType = (int)MeterEntry.ConnectionType.WIFI,
                COMPortName = "COM7",
                HostName = "127.0.0.40",
                HostPort = 23,
                RemoteKey = "secret",
                VersionMajor = 3,
                VersionMinor = 4,
                Revision = 5,
                OEM = 3,
            });
            // Writes the entry as a one-element array of its JSON form and reads it back, as a
            // saved connections list is. Every field set above must survive both steps.
            string json = JsonConvert.SerializeObject(new[] { saved.JSONEntry });
            MeterEntry loaded = new MeterEntry(JsonConvert.DeserializeObject<MeterEntry.MeterJSONEntry[]>(json)[0]);

            Assert.Equal("Hall", loaded.Name);
            Assert.Equal("SN0042", loaded.HardwareSerial);
            Assert.Equal(MeterEntry.ConnectionType.WIFI, loaded.MeterConnectionType);
            Assert.Equal("COM7", loaded.COMPortName);
            Assert.Equal("127.0.0.40", loaded.HostName);
            Assert.Equal(23, loaded.HostPort);
            Assert.Equal("secret", loaded.RemoteKey);
            // Version 3.4.5 with OEM 3 must come back as "SM90 3.4.5", so the OEM number is kept
            // through the JSON round trip along with the version parts.
            Assert.Equal("SM90 3.4.5", loaded.FirmwareVersion.VersionTextWithOEM);
        }

        [Fact]
        public void RenameRaisesAnEditOnlyOnAChange()
        {
            // MainWindow saves the list on OnMeterInfoEdited.
            MeterEntry meter = new MeterEntry { Name = "Hall" };
            int edits = 0;
            meter.OnMeterInfoEdited += (sender, e) => edits++;
            meter.Name = "Stage";
            // This assignment repeats the same name, so a count of one shows the event is raised
            // only when the value actually changes.
            meter.Name = "Stage";
            Assert.Equal(1, edits);
        }

        [Fact]
        public void CompareStatusFollowsTheSavedList()
        {
            VersionInfo version = new VersionInfo(3, 4, 5, 1);
            MeterEntry found = UsbMeter("SN1", "COM3", version);
            // With no CompareList assigned, the status is NO_LIST rather than any comparison
            // result.
            Assert.Equal(MeterEntry.ListCompareStatus.NO_LIST, found.ListCompareStatusResult);

            found.CompareList = new ObservableCollection<MeterEntry> { UsbMeter("SN2", "COM3", version) };
            // SN2 sits on the same port as SN1 and still counts as NEW, so the match is made on
            // the serial, not the port. An entry with no serial against the same list gives
            // NOT_AVALIABLE.
            Assert.Equal(MeterEntry.ListCompareStatus.NEW, found.ListCompareStatusResult);
            Assert.Equal(MeterEntry.ListCompareStatus.NOT_AVALIABLE, new MeterEntry { CompareList = found.CompareList }.ListCompareStatusResult);

            found.CompareList = new ObservableCollection<MeterEntry> { UsbMeter("SN1", "COM4", version) };
            // Same serial on COM4 instead of COM3 gives PORT_CHANGED.
            Assert.Equal(MeterEntry.ListCompareStatus.PORT_CHANGED, found.ListCompareStatusResult);

            found.CompareList = new ObservableCollection<MeterEntry> { UsbMeter("SN1", "COM3", new VersionInfo(3, 4, 5, 3)) };
            // Serial and port agree, but the version carries OEM 3 instead of 1, which gives
            // VERSION_CHANGED. The OEM is therefore part of the version comparison.
            Assert.Equal(MeterEntry.ListCompareStatus.VERSION_CHANGED, found.ListCompareStatusResult);

            found.CompareList = new ObservableCollection<MeterEntry> { UsbMeter("SN1", "COM3", new VersionInfo(3, 4, 5, 1)) };
            // Serial, port and version all equal gives DUPLICATE, shown as "Already added".
            Assert.Equal(MeterEntry.ListCompareStatus.DUPLICATE, found.ListCompareStatusResult);
            Assert.Equal("Already added", found.ListCompareStatusText);
        }

        [Fact]
        public void NameComesFromTheSameSerialPreferringTheSameType()
        {
            VersionInfo version = new VersionInfo(3, 4, 5, 1);
            MeterEntry bluetooth = UsbMeter("SN1", "COM5", version, "Over Bluetooth");
            bluetooth.MeterConnectionType = MeterEntry.ConnectionType.BLUETOOTH;
            MeterEntry found = UsbMeter("SN1", "COM3", version, "Found");
            // The list holds another serial, then a Bluetooth entry with the same serial, then a
            // USB entry with the same serial on another port. Picking "Over USB" over the earlier
            // Bluetooth entry shows the same connection type wins, and that the port need not
            // match.
            found.CompareList = new ObservableCollection<MeterEntry> { UsbMeter("SN9", "COM3", version, "Other"), bluetooth, UsbMeter("SN1", "COM4", version, "Over USB") };
            found.RetrieveNameFromCompareList();
            Assert.Equal("Over USB", found.Name);

            MeterEntry unknown = UsbMeter("SN7", "COM3", version, "Kept");
            unknown.CompareList = found.CompareList;
            unknown.RetrieveNameFromCompareList();
            // SN7 is not in the list, so the name already set stays as it is.
            Assert.Equal("Kept", unknown.Name);
        }

        [Fact]
        public void VersionInfoNamesOemsAndChecksUpdates()
        {
            // Lowercase "sm90" still maps to OEM 3.
            Assert.Equal(3, new VersionInfo(1, 0, 0, "sm90").OEM);
            Assert.Equal("BTB115", new VersionInfo(1, 0, 0, 115).OEMName);
            // An unknown OEM name leaves the version not Valid.
            Assert.False(new VersionInfo(1, 0, 0, "Nobody").Valid);

            VersionInfo old = new VersionInfo(3, 1, 9, 1);
            // Revision 9 to 10 within minor 1 passes even with the second argument false.
            Assert.True(old.IsMeterUpdateCompatible(new VersionInfo(3, 1, 10, 1), false));
            // Minor 1 to 2 passes only when the second argument is true; the next line refuses it
            // with false.
            Assert.True(old.IsMeterUpdateCompatible(new VersionInfo(3, 2, 0, 1), true));
            Assert.False(old.IsMeterUpdateCompatible(new VersionInfo(3, 2, 0, 1), false));
            // Minor 1 to 3 skips a step and is refused even with true, and stepping down a minor
            // is refused as well.
            Assert.False(old.IsMeterUpdateCompatible(new VersionInfo(3, 3, 0, 1), true));
            Assert.False(new VersionInfo(3, 2, 0, 1).IsMeterUpdateCompatible(new VersionInfo(3, 1, 9, 1), true));
            // From 3.2.1 OEM 5, the step to 3.3.0 passes with false when the target's OEM is 0.
            // The same step to OEM 1 is refused.
            Assert.True(new VersionInfo(3, 2, 1, 5).IsMeterUpdateCompatible(new VersionInfo(3, 3, 0, 0), false));
            Assert.False(new VersionInfo(3, 2, 1, 5).IsMeterUpdateCompatible(new VersionInfo(3, 3, 0, 1), false));
        }
    }
}
