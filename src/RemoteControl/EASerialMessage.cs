using System;
using System.Linq;

namespace EldeTix.RemoteControl
{
    /// <summary>
    /// A serial message received from or to be sent to EA-750 or ANALYSIS575
    /// </summary>
    public class EASerialMessage
    {
        private int dataID;
        private byte[] data;
        private DateTime creationTime;
        /// <summary>
        /// Empty constructor
        /// </summary>
        public EASerialMessage()
        {
            // Seven bytes hold the header: the 0xF0 start byte, then size, command and parameter
            // count as 14-bit pairs.
            data = new byte[7];
            dataID = 0;
            creationTime = DateTime.Now;
        }
        /// <summary>
        /// Construct new message with number of params
        /// </summary>
        /// <param name="command">Command</param>
        /// <param name="numParams">Number of parameters</param>
        public EASerialMessage(int command, int numParams)
        {
            data = new byte[7];
            dataID = 0;
            // The size counts the command and parameter-count pairs plus 2 bytes per parameter.
            // For 3 parameters it is 8.
            int size = numParams * 2 + 2;
            this.AddDataByte(0xF0);
            this.AddInt14(size);
            this.AddInt14(command);
            this.AddInt14(numParams);
            creationTime = DateTime.Now;
        }
        /// <summary>
        /// Add one raw data byte and handle packet expansion
        /// </summary>
        /// <param name="input"></param>
        public void AddDataByte(byte input)
        {
            // Bytes beyond the declared parameter data are dropped; until byte 6 has been written,
            // numParams reads 0, so the limit is 7.
            if (dataID < this.numParams * 2 + 7)
            {
                data[dataID] = input;

                // Once the parameter count is complete the buffer is grown to its final length of
                // 7 + 2 × numParams bytes.
                if (dataID == 6)          //expand packet to accommodate all (future) data
                {
                    byte[] prevData = data;
                    data = new byte[numParams * 2 + 7];
                    for (int i = 0; i < 7; i++)
                        data[i] = prevData[i];
                }

                dataID++;
            }
        }
        /// <summary>
        /// Add one data byte after unescaping it (if necessary)
        /// </summary>
        /// <param name="input">Byte to add</param>
        public void AddDataByteEscaped(byte input)
        {
            const int escapeFrom1 = 0xF0;
            const int escapeEnd = 0xF2;
            if (dataID < 7)
                AddDataByte(input);
            else
            {
                // An escape byte 0xF2 is stored in place without advancing, and the next byte is
                // added to 0xF0 to restore the original value. For example, 0xF2 0x01 gives 0xF1.
                if (data[dataID] == escapeEnd)
                    data[dataID] = (byte)(input + escapeFrom1);
                else
                    data[dataID] = input;
                // There is no bounds check here, so a payload longer than the declared parameters
                // will overrun the buffer.
                if (input != escapeEnd)
                    dataID++;
            }
        }
        /// <summary>
        /// Number of received bytes in the packet buffer
        /// </summary>
        public int NumBytesReceived => dataID;

