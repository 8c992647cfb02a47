/*
 * Carries the values received from a data port to OnDataReceived subscribers; the list passed in
 * is stored and returned as is.
 */
using System;
using System.Collections.Generic;

namespace EldeTix.RemoteControl
{
    /// <summary>
    /// Data Received Event Args
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        private List<int> _receivedValues;
        public DataReceivedEventArgs(List<int> receivedValues)
        {
            _receivedValues = receivedValues;
        }
        public List<int> ReceivedValues => _receivedValues;
    }
}
