using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace EldeTix.RemoteControl
{
    /// <summary>
    /// Wrapper for System.IO.Ports.SerialPort that enables us to find COM ports and exchange data
    /// </summary>
    /// 
    public class COMPortWrapper : IDataPort
    {
        public event EventHandler OnPortOpened;
        public event EventHandler OnPortClosed;
        public event DataReceivedEvent OnDataReceived;
        private SerialPort port;
        private string portName;
        private readonly object openLock = new object();
        private bool CloseOnHang = true;
        private bool lastPortOpen = false;
        /// <summary>
        /// Construct port wrapper for port name
        /// </summary>
        /// <param name="portName">Port name i.e. COM3</param>
        public COMPortWrapper(string portName)
        {
            this.portName = portName;
        }
        /// <summary>
        /// Make copy of another port
        /// </summary>
        /// <param name="port">Port to copy name from</param>
        public COMPortWrapper(COMPortWrapper port)
        {
            portName = port.portName;
        }
        /// <summary>
        /// Default destructor, close port
        /// </summary>
        ~COMPortWrapper()
        {
            Close();
        }
        /// <summary>
        /// Get port name
        /// </summary>
        /// <returns>port name</returns>
        public string getName()
        {
            return portName;
        }
        /// <summary>
        /// Test port open state
        /// </summary>
        public bool IsOpen
        {
            get
            {
                lock (openLock)
                {
                    bool open = false;
                    if (port != null)
                    {
                        open = port.IsOpen;
                    }
                    // Reading IsOpen is what raises the opened and closed events, once per change
                    // of state and only while a handler is attached; with no handler, lastPortOpen
                    // is not updated.
                    if (open && !lastPortOpen && OnPortOpened != null)
                    {
                        lastPortOpen = open;
                        OnPortOpened(this, new EventArgs());
                    }
                    else if (!open && lastPortOpen && OnPortClosed != null)
                    {
                        lastPortOpen = open;
                        OnPortClosed(this, new EventArgs());
                    }
                    return open;
                }

            }
        }
        /// <summary>
        /// Open serial port using default settings (115k baud, 8 data bits, no parity, 1 stop bit)
        /// </summary>
        /// <returns>True on success</returns>
        public bool Open()
        {
            lock (openLock)
            {
                try
                {
                    if (port == null)
                    {
                        // The port is created only when the name is currently listed by the
                        // system, so a missing device fails without an exception.
                        if (!(SerialPort.GetPortNames().Any(name => name.Equals(portName))))
                            return false;
                        port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                        port.WriteTimeout = 1000;
                        port.ReadTimeout = 1000;
                        port.DataReceived += DataReceivedHandler;
                    }

                    // A SerialPort that was created earlier but then closed is opened again here
                    // rather than created anew.
                    if (port != null) if (!port.IsOpen)
                            port.Open();
                    return true;
                }
                catch (Exception)
                {
                    // Any failure while opening releases the port, so the next Open starts from a
                    // new SerialPort.
                    Close();
                    return false;
                }
            }
        }
        /// <summary>
        /// Async close serial port to avoid long wait times when things misbehave
        /// </summary>
        void CloseAsync()
        {
            try
            {
                SerialPort temport = port;

                // The field is cleared before calling Close, so the data handler and IsOpen see
                // the port as gone even if Close blocks.
                port = null;
                temport.Close();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Close port
        /// </summary>
        public bool Close()
        {
            lock (openLock)
            {
                if (port != null && port.IsOpen)
                {
                    try
                    {
                        Thread closeTask = new Thread(() => CloseAsync());
                        closeTask.Start();
                        // Waits at most one second for Close; if it hangs, the caller continues
                        // and the port field has already been set to null.
                        if (!closeTask.Join(1000)) closeTask.Interrupt();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Try to set port baud
        /// </summary>
        /// <param name="baud">Target baud</param>
        /// <returns>True on success (for existing ports) </returns>
        public bool SetBaud(int baud)
        {
            if (IsOpen)
            {
                try
                {
                    // Changing the rate leaves bytes that were received at the old rate, and those
                    // are discarded.
                    port.BaudRate = baud;
                    port.DiscardInBuffer();
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }
        /// <summary>
        /// Serial port asynchronous data received handler
        /// </summary>
        /// <param name="sender">sending serial port</param>
        /// <param name="e">Event arguments</param>
        private void DataReceivedHandler(
            object sender,
            SerialDataReceivedEventArgs e)
        {
            try
            {
                // The handler runs on a SerialPort worker thread, so it works on a snapshot of the
                // field, which Close may set to null at any time.
                SerialPort sp = port;
                while (sp != null && sp.IsOpen && sp.BytesToRead > 0)
                {
                    int indata = sp.ReadByte();
                    if (OnDataReceived != null)
                    {
                        int[] indatas = { indata };
                        // Each received byte is delivered in a separate event holding a
                        // one-element list.
                        OnDataReceived(this, new DataReceivedEventArgs(indatas.ToList()));
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Send data buffer to serial port
        /// </summary>
        /// <param name="data">data buffer</param>
        /// <returns>True on success</returns>
        public bool WriteData(byte[] data)
        {
            lock (openLock)
            {
                if (!IsOpen)
                    return false;
                // The port is locked as well, so writes from different threads are serialised on
                // the port object.
                lock (port)
                {
                    try
                    {
                        port.Write(data, 0, data.Length);
                        return true;
                    }
                    catch (Exception)
                    {
                        // A failed or timed-out write (WriteTimeout is 1 s) closes the port, and
                        // later writes return false until Open is called again.
                        if (CloseOnHang)
                            Close();
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Write single byte to serial port
        /// </summary>
        /// <param name="data">Data byte to write</param>
        /// <returns>True on success</returns>
        public bool WriteByte(byte data)
        {
            byte[] data_out = { data };
            return WriteData(data_out);
        }
    }
}
