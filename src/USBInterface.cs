/*
 * Talks to a reader over an FTDI USB-serial device through the FTD2XX_NET library, using short
 * text commands. The constructor opens a device by the serial number that USBDeviceFinder reports,
 * configures the line, writes a fixed start-up sequence and then listens for about two seconds to
 * check that the baud rate fits. After that, callers send raw bytes, raw text, or framed requests
 * that end in a space, a four-digit CRC-16 and the newline string. Replies come back as a fixed
 * byte count, as text up to the newline string, or as a full answer ending in \r\n whose lines are
 * each CRC-checked and scanned for error codes. All of these calls share one device handle and one
 * newline string, and driver statuses that mean the connection is gone surface as
 * ObjectDisposedException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using FTD2XX_NET;

namespace CommunicationInterfaces
{
    /// <summary>
    /// Class for setting up communication via USB
    /// </summary>
    public class USBInterface : ICommunicationInterface
    {
        /// <summary>
        /// The single FTDI handle that every method reads and writes through; it is created and
        /// opened in the constructor and closed by CloseConnection, so no other method works before
        /// a successful construction.
        /// </summary>
        FTDI _mydevice;
        /// <summary>
        /// Terminator shared by sendRequest, which appends it after the CRC, and by read(), which
        /// reads until the text ends with it and then strips it; readAnswer ignores it and always
        /// waits for \r\n. It starts as a carriage return and can be changed with setnewline.
        /// </summary>
        internal string _newLineString = "\r";

        /// <summary>
        /// Constructor for the USB interface class
        /// </summary>
        /// <param name="device">The selected device (as given by USBDeviceFinder.FindUSBDevices)</param>
        /// <param name="baudrate">The desired baud rate for communication (9600, 19200, 38400, 57600, 115200)</param>
        /// <exception cref="System.Exception">Throws an exception if the port could not be opened</exception>
        public USBInterface(USBDevice device, int baudrate)
        {
            // Any failure below, whether a non-OK status or a thrown exception, reaches the catch
            // at the end of the constructor.
            try
            {
                _mydevice = new FTDI();
                // The serial number must match one known to the driver, for instance from
                // USBDeviceFinder.FindUSBDevices; each following setting is checked the same way
                // and a non-OK status aborts setup.
                if (_mydevice.OpenBySerialNumber(device.SerialNumber) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't open USB Port");
                if (_mydevice.SetBaudRate((uint)baudrate) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't set baud rate");
                // Read timeout 3000 ms and write timeout 400 ms, in the order the library call
                // takes them; a read that gets no byte returns after the read timeout.
                if (_mydevice.SetTimeouts(3000, 400) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't set timeouts");
                // 8 data bits, with the library's zero values for stop bits and parity, which
                // stand for one stop bit and no parity.
                if (_mydevice.SetDataCharacteristics(8, 0, 0) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't set data characteristics");
                // DTR is driven low here and RTS further down, with flow control switched off in
                // between.
                if (_mydevice.SetDTR(false) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't set DTR");
                if (_mydevice.SetFlowControl(0, 0, 0) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't set flow control");
                if (_mydevice.SetRTS(false) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't set RTS");
                if (_mydevice.InTransferSize(65536) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't set in transfer size");
                // Enables 0x0A, the line feed, as the event character and leaves the error
                // character 0x01 disabled.
                if (_mydevice.SetCharacters(0x0a, true, 0x01, false) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Couldn't turn on event char");
                // Fixed start-up sequence of command strings, each written with its exact length
                // and followed by a 10 ms pause; neither the returned status nor _numbWr is
                // examined for these writes.
                uint _numbWr = 0;
                _mydevice.Write("WAK 5E70\r", 9, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("WAK 5E70\r", 9, ref _numbWr);

                Thread.Sleep(10);
                _mydevice.Write("WAK\r", 4, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("BRK 9977\r", 9, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("BRK\r", 4, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("COF 4F5E\r", 9, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("NEF\r", 4, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("#C0#\r", 5, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("#P#\r", 4, ref _numbWr);
                Thread.Sleep(10);
                _mydevice.Write("\r00210201\r", 10, ref _numbWr);
                Thread.Sleep(10);

                // After this last write, the loop below reads whatever the device sends back.
                _mydevice.Write("V\r", 2, ref _numbWr);
                // One-byte buffer that each read overwrites, so after the loop it holds only the
                // last byte received, or still 0 if nothing arrived.
                byte[] _readBuffer = new byte[1];


                uint _numbRd = 0;
                // _lastAction marks the last successful read and _start the beginning of the
                // listening window.
                DateTime _lastAction = DateTime.Now;
                DateTime _start = DateTime.Now;
                TimeSpan _sinceStart = DateTime.Now.Subtract(_start);
                // Elapsed time is refreshed only after a read returns OK, so the loop ends once a
                // read finishes at least two whole seconds after _start. Seconds is the seconds
                // component of the TimeSpan, which equals the whole elapsed seconds for spans
                // under a minute.
                while (_sinceStart.Seconds < 2)
                {
                    try
                    {
                        // A non-OK status is not an IOException, so it skips the handler below and
                        // goes straight to the setup catch.
                        if (_mydevice.Read(_readBuffer, 1, ref _numbRd) != FTDI.FT_STATUS.FT_OK)
                        {
                            throw new InvalidOperationException("Status error reported on USB port - is it still connected?");
                        }
                        _lastAction = DateTime.Now;
                        _sinceStart = DateTime.Now.Subtract(_start);
                    }
                    catch (IOException)
                    {
                        // An IOException ends the loop once a whole second has passed since the
                        // last successful read; otherwise reading resumes.
                        if (DateTime.Now.Subtract(_lastAction).Seconds >= 1)
                            break;
                        else
                            continue;
                    }
                }
                //test for a 'synchronating' package to make sure we are on the right baud rate
                if (!Encoding.ASCII.GetString(_readBuffer).Equals("\r") && !Encoding.ASCII.GetString(_readBuffer).Equals("\n"))
                {
                    // Reached only when the last byte seen was neither \r nor \n. A k command is
                    // sent, and one read() up to the newline string must then succeed; any failure
                    // there becomes the wrong-baud-rate error, which the outer catch wraps again.
                    try
                    {
                        _mydevice.Write("k\r", 2, ref _numbWr);
                        Thread.Sleep(10);
                        read();
                        // Up to two more lines are read; their failures, timeouts included, are
                        // swallowed so that setup continues.
                        try
                        {
                            read();
                            read();
                        }catch { }
                    }
                    catch
                    {
                        throw new InvalidOperationException("Wrong baudrate detected");
                    }
                }

            }
            catch (Exception e)
            {
                // Every setup failure, including a wrong baud rate, closes the port again and is
                // wrapped into one exception with the cause kept as the inner exception.
                CloseConnection();
                throw new InvalidOperationException("USB port could not be set up", e);
            }

        }

        /// <summary>
        /// Changes the rate on the already open device; a non-OK status becomes
        /// InvalidOperationException and the device stays open.
        /// </summary>
        public void setBaudRate(int baudRate)
        {

            if (_mydevice.SetBaudRate((uint)baudRate) != FTDI.FT_STATUS.FT_OK)
                throw new InvalidOperationException("Couldn't set baud rate");


        }

        public void setnewline(string newlinestring)
        {
            if (newlinestring == null)
                throw new ArgumentNullException("newlinestring", "No newline string was supplied");
            // The value is stored as is. An empty string makes read() return an empty result at
            // once without touching the device, because every text ends with the empty string, and
            // it makes sendRequest append nothing after the CRC.
            _newLineString = newlinestring;
        }

        /// <summary>
        /// Rejects a null array and any slice outside it. offset may equal the array length when
        /// count is 0, so an empty send passes. For a 10-byte array, offset 8 with count 2 passes,
        /// while offset 8 with count 3 is rejected.
        /// </summary>
        public void send(byte[] DataBytes, int offset, int count)
        {
            if (DataBytes == null)
                throw new ArgumentNullException("DataBytes", "No data array was passed to send");
            if ((offset < 0) || (offset > DataBytes.Length))
                throw new ArgumentOutOfRangeException("offset", "Offset cannot be less than 0 or larger than the length of DataBytes");
            if (count < 0 || count + offset > DataBytes.Length)
                throw new ArgumentOutOfRangeException("count", "Count cannot be less than zero ot larger than the length of DataBytes when counting from offset");
            FTDI.FT_STATUS _status = FTDI.FT_STATUS.FT_OK;
            uint _writtenbytes = 0;
            // The slice is copied into its own array because the library's Write takes an array
            // and a length but no offset.
            byte[] _tosend = new byte[count];
            for (int i = 0; i < count; i++)
                _tosend[i] = DataBytes[offset + i];
            try
            {
                _status = _mydevice.Write(_tosend, count, ref _writtenbytes);
                // A short write counts as a failure too: _status is still FT_OK, so the thrown
                // exception lands in the default branch below as a plain write failure.
                if (_status != FTDI.FT_STATUS.FT_OK || _writtenbytes != count)
                    throw new InvalidOperationException();

            }
            catch (TimeoutException e)
            {
                // A driver timeout is reported as a write failure, not as a broken connection.
                throw new InvalidOperationException("Writing to port failed!", e);
            }
            catch (InvalidOperationException e)
            {
                // Statuses meaning the handle, the device or the I/O path is gone become
                // ObjectDisposedException, so callers can tell a lost connection from other write
                // errors. Every other status becomes InvalidOperationException with the original
                // exception inside.
                switch (_status)
                {
                    case FTDI.FT_STATUS.FT_INVALID_HANDLE:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED:
                    case FTDI.FT_STATUS.FT_IO_ERROR:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE:
                    case FTDI.FT_STATUS.FT_FAILED_TO_WRITE_DEVICE:
                        throw new ObjectDisposedException("Connection to reader broken!", e);
                    default: throw new InvalidOperationException("Writing to device failed!", e);
                }

            }
        }



        /// <summary>
        /// Writes the string's characters as they are, with nothing appended; success is judged by
        /// the status alone, and the written count is not compared.
        /// </summary>
        public void send(string _outputBuffer)
        {
            FTDI.FT_STATUS _status = FTDI.FT_STATUS.FT_OK;
            uint _writtenbytes = 0;
            if (_outputBuffer == null)
                throw new ArgumentNullException("_outputBuffer",
                                                "No string was given to send");
            try
            {
                _status = _mydevice.Write(_outputBuffer, _outputBuffer.Length, ref _writtenbytes);
                if (_status != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException();

            }
            catch (TimeoutException e)
            {
                throw new InvalidOperationException("Writing to device failed!", e);
            }
            catch (InvalidOperationException e)
            {
                // Same status mapping as the byte-array send.
                switch (_status)
                {
                    case FTDI.FT_STATUS.FT_INVALID_HANDLE:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED:
                    case FTDI.FT_STATUS.FT_IO_ERROR:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE:
                    case FTDI.FT_STATUS.FT_FAILED_TO_WRITE_DEVICE:
                        throw new ObjectDisposedException("Connection to reader broken!", e);
                    default: throw new InvalidOperationException("Writing to device failed!", e);
                }

            }
        }


        /// <summary>
        /// Builds the framed request: the text, one space, four uppercase hex digits of the CRC
        /// over the text plus that space, then the newline string. ABC and ABC with a trailing
        /// space both become ABC, a space, the CRC of that spaced text and \r with the default
        /// terminator, so a trailing space from the caller is not doubled.
        /// </summary>
        public void sendRequest(string _outputBuffer)
        {
            FTDI.FT_STATUS _status = FTDI.FT_STATUS.FT_OK;
            if (_outputBuffer == null)
                throw new ArgumentNullException("_outputBuffer",
                                                "No string was given to send");
            try
            {
                uint _writtenbytes = 0;
                // The CRC always covers the trailing space; this matches _checkCRC and readAnswer,
                // which treat the last four characters as the CRC and then strip five.
                string _fullmsg = _outputBuffer.EndsWith(" ") ? _outputBuffer + _computeCRC(_outputBuffer) + _newLineString :
                                                               _outputBuffer + " " + _computeCRC(_outputBuffer + " ") + _newLineString;
                _status = _mydevice.Write(_fullmsg,
                                          _fullmsg.Length,
                                          ref _writtenbytes);
                if (_status != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException();

            }
            catch (TimeoutException e)
            {
                throw new InvalidOperationException("Writing to port failed!", e);
            }
            catch (InvalidOperationException e)
            {
                switch (_status)
                {
                    case FTDI.FT_STATUS.FT_INVALID_HANDLE:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED:
                    case FTDI.FT_STATUS.FT_IO_ERROR:
                    case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE:
                    case FTDI.FT_STATUS.FT_FAILED_TO_WRITE_DEVICE:
                        throw new ObjectDisposedException("Connection to reader broken!", e);
                    default: throw new InvalidOperationException("Writing to device failed!", e);
                }

            }
        }

        /// <summary>
        /// Reads exactly count bytes, one at a time. A byte that does not arrive leaves
        /// _actuallyread at 0, which counts as a failure and, with an OK status, is reported as a
        /// read failure. A count of 0 returns an empty array without touching the device, and a
        /// negative count makes the array allocation throw.
        /// </summary>
        public byte[] read(int count)
        {
            FTDI.FT_STATUS _status = FTDI.FT_STATUS.FT_OK;
            byte[] _readbytes = new byte[count];
            byte[] _singlereadbyte = new byte[1];
            uint _actuallyread = 0;

            for (int i = 0; i < count; i++)
                try
                {
                    _status = _mydevice.Read(_singlereadbyte, 1, ref _actuallyread);
                    if (_status != FTDI.FT_STATUS.FT_OK || _actuallyread != 1)
                        throw new InvalidOperationException();
                    _readbytes[i] = _singlereadbyte[0];

                }
                catch (TimeoutException e)
                {
                    // Timeouts keep their exception type but gain this message, with the original
                    // exception inside.
                    throw new TimeoutException("Reading from port timed out / was interrupted", e);
                }
                catch (InvalidOperationException e)
                {
                    // Only these four statuses count as a lost connection for reads; every other
                    // status becomes InvalidOperationException.
                    switch (_status)
                    {
                        case FTDI.FT_STATUS.FT_INVALID_HANDLE:
                        case FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND:
                        case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED:
                        case FTDI.FT_STATUS.FT_IO_ERROR:
                            throw new ObjectDisposedException("Connection to reader broken!", e);
                        default: throw new InvalidOperationException("Reading from device failed!", e);
                    }

                }

            return _readbytes;
        }

        /// <summary>
        /// Collects single bytes, each decoded as ASCII, until the text ends with the newline
        /// string. The whole buffer is checked on every pass, so terminators of several characters
        /// such as \r\n also work. There is no length limit: reading stops only at the terminator
        /// or on an error.
        /// </summary>
        public string read()
        {
            FTDI.FT_STATUS _status = FTDI.FT_STATUS.FT_OK;
            byte[] _readbyte = new byte[1];
            uint _actuallyread = 0;
            StringBuilder _toreturn = new StringBuilder();
            while (!_toreturn.ToString().EndsWith(_newLineString))
            {
                try
                {
                    _status=_mydevice.Read(_readbyte, 1, ref _actuallyread);
                    if (_status != FTDI.FT_STATUS.FT_OK || _actuallyread != 1)
                        throw new InvalidOperationException();


                }
                catch (TimeoutException e)
                {
                    throw new TimeoutException("Reading from port timed out / was interrupted", e);
                }
                catch (InvalidOperationException e)
                {
                    switch (_status)
                    {
                        case FTDI.FT_STATUS.FT_INVALID_HANDLE:
                        case FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND:
                        case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED:
                        case FTDI.FT_STATUS.FT_IO_ERROR:
                            throw new ObjectDisposedException("Connection to reader broken!", e);
                        default: throw new InvalidOperationException("Reading from device failed!", e);
                    }

                }
                _toreturn.Append(Encoding.ASCII.GetString(_readbyte));
            }
            string _returnstring = _toreturn.ToString();
            // A leading \n left over from a preceding \r\n answer is dropped, unless it is the
            // newline string itself, before the newline string is cut off the end.
            if (_returnstring.StartsWith("\n") && _returnstring.Length > _newLineString.Length)
                _returnstring = _returnstring.Substring(1);
            // With the default terminator, \nAB\r first loses the leading \n and then the \r,
            // giving AB, while a lone \r gives an empty string.
            return _returnstring.Substring(0, _returnstring.Length - _newLineString.Length);

        }

        /// <summary>
        /// Reads bytes until the text ends with a line feed, whatever the newline string is, and
        /// then requires the last two characters to be \r\n. The rest is split at every \r with
        /// empty pieces dropped, and each piece must carry its own space and four-digit CRC. Lines
        /// are checked in order, so a CRC mismatch or error code in any line throws and discards
        /// the whole answer.
        /// </summary>
        public Answer readAnswer()
        {
            FTDI.FT_STATUS _status = FTDI.FT_STATUS.FT_OK;
            byte[] _readbyte = new byte[1];
            uint _actuallyread = 0;
            StringBuilder _toreturn = new StringBuilder();

            while (!_toreturn.ToString().EndsWith("\n"))
            {
                try
                {
                    _status = _mydevice.Read(_readbyte, 1, ref _actuallyread);
                    if (_status != FTDI.FT_STATUS.FT_OK || _actuallyread != 1)
                        throw new InvalidOperationException();


                }
                catch (TimeoutException e)
                {
                    throw new TimeoutException("Reading from port timed out / was interrupted", e);
                }
                catch (InvalidOperationException e)
                {
                    switch (_status)
                    {
                        case FTDI.FT_STATUS.FT_INVALID_HANDLE:
                        case FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND:
                        case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED:
                        case FTDI.FT_STATUS.FT_IO_ERROR:
                            throw new ObjectDisposedException("Connection to reader broken!", e);
                        default: throw new InvalidOperationException("Reading from device failed!", e);
                    }

                }
                catch (Exception e)
                {
                    // Any other exception is rewrapped as InvalidOperationException with its
                    // message kept; exceptions thrown by the two handlers above are not caught
                    // here.
                    throw new InvalidOperationException(e.Message, e);
                }
                _toreturn.Append(Encoding.ASCII.GetString(_readbyte));
            }
            //normally we should always find a 0x0d 0x0a at the end
            string _tosplit = _toreturn.ToString();
            // For example, two lines each made of text, a space and that text's CRC, separated by
            // \r and ended by \r\n, lose the final \r\n and split into two pieces; an answer
            // ending in a bare \n fails here.
            if (_tosplit.Length > 1 && _tosplit.EndsWith("\r\n"))
            {
                _tosplit = _tosplit.Substring(0, _tosplit.Length - 2);
            }
            else
            {
                throw new InvalidOperationException("Firmware error detected - answer ended without 0x0D 0x0A - please report circumstances to alroTor");
            }

            
            //split it up and test CRC
            string[] _SplitBuffer = _tosplit.Split(new string[] { "\r" }, 500, StringSplitOptions.RemoveEmptyEntries);
            // Lines that pass every check are added here in the order received.
            Answer _toBeReturned = new Answer();
            for (int i = 0; i < _SplitBuffer.Length; i++)
            {
                //if the CRC is incorrect, we also want to throw an exception
                if (!_checkCRC(_SplitBuffer[i]))
                {
                    throw new InvalidOperationException("CRC error detected between reader and computer - please check cables / connection");
                }
                // Drops the space and the four CRC digits, so AB followed by a space and its CRC
                // becomes AB.
                _SplitBuffer[i] = _SplitBuffer[i].Substring(0, _SplitBuffer[i].Length - 5);
                //test here if we have a string containing errors, and if so throw proper exceptions
                if (_SplitBuffer[i].Length == 3 || //error strings with length 3
                    _SplitBuffer[i].StartsWith("HBE") || _SplitBuffer[i].StartsWith("UER") || //HardBlockException or UnknonwnError
                    _SplitBuffer[i].Contains("PLE") || _SplitBuffer[i].Contains("SRT")) // or PLE or SRT
                {
                    // Only lines that match the filter above reach this switch, which looks at
                    // their first three characters. A line that matched only because it contains
                    // PLE or SRT further in, such as XYPLE, is caught by the default branch. A
                    // three-character line not listed here, or an HBE line without PLE or SRT,
                    // falls through and is kept as a normal answer.
                    switch (_SplitBuffer[i].Substring(0, 3))
                    {
                        case "ARH":
                            throw new InvalidOperationException("Hardware error detected: Antenna Reflectivity High. Please check hardware - especially antenna connection and tuning - or call support");
                        case "BOD":
                            throw new InvalidOperationException("Hardware error detected: Brownout detected. Please check hardware or call support");
                        case "BOF":
                            throw new InvalidOperationException("Hardware error detected: Buffer overflow. Please check hardware or call support");
                        case "CRT":
                            throw new InvalidOperationException("Hardware error detected: Command Receive Timeout. Please check hardware or call support");
                        case "EHF":
                            throw new InvalidOperationException("Hardware error detected: Hardware Failure. Please check hardware or call support");
                        case "PLE":
                            throw new InvalidOperationException("Hardware error detected: PLL Error. Please check hardware or call support");
                        case "SRT":
                            throw new InvalidOperationException("Hardware error detected: Hardware Reset. Please check hardware or call support");
                        case "UER":
                            throw new InvalidOperationException("Hardware error detected: Unknown Error. Please check hardware or call support. Full error string: " + _SplitBuffer[i]);
                        case "URE":
                            throw new InvalidOperationException("Hardware error detected: UART Receive Error. Please check hardware or call support");

                        // These codes share the parser-error message, which quotes the line
                        // without its CRC.
                        case "CCE":
                        case "DNS":
                        case "EDX":
                        case "EHX":
                        case "NCM":
                        case "NOR":
                        case "NOS":
                        case "NRF":
                        case "NSS":
                        case "UCO":
                        case "UPA":
                        case "WDL":
                            throw new InvalidOperationException("Parser error detected - if using direct mode please check string sent, otherwise contact support. Error message: " + _SplitBuffer[i]);
                        default:
                            if (_SplitBuffer[i].Contains("PLE"))
                                throw new InvalidOperationException("Hardware error detected: PLL Error. Please check hardware or call support");
                            else
                                if (_SplitBuffer[i].Contains("SRT"))
                                throw new InvalidOperationException("Hardware error detected: Hardware Reset. Please check hardware or call support");
                            break;
                    }
                }
                _toBeReturned.answerstrings.Add(_SplitBuffer[i]);
            }
            // Returned only when every line passed both the CRC check and the error scan.
            return _toBeReturned;
        }

        /// <summary>
        /// Closes the current connection
        /// </summary>
        public void CloseConnection()
        {
            // The null check covers a constructor that failed before the FTDI object existed, and
            // the IsOpen check skips a device that was never opened or is already closed, so
            // repeated calls do nothing.
            if (_mydevice != null && _mydevice.IsOpen)
                _mydevice.Close();
        }
        /// <summary>
        /// CRC-16 over the ASCII bytes of the text, processed least significant bit first with
        /// polynomial 0x8408, the bit-reversed form of 0x1021, starting from 0xFFFF with no final
        /// inversion. The X4 format always yields four uppercase hex digits, zero-padded.
        /// Characters outside ASCII are encoded as a question mark before hashing.
        /// </summary>
        internal static string _computeCRC(string _tocompute)
        {
            if (_tocompute == null)
                throw new ArgumentNullException("_tocompute",
                    "The string passed to the CRC computation function was null");
            byte[] _chararray = Encoding.ASCII.GetBytes(_tocompute);
            int i; int j;
            ushort crc16_value = 0xffff;
            for (i = 0; i < _chararray.Length; i++)
            {
                crc16_value ^= _chararray[i];
                for (j = 0; j < 8; j++)
                {
                    // Worked start for a first byte 0x01: 0xFFFF ^ 0x01 = 0xFFFE. Low bit 0 gives
                    // a plain shift to 0x7FFF. Its low bit 1 then gives 0x3FFF ^ 0x8408 = 0xBBF7.
                    // After all eight steps the register is 0x1E0E.
                    if ((crc16_value & 1) == 0)
                        crc16_value >>= 1;
                    else
                        crc16_value = (ushort)((crc16_value >> 1) ^ 0x8408);
                }
            }
            return crc16_value.ToString("X4");
        }

        /// <summary>
        /// Splits the line into a body and its last four characters and recomputes the CRC over the
        /// body, which for a reader line still ends in the separating space. The string comparison
        /// is exact, so lowercase hex digits would not match the uppercase computed value.
        /// </summary>
        internal bool _checkCRC(string tocheck)
        {
            //crc is 16 bits -> at least 4 hexadezimal digits must follow in tocheck
            if (tocheck.Length < 4)
                return false;
            return (tocheck.Substring(tocheck.Length - 4, 4) == _computeCRC(tocheck.Substring(0, tocheck.Length - 4)));
        }
    }


    /// <summary>
    /// Data holder for one entry of the driver's device list as built by USBDeviceFinder;
    /// SerialNumber is what the USBInterface constructor opens the device by.
    /// </summary>
    public class USBDevice
    {
        public string Description;
        public string SerialNumber;
        public long ID;
        public long LocID;

        /// <summary>
        /// The parameter order (description, id, locID, serialnumber) differs from the field order,
        /// so positional callers pass the serial number last.
        /// </summary>
        public USBDevice(string description, long id, long locID, string serialnumber)
        {
            this.Description = description;
            this.SerialNumber = serialnumber;
            this.ID = id;
            this.LocID = locID;
        }
    }


    /// <summary>
    /// Holds no state; each call to FindUSBDevices queries the driver afresh.
    /// </summary>
    public class USBDeviceFinder
    {

        public USBDeviceFinder()
        {

        }
        /// <summary>
        /// Asks the driver for the device count and returns an empty list when it is zero;
        /// otherwise it fetches the info nodes and keeps only those whose ID equals one of six
        /// fixed values. Every failure, including the status checks inside, is rethrown as one
        /// InvalidOperationException with the cause inside. No device is opened here.
        /// </summary>
        public List<USBDevice> FindUSBDevices()
        {
            List<USBDevice> _toReturn = new List<USBDevice>();
            try
            {
                uint numbDevs = 0;
                FTDI mydevice = new FTDI();
                if (mydevice.GetNumberOfDevices(ref numbDevs) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Error reading number of devices attached");

                if (numbDevs == 0)
                    return _toReturn;
                FTDI.FT_DEVICE_INFO_NODE[] _DeviceList = new FTDI.FT_DEVICE_INFO_NODE[numbDevs];
                if (mydevice.GetDeviceList(_DeviceList) != FTDI.FT_STATUS.FT_OK)
                    throw new InvalidOperationException("Error reading node infos");
                // Matching devices keep the order of the driver's list.
                for (int i = 0; i < _DeviceList.Length; i++)
                {
                    //if the ID is one of the predefined ones...
                    if (_DeviceList[i].ID == 0x04036015 || _DeviceList[i].ID == 0x04036001 ||
                        _DeviceList[i].ID == 0x0403B000 || _DeviceList[i].ID == 0x0403B001 ||
                        _DeviceList[i].ID == 0x0403B002 || _DeviceList[i].ID == 0x0403B003)
                    {
                        //add it to the devices
                        USBDevice d = new USBDevice(_DeviceList[i].Description,
                            _DeviceList[i].ID, _DeviceList[i].LocId, _DeviceList[i].SerialNumber);
                        _toReturn.Add(d);
                    }
                }
                return _toReturn;

            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Error finding alroTor USB devices", e);
            }

        }

    }
}
