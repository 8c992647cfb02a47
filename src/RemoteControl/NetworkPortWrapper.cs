/*
 * Implements IDataPort over a TCP connection to HostName and HostPort. Open connects and starts a
 * background thread that reads the stream one byte at a time and raises OnDataReceived with a
 * one-value list for each byte. IsOpen depends on both Client and ClientStream, and Close clears
 * them under openLock. The lock on Client keeps a close from running while a received byte is
 * being dispatched.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace EldeTix.RemoteControl
{
    class NetworkPortWrapper : IDataPort
    {
        private TcpClient Client;
        private NetworkStream ClientStream;

        public event EventHandler OnPortOpened;
        public event EventHandler OnPortClosed;
        public event DataReceivedEvent OnDataReceived;

        public string HostName { get; private set; }
        public int HostPort { get; private set; }

        /// <summary>
        /// Serialises Open and Close, which both replace Client and ClientStream.
        /// </summary>
        readonly object openLock = new object();


        public NetworkPortWrapper(string HostName, int HostPort)
        {
            this.HostName = HostName;
            this.HostPort = HostPort;
        }

        public bool Open()
        {

            lock (openLock)
            {
                try
                {
                    // The constructor connects synchronously, so a failed connection throws and
                    // Open returns false.
                    Client = new TcpClient(HostName, HostPort);

                    if (Client.Connected)
                    {
                        ClientStream = Client.GetStream();

                        // A write that blocks longer than 1000 ms throws, and WriteByte turns that
                        // into a reconnect.
                        ClientStream.WriteTimeout = 1000;

                        // One reader thread per successful Open, for this connection's stream; it
                        // ends when IsOpen turns false or another Open replaced the stream.
                        Thread receiveThread = new Thread(ReceiveThread);
                        receiveThread.Start(ClientStream);

                        return true;
                    }

                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        private void ReceiveThread(object stream)
        {

            while (IsOpen && ClientStream == stream)
            {
                try
                {
                    // ReadByte blocks until a byte arrives; when Close closes the stream, the read
                    // throws and the loop ends.
                    int data = ((NetworkStream)stream).ReadByte();
                    // The end of the stream: the meter has closed the connection.
                    if (data < 0)
                        throw new EndOfStreamException();

                    // Holding the Client lock while dispatching makes Close wait until the current
                    // handlers, including the protocol's packet assembly, have finished.
                    lock(Client) { 
                        if (data >= 0 && OnDataReceived != null)
                        {
                            OnDataReceived(this, new DataReceivedEventArgs(new[] { data }.ToList()));
                        }
                    }
                }
                catch (Exception)
                {
                    // Any read error closes the connection, and the loop then stops because IsOpen
                    // is false. A reader left from before a reconnect closes nothing.
                    if (ClientStream == stream)
                        Close();
                }
            }

        }

        /// <summary>
        /// Connected reflects the socket's state at its last operation, so a dropped peer may read
        /// as open until a read or write fails.
        /// </summary>
        public bool IsOpen => Client != null && ClientStream != null && Client.Connected;

        public bool Close()
        {
            lock (openLock) { 

                // If closing throws, both fields are still cleared so IsOpen becomes false, and
                // the method reports success either way.
                try
                {
                    
                    lock(Client) { 

                        if (ClientStream != null)
                        {
                            ClientStream.Close();
                            ClientStream = null;
                        }
                   
                    }

                    if (Client != null)
                    {
                        Client.Close();
                        Client = null;
                    }


                }
                catch (Exception)
                {
                    ClientStream = null;
                    Client = null;
                }
            }

            return true;
        }

        public bool WriteByte(byte data)
        {
            
            if (IsOpen)
            {
                try
                {
                    ClientStream.WriteByte(data);
                    return true;
                }
                catch (Exception)
                {
                    // A failed write drops and re-establishes the connection but still returns
                    // false, so the caller's send counts as failed.
                    Close();
                    Open();
                }
            }
            return false;
        }

        public bool WriteData(byte[] data)
        {
            
            if (IsOpen)
            {

                try
                {
                    // Unlike WriteByte, a failed block write leaves the connection as it is.
                    ClientStream.Write(data, 0, data.Length);
                    return true;
                }
                catch (Exception)
                {

                }
            }
            return false;
        }
    }
}
