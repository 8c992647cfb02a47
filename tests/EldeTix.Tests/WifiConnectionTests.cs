using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using EldeTix.RemoteControl;
using Xunit;

namespace EldeTix.Tests
{
    public class UnlockedMeter : MeterFixture
    {
        public UnlockedMeter() : base("127.0.0.10", 0x0203)
        {
        }
    }

    public class WifiConnectionTests : IClassFixture<UnlockedMeter>
    {
        private readonly UnlockedMeter Fixture;

        public WifiConnectionTests(UnlockedMeter fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void RightKeyReadsVersionAndSerial()
        {
            // The serial must be the fixture's "SN-" plus address, and the version must come
            // through with its OEM name. The fake meter must report itself unlocked after the
            // request.
            MeterEntry meter = Fixture.ConnectedMeter();

            Assert.Equal("SM90 3.4.5", meter.FirmwareVersion.VersionTextWithOEM);
            Assert.Equal("SN-127.0.0.10", meter.HardwareSerial);
            Assert.True(meter.Connected);
            Assert.True(Fixture.Meter.IsUnlocked);
        }

        [Fact]
        public void NothingListeningFailsTheConnection()
        {
            MeterEntry meter = MeterFixture.WifiMeter("127.0.0.11", MeterFixture.Key);
            ManualResetEventSlim failed = new ManualResetEventSlim();
            meter.OnDeviceInfoConnectionFailed += (sender, e) => failed.Set();

            Assert.True(MeterFixture.Request(meter, failed));
            Assert.False(meter.Connected);
        }
    }

    /// <summary>
    /// Peers on the meter's port that are not meters: one ends its side at once, one never
    /// answers.
    /// </summary>
    public class UnansweredRequestTests
    {
        /// <summary>
        /// How long the meter's info request, once connected, takes to end without the info.
        /// </summary>
        private static TimeSpan RequestTime(string address)
        {
            // Timed from the first request until OnDeviceInfoNotReceived, which includes any
            // repeated attempts made by MeterFixture.Request.
            MeterEntry meter = MeterFixture.WifiMeter(address, MeterFixture.Key);
            ManualResetEventSlim notReceived = new ManualResetEventSlim();
            meter.OnDeviceInfoNotReceived += (sender, e) => notReceived.Set();
            DateTime started = DateTime.Now;
            Assert.True(MeterFixture.Request(meter, notReceived));
            return DateTime.Now - started;
        }

        [Fact]
        public void PeerThatEndsItsSideEndsTheRequest()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.15"), 23);
            listener.Start();
            List<TcpClient> peers = new List<TcpClient>();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Each accepted peer ends its send side at once but stays open and is kept
                        // in the list until the test closes it.
                        TcpClient peer = listener.AcceptTcpClient();
                        peer.Client.Shutdown(SocketShutdown.Send);
                        lock (peers)
                        {
                            peers.Add(peer);
                        }
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            // The request must end within five seconds once the peer has ended its side.
            Assert.True(RequestTime("127.0.0.15") < TimeSpan.FromSeconds(5));
            listener.Stop();
            lock (peers)
            {
                peers.ForEach(peer => peer.Close());
            }
        }

