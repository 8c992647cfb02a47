/*
 * Byte transport used by the serial protocol: open and close, single-byte and block writes, and
 * events for opening, closing and received values.
 */
using System;

namespace EldeTix.RemoteControl
{
    public delegate void DataReceivedEvent(IDataPort sender, DataReceivedEventArgs e);


    public interface IDataPort {

        bool Open();
        bool Close();

        bool IsOpen { get; }

        bool WriteData(byte[] data);
        bool WriteByte(byte data);

        event EventHandler OnPortOpened;
        event EventHandler OnPortClosed;

        event DataReceivedEvent OnDataReceived;

    }
}
