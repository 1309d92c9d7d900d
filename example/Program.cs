using System;
using System.Collections.Generic;
using CommunicationInterfaces;

namespace Example
{
    /// <summary>
    /// Lists the readers on the bus, opens the first, sends the request given on the command line
    /// and prints the lines of the answer
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            List<USBDevice> _devices = new USBDeviceFinder().FindUSBDevices();
            foreach (USBDevice d in _devices)
                Console.WriteLine(d.Description + " " + d.SerialNumber);
            if (_devices.Count == 0)
            {
                Console.WriteLine("No reader was found");
                return;
            }
            ICommunicationInterface _reader = new USBInterface(_devices[0], 115200);
            try
            {
                _reader.sendRequest(string.Join(" ", args));
                foreach (string _line in _reader.readAnswer().answerstrings)
                    Console.WriteLine(_line);
            }
            finally
            {
                _reader.CloseConnection();
            }
        }
    }
}
