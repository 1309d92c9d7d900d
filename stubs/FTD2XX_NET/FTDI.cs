// Stand-in for FTDI's FTD2XX_NET driver wrapper and for the devices on its bus; it is not the
// driver. The bus is the environment variable FTD2XX_DEVICES, read at each call: devices separated
// by ';', each "ID,LocId,SerialNumber,Description,port" with ID in hex. A device's serial line runs
// over TCP to 127.0.0.1 at that port, where whatever plays the reader listens. Only the members
// that CommunicationInterfaces calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FTD2XX_NET
{
    /// <summary>
    /// Stand-in for the driver wrapper: lists the devices on the bus and talks to one of them
    /// </summary>
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
            internal int Port;
        }

        Socket _socket;
        int _readTimeout;

        static List<FT_DEVICE_INFO_NODE> _bus()
        {
            List<FT_DEVICE_INFO_NODE> _devices = new List<FT_DEVICE_INFO_NODE>();
            string _variable = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "";
            foreach (string _entry in _variable.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] _fields = _entry.Split(',');
                FT_DEVICE_INFO_NODE _node = new FT_DEVICE_INFO_NODE();
                _node.ID = Convert.ToUInt32(_fields[0].Trim(), 16);
                _node.LocId = uint.Parse(_fields[1].Trim(), CultureInfo.InvariantCulture);
                _node.SerialNumber = _fields[2].Trim();
                _node.Description = _fields[3].Trim();
                _node.Port = int.Parse(_fields[4].Trim(), CultureInfo.InvariantCulture);
                _devices.Add(_node);
            }
            return _devices;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)_bus().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<FT_DEVICE_INFO_NODE> _devices = _bus();
            for (int i = 0; i < devicelist.Length && i < _devices.Count; i++)
                devicelist[i] = _devices[i];
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            FT_DEVICE_INFO_NODE _device = _bus().Find(d => d.SerialNumber == serialnumber);
            if (_device == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            Socket _connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                _connection.Connect(IPAddress.Loopback, _device.Port);
            }
            catch (SocketException)
            {
                _connection.Dispose();
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            _socket = _connection;
            return FT_STATUS.FT_OK;
        }

        public bool IsOpen
        {
            get { return _socket != null; }
        }

        public FT_STATUS Close()
        {
            if (_socket == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _socket.Dispose();
            _socket = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            if (_socket == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            // The read timeout is only stored here for Read to compute its deadline, and the write
            // timeout becomes the socket's send timeout, whereas the driver hands both timeouts to
            // the device.
            _readTimeout = (int)readTimeout;
            _socket.SendTimeout = (int)writeTimeout;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// These setters ignore their arguments and only report whether a line is open, whereas the
        /// driver applies the baud rate, data format, modem lines, flow control, transfer size and
        /// event characters to the device.
        /// </summary>
        public FT_STATUS SetBaudRate(uint baudRate) { return _openStatus(); }
        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) { return _openStatus(); }
        public FT_STATUS SetDTR(bool enable) { return _openStatus(); }
        public FT_STATUS SetRTS(bool enable) { return _openStatus(); }
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) { return _openStatus(); }
        public FT_STATUS InTransferSize(uint inTransferSize) { return _openStatus(); }
        public FT_STATUS SetCharacters(byte eventChar, bool eventCharEnable, byte errorChar, bool errorCharEnable) { return _openStatus(); }

        FT_STATUS _openStatus()
        {
            return _socket == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            return Write(Encoding.ASCII.GetBytes(dataBuffer.Substring(0, numBytesToWrite)), numBytesToWrite, ref numBytesWritten);
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (_socket == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                numBytesWritten = (uint)_socket.Send(dataBuffer, 0, numBytesToWrite, SocketFlags.None);
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Waits up to the read timeout for the bytes asked for; when it runs out, returns FT_OK
        /// with the bytes that came so far, as the driver does
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (_socket == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            DateTime _deadline = DateTime.Now.AddMilliseconds(_readTimeout);
            try
            {
                while (numBytesRead < numBytesToRead)
                {
                    int _left = (int)(_deadline - DateTime.Now).TotalMilliseconds;
                    if (_left <= 0 || !_socket.Poll(_left * 1000, SelectMode.SelectRead))
                        break;
                    int _received = _socket.Receive(dataBuffer, (int)numBytesRead, (int)(numBytesToRead - numBytesRead), SocketFlags.None);
                    if (_received == 0)
                        return FT_STATUS.FT_IO_ERROR;
                    numBytesRead += (uint)_received;
                }
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            return FT_STATUS.FT_OK;
        }
    }
}
