using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommunicationInterfaces.Tests
{
    /// <summary>
    /// Plays the reader on 127.0.0.1 behind the FTD2XX_NET stand-in: answers V with VReply, then
    /// each later line (ended by \r) with the next of the answers given, and keeps what it received
    /// </summary>
    sealed class FakeReader : IDisposable
    {
        public string VReply = "V1.0\r\n";
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Queue<string> _answers;
        readonly StringBuilder _received = new StringBuilder();
        readonly StringBuilder _afterV = new StringBuilder();
        TcpClient _client;
        readonly ManualResetEventSlim _closed = new ManualResetEventSlim();

        public FakeReader(params string[] answers)
        {
            _answers = new Queue<string>(answers);
            _listener.Start();
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES",
                "0x04036001,1,RD01,Reader," + ((IPEndPoint)_listener.LocalEndpoint).Port);
            Task.Run(_serve);
        }

        public USBInterface Open()
        {
            return new USBInterface(new USBDeviceFinder().FindUSBDevices()[0], 115200);
        }

        void _serve()
        {
            try
            {
                _client = _listener.AcceptTcpClient();
                NetworkStream _stream = _client.GetStream();
                StringBuilder _line = new StringBuilder();
                bool _vAnswered = false;
                int b;
                while ((b = _stream.ReadByte()) >= 0)
                {
                    lock (_received)
                    {
                        _received.Append((char)b);
                        if (_vAnswered)
                            _afterV.Append((char)b);
                    }
                    if (b != '\r')
                    {
                        _line.Append((char)b);
                        continue;
                    }
                    string _answer = null;
                    if (!_vAnswered && _line.ToString() == "V")
                    {
                        _answer = VReply;
                        _vAnswered = true;
                    }
                    else if (_vAnswered && _answers.Count > 0)
                        _answer = _answers.Dequeue();
                    _line.Clear();
                    if (_answer != null)
                        _stream.Write(Encoding.ASCII.GetBytes(_answer));
                }
            }
            catch (Exception) { }
            _closed.Set();
        }

        /// <summary>All that was received, the wake strings included</summary>
        public string Received
        {
            get { lock (_received) return _received.ToString(); }
        }

        /// <summary>Waits up to two seconds for at least count characters after V and returns them</summary>
        public string AfterV(int count)
        {
            for (int i = 0; i < 200; i++)
            {
                lock (_received)
                    if (_afterV.Length >= count)
                        return _afterV.ToString();
                Thread.Sleep(10);
            }
            lock (_received) return _afterV.ToString();
        }

        /// <summary>Waits up to two seconds for the line to be closed</summary>
        public bool LineClosed()
        {
            return _closed.Wait(2000);
        }

        /// <summary>The reader closes its end of the line</summary>
        public void HangUp()
        {
            _client.Close();
        }

        public void Dispose()
        {
            _client?.Close();
            _listener.Stop();
        }
    }
}
