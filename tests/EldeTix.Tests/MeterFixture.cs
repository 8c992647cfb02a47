using System;
using System.IO;
using System.Threading;
using Xunit;

namespace EldeTix.Tests
{
    /// <summary>
    /// The meter stand-in on a test class's own loopback address, with a fresh FTP folder.
    /// </summary>
    public abstract class MeterFixture : IDisposable
    {
        public const string Key = "K3y";
        public FakeMeter.Meter Meter { get; private set; }
        public string Address { get; private set; }
        public string Folder { get; private set; }

        protected MeterFixture(string address, int oem, int major = 3, int minor = 4, int revision = 5)
        {
            Address = address;
            Folder = Directory.CreateTempSubdirectory("meter").FullName;
            Meter = new FakeMeter.Meter(address, 23, major, minor, revision, oem, "SN-" + address, Key, Folder);
            Meter.Start();
        }

        /// <summary>
        /// A WiFi meter as AddWifiConnectionDialog makes it.
        /// </summary>
        public static MeterEntry WifiMeter(string host, string key)
        {
            return new MeterEntry() { HostName = host, HostPort = 23, MeterConnectionType = MeterEntry.ConnectionType.WIFI, RemoteKey = key };
        }

        /// <summary>
        /// A WiFi meter with the right key, once its info request has ended.
        /// </summary>
        public MeterEntry ConnectedMeter()
        {
            MeterEntry meter = WifiMeter(Address, Key);
            ManualResetEventSlim received = new ManualResetEventSlim();
            meter.OnDeviceInfoReceived += (sender, e) => received.Set();
            Assert.True(Request(meter, received));
            return meter;
        }

        /// <summary>
        /// Asks for the meter's info until the outcome comes, as a user clicks Connect again: the
        /// host and port setters start requests of their own, and one that read the entry before
        /// it was complete can end without an outcome while DeviceInfoRequest ignores the call.
        /// </summary>
        public static bool Request(MeterEntry meter, ManualResetEventSlim outcome)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                meter.DeviceInfoRequest(false);
                if (outcome.Wait(TimeSpan.FromSeconds(1)))
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            Meter.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
