using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace CommunicationInterfaces.Tests
{
    // All tests set FTD2XX_DEVICES, so they stay in this one class and run one at a time.
    // Frames and answers are taken from the CRC table in JOBS.md.
    public class USBInterfaceTests
    {
        [Fact]
        public void FindUSBDevices_ListsOnlyTheReaders()
        {
            // Of the three devices, the middle one with ID 0x12345678 is expected to be dropped,
            // while the two whose IDs begin with 0x0403 are kept in bus order.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES",
                "0x04036001,1,RD01,Reader One,4001;0x12345678,2,XX01,Other,4002;0x0403B003,3,RD02,Reader Two,4003");
            List<USBDevice> devices = new USBDeviceFinder().FindUSBDevices();
            Assert.Equal(2, devices.Count);
            // ID and LocID are compared against long literals inside object arrays, so the boxed
            // values only match if the finder exposes them as long rather than as the stub's uint.
            Assert.Equal(new object[] { "Reader One", "RD01", 0x04036001L, 1L },
                new object[] { devices[0].Description, devices[0].SerialNumber, devices[0].ID, devices[0].LocID });
            Assert.Equal(new object[] { "Reader Two", "RD02", 0x0403B003L, 3L },
                new object[] { devices[1].Description, devices[1].SerialNumber, devices[1].ID, devices[1].LocID });

            // With the variable cleared, the stub sees an empty bus, and the finder must give an
            // empty list rather than throw.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
            Assert.Empty(new USBDeviceFinder().FindUSBDevices());
        }

        [Fact]
        public void Open_WakesTheReaderAndAsksForV()
        {
            using (FakeReader reader = new FakeReader())
            {
                reader.Open();
                // The whole opening sequence is compared byte for byte, including the repeated
                // wake strings and the empty line, so any change to the text or order of opening
                // steps must be mirrored here.
                Assert.Equal("WAK 5E70\rWAK 5E70\rWAK\rBRK 9977\rBRK\rCOF 4F5E\rNEF\r#C0#\r#P#\r\r00210201\rV\r", reader.Received);
            }
        }

        [Fact]
        public void Open_FailsOnAWrongBaudRate()
        {
            // The V reply lacks its line end, and the interface is expected to treat this as a
            // wrong baud rate and wrap that error in the setup failure.
            using (FakeReader reader = new FakeReader { VReply = "V1.0" })
            {
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.Open());
                Assert.Equal("USB port could not be set up", e.Message);
                Assert.Equal("Wrong baudrate detected", e.InnerException.Message);
                // After the failed check, the interface is expected to send k and then close the
                // line, which LineClosed sees as the fake's read loop ending.
                Assert.EndsWith("V\rk\r", reader.Received);
                Assert.True(reader.LineClosed());
            }
        }

        [Fact]
        public void Open_FailsWhenTheReaderIsGone()
        {
            using (FakeReader reader = new FakeReader())
            {
                // The device is looked up before the bus is cleared, so the stub's
                // OpenBySerialNumber finds no such serial number and the constructor fails on
                // opening the port.
                USBDevice device = new USBDeviceFinder().FindUSBDevices()[0];
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => new USBInterface(device, 115200));
                Assert.Equal("USB port could not be set up", e.Message);
                Assert.Equal("Couldn't open USB Port", e.InnerException.Message);
            }
        }

        [Fact]
        public void SetBaudRate_WorksOnlyWhileOpen()
        {
            using (FakeReader reader = new FakeReader())
            {
                USBInterface usb = reader.Open();
                // While the line is open, the stub's SetBaudRate reports FT_OK, so only the call
                // after CloseConnection is expected to throw.
                usb.setBaudRate(57600);
                usb.CloseConnection();
                Assert.Equal("Couldn't set baud rate",
                    Assert.Throws<InvalidOperationException>(() => usb.setBaudRate(57600)).Message);
            }
        }

        /// <summary>
        /// The second row checks that a trailing space in the request does not add a second space
        /// before the CRC, and the third checks that the frame ends with whichever newline was set.
        /// </summary>
        [Theory]
        [InlineData("RDT", "\r", "RDT 1FC3\r")]
        [InlineData("RDT ", "\r", "RDT 1FC3\r")]
        [InlineData("RDT", "\r\n", "RDT 1FC3\r\n")]
        public void SendRequest_FramesTheTextWithSpaceCrcAndNewline(string request, string newline, string frame)
        {
            using (FakeReader reader = new FakeReader())
            {
                USBInterface usb = reader.Open();
                usb.setnewline(newline);
                usb.sendRequest(request);
                // Only bytes after the V query are compared, so the wake and setup strings sent
                // while opening do not count.
                Assert.Equal(frame, reader.AfterV(frame.Length));
            }
        }

        [Fact]
        public void Calls_RefuseMissingOrOutOfRangeArguments()
        {
            using (FakeReader reader = new FakeReader())
            {
                USBInterface usb = reader.Open();
                Assert.Throws<ArgumentNullException>(() => usb.sendRequest(null));
                Assert.Throws<ArgumentNullException>(() => usb.send(null));
                Assert.Throws<ArgumentNullException>(() => usb.setnewline(null));
                Assert.Equal("DataBytes", Assert.Throws<ArgumentNullException>(() => usb.send(null, 0, 0)).ParamName);
                // The range rows cover a negative offset, an offset past the end of the 4-byte
                // buffer, offset plus count past its end (2 + 3 = 5 > 4), and a negative count.
                Assert.Equal("offset", Assert.Throws<ArgumentOutOfRangeException>(() => usb.send(new byte[4], -1, 1)).ParamName);
                Assert.Equal("offset", Assert.Throws<ArgumentOutOfRangeException>(() => usb.send(new byte[4], 5, 0)).ParamName);
                Assert.Equal("count", Assert.Throws<ArgumentOutOfRangeException>(() => usb.send(new byte[4], 2, 3)).ParamName);
                Assert.Equal("count", Assert.Throws<ArgumentOutOfRangeException>(() => usb.send(new byte[4], 0, -1)).ParamName);
            }
        }

        [Fact]
        public void ReadAnswer_ReturnsTheLinesWithoutCrc()
        {
            // Both lines arrive in one answer, the first ended by \r and the second by \r\n, and
            // readAnswer is expected to return both with their CRC fields removed.
            using (FakeReader reader = new FakeReader("TAG 1234 3A21\rTAG 5678 AF1C\r\n"))
            {
                USBInterface usb = reader.Open();
                usb.sendRequest("RDT");
                Assert.Equal(new[] { "TAG 1234", "TAG 5678" }, usb.readAnswer().answerstrings);
            }
        }

        /// <summary>
        /// Each row pairs a reply with the text its exception must contain: a CRC that does not
        /// match (3A22 where the good answer above uses 3A21), reader error codes, and in the last
        /// row a line ended by \n alone.
        /// </summary>
        [Theory]
        [InlineData("TAG 1234 3A22\r\n", "CRC error detected")]
        [InlineData("NCM 85DA\r\n", "Parser error detected")]
        [InlineData("ARH 96D2\r\n", "Antenna Reflectivity High")]
        [InlineData("UER 42 4AD3\r\n", "Unknown Error. Please check hardware or call support. Full error string: UER 42")]
        [InlineData("A SRT 3D0E\r\n", "Hardware Reset")]
        [InlineData("TAG 1234 3A21\n", "Firmware error detected")]
        public void ReadAnswer_TurnsFaultsIntoExceptions(string answer, string message)
        {
            using (FakeReader reader = new FakeReader(answer))
            {
                USBInterface usb = reader.Open();
                usb.sendRequest("RDT");
                Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => usb.readAnswer()).Message);
            }
        }

        [Fact]
        public void ReadAnswer_FailsWhenTheReaderStaysSilent()
        {
            // No answers are queued, so the fake stays silent after V and readAnswer is expected
            // to give up with this message.
            using (FakeReader reader = new FakeReader())
            {
                USBInterface usb = reader.Open();
                usb.sendRequest("RDT");
                Assert.Equal("Reading from device failed!",
                    Assert.Throws<InvalidOperationException>(() => usb.readAnswer()).Message);
            }
        }

        [Fact]
        public void Send_PutsExactlyTheDataOnTheLine()
        {
            using (FakeReader reader = new FakeReader())
            {
                USBInterface usb = reader.Open();
                // Offset 1 and count 3 take BCD out of ABCDEF, and XY follows with no newline or
                // CRC added, so exactly five characters arrive after V.
                usb.send(Encoding.ASCII.GetBytes("ABCDEF"), 1, 3);
                usb.send("XY");
                Assert.Equal("BCDXY", reader.AfterV(5));
            }
        }

        [Fact]
        public void Read_ReturnsBytesAndLines()
        {
            using (FakeReader reader = new FakeReader("12345\nHELLO\rWORLD\r\n"))
            {
                USBInterface usb = reader.Open();
                // GO\r is sent raw, and its \r is what makes the fake release the queued answer.
                usb.send("GO\r");
                // read(5) takes exactly 12345, read() is then expected to give HELLO without the
                // \n before it or the \r after it, and after setnewline the next line must end at
                // \r\n.
                Assert.Equal(Encoding.ASCII.GetBytes("12345"), usb.read(5));
                Assert.Equal("HELLO", usb.read());
                usb.setnewline("\r\n");
                Assert.Equal("WORLD", usb.read());
            }
        }

        [Fact]
        public void Read_FailsOnSilenceAndOnAClosedLine()
        {
            using (FakeReader reader = new FakeReader())
            {
                USBInterface usb = reader.Open();
                Assert.Equal("Reading from device failed!",
                    Assert.Throws<InvalidOperationException>(() => usb.read()).Message);
                // After the fake closes its end, read(1) is expected to throw
                // ObjectDisposedException rather than return an empty result.
                reader.HangUp();
                Assert.Throws<ObjectDisposedException>(() => usb.read(1));
            }
        }

        [Fact]
        public void CloseConnection_TwiceIsFineAndLaterCallsFail()
        {
            using (FakeReader reader = new FakeReader())
            {
                USBInterface usb = reader.Open();
                // A second CloseConnection must not throw, while any send after closing must throw
                // ObjectDisposedException.
                usb.CloseConnection();
                usb.CloseConnection();
                Assert.Throws<ObjectDisposedException>(() => usb.send("RDT"));
            }
        }
    }
}