        private void AddInt14(int data)
        {
            // Each 14-bit field is split into two 7-bit bytes. For example, 300 becomes 0x2C,
            // 0x02, and no header byte can reach the range 0xF0 to 0xF2.
            byte lower = (byte)(data & 0x7f);
            byte upper = (byte)((data >> 7) & 0x7f);
            this.AddDataByte(lower);
            this.AddDataByte(upper);
        }
        /// <summary>
        /// Add a 16-bit unsigned value
        /// </summary>
        /// <param name="data">Value to add</param>
        public void AddInt16(int data)
        {
            byte lower = (byte)(data & 0xFF);
            byte upper = (byte)((data >> 8) & 0xFF);
            this.AddDataByte(lower);
            this.AddDataByte(upper);
        }
        private int ConvInt14(byte lower, byte upper)
        {
            return ((lower < 0) ? lower + 0x80 : lower) + (((upper < 0) ? upper + 0x80 : upper) << 7);
        }
        private int ConvInt16(byte lower, byte upper)
        {
            return ((lower < 0) ? lower + 0x100 : lower) + (((upper < 0) ? upper + 0x100 : upper) << 8);
        }
        /// <summary>
        /// Read a (signed) 16-bit parameter from message data as int
        /// </summary>
        /// <param name="index">Index of parameter</param>
        /// <returns>Parameter value</returns>
        public int ReadParam16(int index)
        {
            if (index < numParams)
                return (short)(this.ConvInt16(data[index * 2 + 7], data[index * 2 + 8]));
            else
                return 0;
        }
        /// <summary>
        /// Read a (signed) dB parameter from message data 
        /// </summary>
        /// <param name="index">Index of parameter</param>
        /// <returns>Parameter value</returns>
        public float ReadParamDB(int index)
        {
            if (index < numParams)
                return (float)ReadParam16(index) / 10;
            else
                return -100;
        }
        /// <summary>
        /// Message length
        /// </summary>
        public int size => (data != null && dataID >= 2) ? this.ConvInt14(data[1], data[2]) : 0;
        /// <summary>
        /// Message command
        /// </summary>
        public int command => (data != null && dataID >= 4) ? this.ConvInt14(data[3], data[4]) : -1;
        /// <summary>
        /// Number of parameters
        /// </summary>
        public int numParams => (data != null && dataID >= 6) ? this.ConvInt14(data[5], data[6]) : 0;
        /// <summary>
        /// Add received dB parameter
        /// </summary>
        /// <param name="value">Value of parameter</param>
        public void AddDBValue(float value)
        {
            // The value is sent as whole tenths of a dB, and a low byte of 0xF2 is nudged by one
            // tenth to avoid that byte value.
            int iv = (int)Math.Round(value * 10);
            if ((iv & 0xFF) == 0xF2) // package escape code
                iv ++;
            AddInt16(iv);
        }
        /// <summary>
        /// Read string by offset
        /// </summary>
        /// <param name="offset">Character index (will read to next \0 from there)</param>
        /// <returns>String with characters up until the terminating \0</returns>
        public string GetString(int offset)
        {
            string result = "";
            // The offset counts 2-byte parameters, and each byte is read as one character up to
            // the first NUL.
            for (int i = 7 + (offset * 2); i < data.Length; i++)
            {
                char c = (char)data[i];
                if (c == '\0')
                    break;
                result += c;
            } 
            return result;
        }
        /// <summary>
        /// Parse floating point parameter by index, divided by the given scale
        /// </summary>
        /// <param name="index">Index of paramater to read</param>
        /// <param name="scale">Scale to apply</param>
        /// <returns>Floating point value of message</returns>
        public float ReadFloat(int index, int scale)
        {
            return (float)ReadParam16(index) / scale;
        }
        /// <summary>
        /// Apply packet escape rules on current packet data
        /// </summary>
        /// <param name="dataIn">Data buffer to escape</param>
        /// <returns>Escaped data buffer for transmission</returns>
        private byte[] EscapePacket(byte[] dataIn)
        {
            const int escapeFrom1 = 0xF0;
            const int escapeFrom2 = 0xF2;
            const int escapeEnd = 0xF2;

            // Extend data buffer by number of packets that need escaping
            byte[] dataOut;
            int numEscaped = 0;
            // Only the payload after the 7-byte header is escaped; the header values are 7-bit and
            // can never hit the range 0xF0 to 0xF2.
            for (int i = 7; i < data.Length; i++)
            {
                int thisData = (data[i] & 0xFF);
                if (thisData >= escapeFrom1 && thisData <= escapeFrom2)
                    numEscaped++;
            }
            dataOut = new byte[dataIn.Length + numEscaped];

            // Assign raw header and data to data buffer, escape data when necessary
            int realPos = 0;
            for (int i = 0; i < dataIn.Length; i++)
            {
                int thisByte = (dataIn[i] & 0xFF);
                if (thisByte >= escapeFrom1 && thisByte <= escapeFrom2 && i > 6)
                {
                    dataOut[realPos] = escapeEnd;
                    realPos++;
                    // Escaped bytes are sent as 0xF2 followed by the difference from 0xF0, and
                    // AddDataByteEscaped reverses this.
                    dataOut[realPos] = (byte)(thisByte - escapeFrom1);
                }
                else
                    dataOut[realPos] = dataIn[i];
                realPos++;
            }

            // The size field is rewritten from the unescaped buffer length minus the start byte
            // and the size and command pairs, so it equals numParams × 2 + 2.
            int size = data.Length - 5;
            dataOut[1] = (byte)(size & 0x7f);
            dataOut[2] = (byte)((size >> 7) & 0x7f);

            return dataOut;
        }
        /// <summary>
        /// Send escaped data buffer to port
        /// </summary>
        /// <param name="p">IO port</param>
        /// <returns>True on success</returns>
        public bool Send(IDataPort p)
        {
            byte[] escapedData = EscapePacket(data);
            if (p != null)
                return p.WriteData(escapedData);
            return false;
        }
    }
}
