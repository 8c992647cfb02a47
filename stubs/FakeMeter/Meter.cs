// A plain stand-in for a sound meter on WiFi (see Program.cs). Its framing is written from the
// protocol's description, apart from the program's own code, so that tests catch faults there:
// a packet is 0xF0, then size, command and parameter count as 14-bit fields (low 7 bits first),
// then the parameters as 16-bit little-endian words, in which the bytes 0xF0 to 0xF2 go out as
// 0xF2 and the byte less 0xF0. A lone 0xF1 acknowledges a whole packet.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FakeMeter
{
    public class Meter : IDisposable
    {
        private const byte StartByte = 0xF0;
        private const byte AckByte = 0xF1;
        private const byte EscapeByte = 0xF2;

        private const int GetVersion = 4112;
        private const int Version = 4240;
        private const int GetSerial = 4128;
        private const int Serial = 4256;
        private const int Unlock = 68;
        private const int Locked = 69;
        private const int Unlocked = 70;
        private const int SetUsbFlags = 4179;
        private const int SetSelectedApp = 4193;

        private readonly int[] VersionWords;
        private TcpListener Listener;
        private Process FtpServer;
        private readonly List<TcpClient> Clients = new List<TcpClient>();

        private string Address { get; set; }
        private int Port { get; set; }
        private string SerialNumber { get; set; }
        private string Key { get; set; }
        private string Folder { get; set; }

        /// <summary>
        /// A meter with a key stays locked until it gets that key, then stays unlocked for every
        /// connection until it stops.
        /// </summary>
        public bool IsUnlocked { get; private set; }

        /// <summary>
        /// The last USB flags word received, or -1.
        /// </summary>
        public int LastUsbFlags { get; private set; } = -1;

        /// <summary>
        /// The last app selected for start, as its four letters, or null.
        /// </summary>
        public string LastSelectedApp { get; private set; }

        public Meter(string address, int port, int major, int minor, int revision, int oem, string serial, string key, string folder)
        {
            Address = address;
            Port = port;
            VersionWords = new[] { major, minor, revision, oem };
            SerialNumber = serial;
            Key = key;
            Folder = folder;
            IsUnlocked = key.Length == 0;
        }

        public void Start()
        {
            FtpServer = Process.Start(new ProcessStartInfo("/usr/bin/python3")
            {
                ArgumentList = { "-m", "pyftpdlib", "-i", Address, "-p", "21", "-w", "-d", Folder, "-u", "EldeTix", "-P", Key },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            FtpServer.OutputDataReceived += (sender, e) => { };
            FtpServer.ErrorDataReceived += (sender, e) => { };
            FtpServer.BeginOutputReadLine();
            FtpServer.BeginErrorReadLine();
            WaitForFtpServer();

            Listener = new TcpListener(IPAddress.Parse(Address), Port);
            Listener.Start();
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        private void WaitForFtpServer()
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                if (FtpServer.HasExited)
                {
                    throw new InvalidOperationException("The FTP server did not start on " + Address + ":21");
                }
                try
                {
                    using (new TcpClient(Address, 21))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The FTP server did not answer on " + Address + ":21");
        }

        private void AcceptConnections()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    lock (Clients)
                    {
                        Clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    List<byte> header = null;
                    List<byte> parameters = null;
                    bool escaped = false;
                    int data;
                    while ((data = stream.ReadByte()) >= 0)
                    {
                        byte value = (byte)data;
                        if (value == StartByte)
                        {
                            header = new List<byte>();
                            parameters = new List<byte>();
                            escaped = false;
                            continue;
                        }
                        if (value == AckByte || header == null)
                        {
                            continue;
                        }
                        if (header.Count < 6)
                        {
                            header.Add(value);
                        }
                        else if (value == EscapeByte && !escaped)
                        {
                            escaped = true;
                        }
                        else
                        {
                            parameters.Add(escaped ? (byte)(value + StartByte) : value);
                            escaped = false;
                        }
                        if (header.Count == 6 && parameters.Count == 2 * Field(header, 4))
                        {
                            int command = Field(header, 2);
                            int[] words = Enumerable.Range(0, parameters.Count / 2).Select(index => parameters[2 * index] | parameters[2 * index + 1] << 8).ToArray();
                            byte[] packetBytes = parameters.ToArray();
                            header = null;
                            Write(stream, new[] { AckByte });
                            Answer(stream, command, words, packetBytes);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
        }

        private static int Field(List<byte> header, int index)
        {
            return header[index] | header[index + 1] << 7;
        }

        private void Answer(NetworkStream stream, int command, int[] words, byte[] parameterBytes)
        {
            if (command == Unlock)
            {
                string key = Encoding.ASCII.GetString(parameterBytes.TakeWhile(value => value != 0).ToArray());
                IsUnlocked = IsUnlocked || key.Equals(Key);
                Send(stream, IsUnlocked ? Unlocked : Locked, new byte[0]);
                return;
            }
            if (!IsUnlocked)
            {
                Send(stream, Locked, new byte[0]);
                return;
            }
            switch (command)
            {
                case GetVersion:
                    Send(stream, Version, VersionWords.SelectMany(word => new[] { (byte)word, (byte)(word >> 8) }).ToArray());
                    break;
                case GetSerial:
                    byte[] serial = Encoding.ASCII.GetBytes(SerialNumber + "\0");
                    Array.Resize(ref serial, (serial.Length + 1) / 2 * 2);
                    Send(stream, Serial, serial);
                    break;
                case SetUsbFlags:
                    LastUsbFlags = words[0];
                    break;
                case SetSelectedApp:
                    LastSelectedApp = Encoding.ASCII.GetString(parameterBytes, 2, 4);
                    break;
            }
        }

        private void Send(NetworkStream stream, int command, byte[] parameterBytes)
        {
            int count = parameterBytes.Length / 2;
            List<byte> packet = new List<byte> { StartByte };
            foreach (int field in new[] { 2 + 2 * count, command, count })
            {
                packet.Add((byte)(field & 0x7F));
                packet.Add((byte)(field >> 7 & 0x7F));
            }
            foreach (byte value in parameterBytes)
            {
                if (value >= StartByte && value <= EscapeByte)
                {
                    packet.Add(EscapeByte);
                    packet.Add((byte)(value - StartByte));
                }
                else
                {
                    packet.Add(value);
                }
            }
            Write(stream, packet.ToArray());
        }

        private static void Write(NetworkStream stream, byte[] bytes)
        {
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public void Dispose()
        {
            Listener?.Stop();
            lock (Clients)
            {
                Clients.ForEach(client => client.Close());
            }
            if (FtpServer != null && !FtpServer.HasExited)
            {
                FtpServer.Kill();
                FtpServer.WaitForExit();
            }
        }
    }
}
