// A plain stand-in for the Bluetooth API of 32feet.NET 3.x (InTheHand.Net.Personal), which no
// package registry here serves. The Bluetooth radio is a device: this stand-in has none, so
// discovery finds no device and pairing is refused. It holds only what EldeTix calls.
using System;
using System.Linq;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly byte[] _address;

        public BluetoothAddress(byte[] address)
        {
            _address = (byte[])address.Clone();
        }

        /// <summary>
        /// The address as twelve hexadecimal digits, as the end of a paired device's registry key
        /// shows it.
        /// </summary>
        public override string ToString()
        {
            return string.Concat(_address.Select(part => part.ToString("X2")));
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothAddress other && _address.SequenceEqual(other._address);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }

    /// <summary>
    /// Without a radio, an end point is never connected to.
    /// </summary>
    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
        }
    }
}
