/*
 * Frames packets over an IDataPort and pairs outgoing packets with acknowledgements and replies.
 * Incoming bytes are assembled into EASerialMessage objects under readLock, announced through
 * OnPacketReceived, and answered with a 241 ack byte. Each send is wrapped in a PacketRequest that
 * subscribes to OnPacketReceived and to the port's close event. SendPacket loops Transmit and
 * WaitPacket on the request's notifier until the request is done, or until it is cancelled after
 * too many timeouts. Synchronous callers get the transmit result or the reply, transmit-only sends
 * run on a Task, and GetRXHandler hands out requests that keep receiving one command until
 * released.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTix.RemoteControl
{
    public class EASerialProtocol : IDisposable
    {
        private IDataPort _port;

        /// <summary>
        /// When true, SendCurrentPacket waits up to 1000 ms for a 241 ack byte before marking a
        /// request transmitted; only SetAcksEnabled changes it.
        /// </summary>
        private bool acksEnabled = false;
        /// <summary>
        /// A request is cancelled once more than this many timed-out waits have passed, so with 4
        /// the fifth timeout cancels it.
        /// </summary>
        public int TransmissionRetryCount { get; set; } = 4;
        /// <summary>
        /// Milliseconds SendPacket waits on a request's notifier in each pass of its loop.
        /// </summary>
        public int TransmissionTimeOut { get; set; } = 250;

        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;

        /// <summary>
        /// The port events are hooked after the autoStart open, so an OnPortOpened raised during
        /// that first Open is not forwarded to OnConnect.
        /// </summary>
        public EASerialProtocol(IDataPort port, bool autoStart) {

            _port = port;
            if (autoStart)
                OpenPort();

            port.OnDataReceived += OnDataReceived;
            port.OnPortOpened += OnPortOpened;
            port.OnPortClosed += OnPortClosed;
        }

        private void OnPortOpened(object sender, EventArgs e) {
            if (OnConnect != null)
                OnConnect(this, e);
        }

        private void OnPortClosed(object sender, EventArgs e) {
            if (OnDisconnect != null)
                OnDisconnect(this, e);
        }

        protected IDataPort port { get => _port; }


        private int debugLevel = 0;

        private void debugMessage(int level, string message) {
            if (level <= debugLevel)
                System.Console.WriteLine(message);
        }

        public void OpenPort() {
            if (!port.IsOpen)
                port.Open();
        }

        public void ClosePort() {
            if (port.IsOpen)
                port.Close();
        }

        public bool IsPortOpen { get => port.IsOpen; }

        private EASerialMessage inputMessage = null;

        object readLock = new object();

        /// <summary>
        /// readLock keeps inputMessage consistent if batches of received values arrive on more than
        /// one thread.
        /// </summary>
        private void OnDataReceived(IDataPort port, DataReceivedEventArgs e) {
            lock (readLock) {
                foreach (int d in e.ReceivedValues) {
                    byte b = (byte)d;

                    // 240 starts a new message and drops any partly built one; the 240 byte itself
                    // then falls through and is added to the new message below.
                    if (b == 240)
                    {
                        debugMessage(2, "First packet byte received");
                        inputMessage = new EASerialMessage();
                    }
                    else if(b == 241)
                    {
                        // A 241 is an ack from the far end and releases SendCurrentPacket's wait;
                        // Set throws ObjectDisposedException once Dispose has released ackLock,
                        // and that is ignored here.
                        debugMessage(2, "Ack read");
                        try {
                            ackLock.Set();
                        }
                        catch(ObjectDisposedException)
                        {

                        }
                    }

                    if (inputMessage != null) {

                        // Bytes outside a message are dropped. Completion is tested after every
                        // byte: with numParams 2 the check first holds at 11 counted bytes, since
                        // (11 - 7) / 2 is 2 and 11 exceeds 6.
                        inputMessage.AddDataByteEscaped(b);

                        //check if packet is complete
                        if ((inputMessage.NumBytesReceived - 7) / 2 == inputMessage.numParams && inputMessage.NumBytesReceived > 6) {
                            debugMessage(2, "Packet received");
                            // Handlers, including every live PacketRequest, run synchronously here
                            // while readLock is held.
                            if (OnPacketReceived != null)
                                OnPacketReceived(this, new PacketAvailableEventArgs(inputMessage));

                            // When the sender is this protocol's port, this is the same object
                            // SendCurrentPacket locks while writing, so the ack byte cannot land
                            // inside an outgoing packet.
                            lock(port)
                                port.WriteByte(241);

                            // With inputMessage cleared, later bytes are dropped until the next
                            // 240.
                            inputMessage = null;
                        }
                    }
                }
            }
        }


        object writeLock = new object();
        /// <summary>
        /// Starts unsignalled; a 241 that arrives while no send is waiting leaves it set, so the
        /// next ack wait returns at once.
        /// </summary>
        AutoResetEvent ackLock = new AutoResetEvent(false);


        /// <summary>
        /// Sends a packet in a synchronous manner
        /// </summary>
        /// <param name="request">The packet to send, and target receive command</param>
        private void SendCurrentPacket(PacketRequest request) {
            // One try per call; SendPacket sends again after its timeout, up to its retry count.
            if (request.needsTransmit) {
                // A closed port returns without setting Transmitted, so SendPacket times out and
                // retries.
                if (!IsPortOpen)
                    return;

                // writeLock keeps concurrent sends, including background transmit-only tasks, from
                // overlapping their write and ack wait.
                lock (writeLock) {
                    bool sent = false;
                    
                    lock (_port) {
                        debugMessage(2, "Sending packet");

                        //Send the packet
                        sent = request.TXPacket.Send(_port);
                    }


                    // A failed Send leaves Transmitted false, so SendPacket will resend after its
                    // wait.
                    if (sent) {
                        
                        bool ack = true;
                        debugMessage(2, "Packet sent");
                        if (acksEnabled) {
                            ack = false;
                            try {
                                debugMessage(2, "Waiting for Ack");
                                // This ack wait is fixed at 1000 ms and does not depend on
                                // TransmissionTimeOut.
                                if (ackLock.WaitOne(1000)) {
                                    debugMessage(2, "Ack received");
                                    ack = true;
                                }
                                else {
                                    debugMessage(1, "Ack timeout");
                                }
                            }
                            catch {
                                
                            }
                        }

                        // Setting Transmitted also signals the request's notifier, which wakes
                        // WaitPacket in SendPacket. A missing ack leaves it to time out there.
                        if (ack)
                            request.Transmitted = true;
                    }
                }
            }
        }


        #region SerialEvents

        public event PacketAvailableEvent OnPacketReceived;
        public delegate void PacketAvailableEvent(EASerialProtocol sender, PacketAvailableEventArgs e);
        public class PacketAvailableEventArgs : EventArgs {
            private EASerialMessage _Packet;

            public PacketAvailableEventArgs(EASerialMessage Packet) {
                _Packet = Packet;
            }

            public EASerialMessage Packet { get => _Packet; }
        }

        /// <summary>
        /// Polls every 100 ms, waking early on cancellation, until the port closes or cancellation
        /// is requested, then cancels the source so anything waiting on its token is released.
        /// </summary>
        private void PortCheckerHandler(COMPortWrapper port, CancellationTokenSource portCancelled) {

            CancellationToken tok = portCancelled.Token;


            while (port.IsOpen && !portCancelled.IsCancellationRequested) {
                tok.WaitHandle.WaitOne(100);
            }

            portCancelled.Cancel();
        }

        #endregion


        #region Synchronous Packet Handling

        /// <summary>
        /// Reports a send that needed retries or timed out: the sent and expected commands, the
        /// retry count and whether the request ended cancelled.
        /// </summary>
        public class PacketWarningEventArgs : EventArgs {
            private int _command;
            private int _target;
            private int _retries;
            private bool _timedout;
            private bool _cancelled;

            internal PacketWarningEventArgs(int command, int target, int retries, bool timedout, bool cancelled)
            {
                _command = command;
                _target = target;
                _retries = retries;
                _timedout = timedout;
                _cancelled = cancelled;
            }

            public int Command { get => _command; }
            public int Target { get => _target; }
            public int Retries { get => _retries; }
            public bool TimedOut { get => _timedout; }
            public bool Cancelled { get => _cancelled; }
        }

        protected void SetAcksEnabled(bool enabled) {
            acksEnabled = enabled;
        }

        public event PacketWarningEvent OnPacketWarning;

        public delegate void PacketWarningEvent(EASerialProtocol sender, PacketWarningEventArgs e);

        /// <summary>
        /// Drives one request on the calling thread; Transmit does nothing once no send is needed,
        /// so in SINGLE mode later passes only wait for the reply. The notifier starts signalled
        /// and each Transmitted change signals it, so some waits return at once and only timed-out
        /// waits count as retries.
        /// </summary>
        private void SendPacket(PacketRequest newRequest)
        {
            int retries = 0;
            bool timedout = false;

            while (!newRequest.Done) {
                newRequest.Transmit();

                if (!newRequest.WaitPacket(TransmissionTimeOut))
                {
                    // A reply that lands as the wait times out makes Done true, and that pass is
                    // not counted.
                    if (!newRequest.Done)
                        retries++;

                    if (retries > TransmissionRetryCount) {
                        debugMessage(1, "Packet transmission timedout");
                        // Cancel makes Done true, which ends the loop.
                        newRequest.Cancel();
                        timedout = true;
                     }
                    else {
                        // Resetting Transmitted makes needsTransmit true so the next pass resends;
                        // the setter also signals the notifier, so the wait after that resend
                        // returns at once without counting.
                        newRequest.Transmitted = false;
                        
                     }
                }
                else {
                    if(retries > 0)
                    {
                        if(newRequest.Done)
                           debugMessage(1, "Packet transmission retried " + retries + " time(s)");
                    }
                }
            }

            
            // Warnings are raised after the loop, on the caller's thread, for any request that was
            // retried or timed out.
            if ((retries > 0 | timedout) && OnPacketWarning != null)
                OnPacketWarning(this, new PacketWarningEventArgs(newRequest.TransmittedCommand, newRequest.TargetCommand, retries, timedout, newRequest.Cancelled));
        
        }


        #endregion

        #region AsyncronousPacketHandler

        public PacketRequest GetRXHandler(int command) {

            // MULTIPLE mode has nothing to send and is never Done unless cancelled, so it takes
            // every packet with this command and reports each through OnRXPacketReceived until
            // ReleaseRXHandler is called.
            PacketRequest newRequest = new PacketRequest(this, null, command, PacketRequest.ReceiveMode.MULTIPLE);

            return newRequest;

        }

        public void ReleaseRXHandler(PacketRequest request) {
            // Cancel stops further matches because OnPacketReceived checks Done; the event
            // subscriptions stay until the request is disposed.
            request.Cancel();
        }

        #endregion



        #region SynchronousPacketHandler


        /// <summary>
        /// Blocks until the packet is sent or the request is cancelled; returns false when retries
        /// run out or the port closes.
        /// </summary>
        public bool PendSendPacket(EASerialMessage packet) {

            using PacketRequest newRequest = new PacketRequest(this, packet, -1, PacketRequest.ReceiveMode.TRANSMIT_ONLY);
            SendPacket(newRequest);
            return newRequest.Transmitted;

        }

        /// <summary>
        /// Blocks until a packet with this command has arrived and the send is done, and returns
        /// null if no matching packet arrived before the request was cancelled.
        /// </summary>
        public EASerialMessage SendPacketForResult(EASerialMessage inputMesssage, int command) {

            using PacketRequest newRequest = new PacketRequest(this, inputMesssage, command, PacketRequest.ReceiveMode.SINGLE);
            SendPacket(newRequest);
            return newRequest.RXPacket;
        }

        /// <summary>
        /// Returns at once; the task sends and then disposes the request, and failures surface only
        /// through OnPacketWarning.
        /// </summary>
        public void SendPacketTransmitOnly(EASerialMessage inputMesssage) {

            PacketRequest newRequest = new PacketRequest(this, inputMesssage, -1, PacketRequest.ReceiveMode.TRANSMIT_ONLY);
            new Task(() =>
            {
                using (newRequest)
                    SendPacket(newRequest);
            }).Start();
        }


        #endregion




        /// <summary>
        /// One send and/or receive operation tracked against the protocol. Every change to
        /// cancelled, _transmitted or _RXPacket is followed by PacketUpdated, so a thread in
        /// WaitPacket wakes and re-checks Done.
        /// </summary>
        public class PacketRequest : IDisposable {
            private EASerialMessage _TXPacket;
            private EASerialMessage _RXPacket = null;

            internal bool _transmitted = false;
            private int targetCommand;

            private bool cancelled = false;

            private ReceiveMode _mode;
            private AutoResetEvent packetUpdatedNotifier;

            
            private EASerialProtocol _protocol;

            public PacketRequest(EASerialProtocol protocol, EASerialMessage TXPacket, int targetCommand, ReceiveMode mode) {
                this._TXPacket = TXPacket;
                this.targetCommand = targetCommand;
                this._transmitted = false;
                this._mode = mode;
                // Created signalled, so the first WaitPacket in SendPacket returns without
                // waiting.
                this.packetUpdatedNotifier = new AutoResetEvent(true);
                
                this._protocol = protocol;
                _protocol.OnPacketReceived += OnPacketReceived;
                // Closing the port cancels the request, which ends SendPacket's loop at its next
                // Done check.
                _protocol.port.OnPortClosed += OnPortClosed;

            }

            private void OnPortClosed(object sender, EventArgs e)
            {
                Cancel();
            }

            public int TransmittedCommand { get => TXPacket != null ? TXPacket.command : -1; }
            public int TargetCommand { get => targetCommand; }
            public bool Cancelled { get => cancelled; }

            

            public void Transmit() {

                if (needsTransmit)
                    _protocol.SendCurrentPacket(this);

            }

            internal bool Transmitted {
                get {
                   return _transmitted; 
                }
                set {
                    _transmitted = value;
                    PacketUpdated();
                }
            }


            internal void Cancel() {
                cancelled = true;
                PacketUpdated();
            }


            /// <summary>
            /// TRANSMIT_ONLY finishes once sent, SINGLE needs both the send done and a reply, and
            /// MULTIPLE ends only by cancellation.
            /// </summary>
            internal bool Done {
                get {

                    if (cancelled)
                        return true;
                    else {
                        switch (mode) { 
                            case ReceiveMode.TRANSMIT_ONLY:
                                return Transmitted;
                            case ReceiveMode.SINGLE:
                                return !needsTransmit && RXPacket != null;
                            case ReceiveMode.MULTIPLE:
                                return false;
                        }
                        
                        return false;
                    }
                }
            }

            internal void PacketUpdated() {
                packetUpdatedNotifier.Set();
            }


            /// <summary>
            /// A negative timeout waits without limit; an exception, for example from a disposed
            /// notifier, reads as a timeout.
            /// </summary>
            internal bool WaitPacket(int timeout) {
                try {
                    if (timeout < 0) {
                        packetUpdatedNotifier.WaitOne();
                        return true;
                    }
                    else
                        return packetUpdatedNotifier.WaitOne(timeout);
                }
                catch {
                    return false;
                }
            }

            public event PacketAvailableEvent OnRXPacketReceived;
            public enum ReceiveMode { TRANSMIT_ONLY, SINGLE, MULTIPLE}


            private void OnPacketReceived(EASerialProtocol sender, PacketAvailableEventArgs e) {
                // A negative targetCommand matches every packet; each match replaces RXPacket, so
                // in MULTIPLE mode it holds the latest one.
                if (!Done && (targetCommand < 0 || targetCommand == e.Packet.command)) {
                    _RXPacket = e.Packet;
                    if (OnRXPacketReceived != null)
                        OnRXPacketReceived(_protocol, new PacketAvailableEventArgs(_RXPacket));

                    PacketUpdated();
                }
            }

            public ReceiveMode mode { get => _mode; }
            public EASerialMessage TXPacket {
                get => _TXPacket;
            }
            public EASerialMessage RXPacket { get => _RXPacket;}

            /// <summary>
            /// False once cancelled, for receive-only requests with no packet, and after a
            /// successful send.
            /// </summary>
            internal bool needsTransmit { get => !cancelled && TXPacket != null && !Transmitted; }

            #region IDisposable Support
            private bool disposedValue = false;

            /// <summary>
            /// Unhooks both events so the protocol and port stop calling this request, then frees
            /// the notifier.
            /// </summary>
            protected virtual void Dispose(bool disposing) {
                if (!disposedValue) {
                    if (disposing) {
                        _protocol.OnPacketReceived -= OnPacketReceived;
                        _protocol.port.OnPortClosed -= OnPortClosed;
                        packetUpdatedNotifier.Dispose();
                    }
                    disposedValue = true;
                }
            }

            // This code added to correctly implement the disposable pattern.
            public void Dispose() {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
                Dispose(true);
            }

            #endregion
        }

        #region IDisposable Support


        // To detect redundant calls
        private bool disposedValue = false;

        
        /// <summary>
        /// Unhooks the port events and frees ackLock; the port itself is left open.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    port.OnDataReceived -= OnDataReceived;
                    port.OnPortOpened -= OnPortOpened;
                    port.OnPortClosed -= OnPortClosed;
                    ackLock.Dispose();
                }


                disposedValue = true;
            }
        }

        public void Dispose() {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion


    }
}
