// A plain stand-in for a sound meter on WiFi, so that EldeTix can be run and tested without one.
// It answers the meter's serial protocol on a TCP port and serves a folder as the meter's files
// over FTP (with Debian's python3-pyftpdlib) on port 21 of the same address.
using System;
using System.Threading;

namespace FakeMeter
{
    public static class Program
    {
        /// <summary>
        /// Arguments: address, port, version (major.minor.revision), OEM, serial, key, folder.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.Error.WriteLine("Usage: FakeMeter ADDRESS PORT MAJOR.MINOR.REVISION OEM SERIAL KEY FOLDER");
                return 2;
            }
            string[] version = args[2].Split('.');
            using (Meter meter = new Meter(args[0], int.Parse(args[1]), int.Parse(version[0]), int.Parse(version[1]), int.Parse(version[2]), int.Parse(args[3]), args[4], args[5], args[6]))
            {
                meter.Start();
                Console.WriteLine("Meter " + args[4] + " answers on " + args[0] + ":" + args[1] + " and serves " + args[6] + " on " + args[0] + ":21. Ctrl+C stops it.");
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