        [Fact]
        public void SilentPeerEndsTheRequest()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.16"), 23);
            listener.Start();
            // The listener is never asked to accept, and nothing is ever sent back. The test only
            // requires that the request ends with the info not received.
            RequestTime("127.0.0.16");
            listener.Stop();
        }
    }

    public class LockedMeter : MeterFixture
    {
        public LockedMeter() : base("127.0.0.12", 0x0100)
        {
        }
    }

    public class RemoteKeyRequestTests : IClassFixture<LockedMeter>
    {
        private readonly LockedMeter Fixture;

        public RemoteKeyRequestTests(LockedMeter fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void KeyAskedOnceThenTheSameRequestFinishes()
        {
            // Starts with an empty key. The handler supplies the right key when asked, and the
            // same request must then finish with a single key request.
            MeterEntry meter = MeterFixture.WifiMeter(Fixture.Address, "");
            int requests = 0;
            ManualResetEventSlim received = new ManualResetEventSlim();
            meter.OnRemoteKeyRequested += (sender, e) =>
            {
                Interlocked.Increment(ref requests);
                meter.RemoteKey = MeterFixture.Key;
            };
            meter.OnDeviceInfoReceived += (sender, e) => received.Set();

            Assert.True(MeterFixture.Request(meter, received));
            Assert.Equal(1, requests);
            // An OEM byte of 0 reads as OEM 1.
            Assert.Equal("SM50 3.4.5", meter.FirmwareVersion.VersionTextWithOEM);
        }
    }

    /// <summary>
    /// A port of the test's own that loops every written byte back, one at a time on its own
    /// thread, as a network port delivers them.
    /// </summary>
    internal class LoopbackPort : IDataPort
    {
        public event EventHandler OnPortOpened;
        public event EventHandler OnPortClosed;
        public event DataReceivedEvent OnDataReceived;
        public List<byte> Written { get; } = new List<byte>();
        public bool WritesFail { get; set; }
        /// <summary>
        /// Written bytes queue here. The thread started in Open takes them one by one and raises
        /// each as its own receive event.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<byte> Pending = new System.Collections.Concurrent.BlockingCollection<byte>();

        public bool IsOpen { get; private set; }

        public bool Open()
        {
            IsOpen = true;
            // The delivery thread starts before OnPortOpened is raised, so bytes written from an
            // open handler are delivered.
            new Thread(() =>
            {
                foreach (byte data in Pending.GetConsumingEnumerable())
                {
                    OnDataReceived?.Invoke(this, new DataReceivedEventArgs(new List<int> { data }));
                }
            }) { IsBackground = true }.Start();
            OnPortOpened?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Close()
        {
            IsOpen = false;
            // Ends the delivery thread's loop. BlockingCollection refuses Add after this, so the
            // port takes no writes once closed.
            Pending.CompleteAdding();
            OnPortClosed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool WriteData(byte[] data)
        {
            // With WritesFail set, each write reports false and nothing is recorded or looped
            // back.
            if (WritesFail)
            {
                return false;
            }
            // Locked because the test reads Written while the protocol may still write its answer
            // from the delivery thread.
            lock (Written)
            {
                Written.AddRange(data);
            }
            data.ToList().ForEach(Pending.Add);
            return true;
        }

        public bool WriteByte(byte data)
        {
            return WriteData(new[] { data });
        }
    }

    public class SerialProtocolTests
    {
        [Fact]
        public void EscapedParametersArriveWholeAndAreAcknowledgedOnce()
        {
            LoopbackPort port = new LoopbackPort();
            EASerialProtocol protocol = new EASerialProtocol(port, true);
            List<EASerialMessage> received = new List<EASerialMessage>();
            ManualResetEventSlim arrived = new ManualResetEventSlim();
            protocol.OnPacketReceived += (sender, e) =>
            {
                received.Add(e.Packet);
                arrived.Set();
            };
            // The three parameters put 0xF0 and 0xF1 bytes into the packet, which the test expects
            // to be escaped on the wire.
            EASerialMessage message = new EASerialMessage(4240, 3);
            message.AddInt16(0xF0);
            message.AddInt16(0xF1);
            message.AddInt16(0xF0F2);

            Assert.True(protocol.PendSendPacket(message));
            Assert.True(arrived.Wait(TimeSpan.FromSeconds(5)));
            // The pause gives any second delivery or extra answer time to appear before the counts
            // below.
            Thread.Sleep(200);

            EASerialMessage packet = Assert.Single(received);
            Assert.Equal(4240, packet.command);
            // The mask compares only the low 16 bits of each parameter read back.
            Assert.Equal(new[] { 0xF0, 0xF1, 0xF0F2 }, Enumerable.Range(0, 3).Select(index => packet.ReadParam16(index) & 0xFFFF));
            lock (port.Written)
            {
                // The packet's bytes hold no raw 0xF1: the one there is the receiver's answer.
                Assert.Equal(1, port.Written.Count(data => data == 0xF1));
                Assert.Equal(0xF1, port.Written.Last());
                // The size field counts the parameter count field and the parameters' bytes.
                Assert.Equal(8, port.Written[1] | port.Written[2] << 7);
            }
            // The send's request let go of the protocol once done: only the test listens.
            Delegate listeners = (Delegate)typeof(EASerialProtocol).GetField("OnPacketReceived", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(protocol);
            Assert.Single(listeners.GetInvocationList());
        }

        [Fact]
        public void SendThatKeepsFailingGivesUp()
        {
            LoopbackPort port = new LoopbackPort() { WritesFail = true };
            EASerialProtocol protocol = new EASerialProtocol(port, true);
            bool sent = true;
            ManualResetEventSlim ended = new ManualResetEventSlim();
            // The send runs on its own thread, so a send that never gave up would show as the
            // ten-second wait failing.
            new Thread(() =>
            {
                sent = protocol.PendSendPacket(new EASerialMessage(4112, 0));
                ended.Set();
            }) { IsBackground = true }.Start();

            Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
            // With every write failing, the send must end and report false.
            Assert.False(sent);
        }
    }
}
