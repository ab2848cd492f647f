/*
 * Tests the DDSerial library against a virtual serial line instead of real hardware. The
 * constructor starts socat, which links two raw pseudo-terminals under a fresh temp directory. It
 * waits for the device link to appear and opens that side at 9600 baud with a 3-second read
 * timeout, while the library opens the other side by its path. xUnit builds a new instance for
 * each test, so no pty pair, temp directory or library object is shared between tests, and Dispose
 * tears them down. Data crosses the link asynchronously, so Poll retries library reads and
 * DeviceRead blocks until the full count of characters has arrived.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using LanviRel;
using Xunit;

namespace Tests
{
    // Each test gets a pseudo-terminal pair from socat: the library opens one end by its path, the test holds the other.
    public class DDSerialTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("ddserial").FullName;
        private readonly Process socat;
        private readonly SerialPort device;
        private readonly IDDSerial serial = new DDSerial();
        private string Port { get { return Path.Combine(dir, "port"); } }

        public DDSerialTests()
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={dir}/device");
            // Waits up to 100 × 50 ms (5 s) for socat to create the device link; if the link never
            // appears, the Open call below fails.
            for (int i = 0; i < 100 && !File.Exists(dir + "/device"); i++) Thread.Sleep(50);
            device = new SerialPort(dir + "/device", 9600) { ReadTimeout = 3000 };
            device.Open();
        }

        public void Dispose()
        {
            serial.PortClose();
            device.Close();
            socat.Kill();
            Directory.Delete(dir, true);
        }

        private static string Poll(Func<string> read)
        {
            string text = read();
            // Retries up to 60 more times, 50 ms apart (about 3 s), while the result is null or
            // empty, and returns the last result even if it is still empty, so a failing assert
            // shows the empty value instead of hanging.
            for (int i = 0; i < 60 && string.IsNullOrEmpty(text); i++, Thread.Sleep(50)) text = read();
            return text;
        }

        private string DeviceRead(int count)
        {
            char[] buffer = new char[count];
            int read = 0;
            while (read < count) read += device.Read(buffer, read, count - read);
            return new string(buffer);
        }

        [Fact]
        public void GetComPortListJoinsThePortNamesWithPipes()
        {
            Assert.Equal(string.Join("|", SerialPort.GetPortNames()), serial.GetComPortList());
        }

        [Fact]
        public void PortOpenTakesNameAndBaudWithOrWithoutOptions()
        {
            // The second argument is the mode: empty selects plain reads and "GPS" selects the
            // sentence reader used in the GPS tests.
            Assert.Equal("Port Open", serial.PortOpen(Port + ",9600", ""));
            Assert.True(serial.PortIsOpen);
            serial.PortClose();
            Assert.Equal("Port Open", serial.PortOpen(Port + ",19200,8,n,1", ""));
            Assert.True(serial.PortIsOpen);
        }

        [Fact]
        public void PortOpenRejectsBadConfigsAndASecondOpen()
        {
            // An empty config, 6 data bits and parity "x" must each be rejected with an "Error:"
            // prefix and leave the port closed.
            foreach (string config in new[] { "", Port + ",9600,6,n,1", Port + ",9600,8,x,1" })
            {
                Assert.StartsWith("Error:", serial.PortOpen(config, ""));
                Assert.False(serial.PortIsOpen);
            }
            serial.PortOpen(Port + ",9600", "");
            Assert.Equal("Error: Port is already Open", serial.PortOpen(Port + ",9600", ""));
        }

        [Fact]
        public void PortWriteSendsRawTextAndPortWriteLineEndsItWithCrLf()
        {
            serial.PortOpen(Port + ",9600", "");
            serial.PortWrite("raw");
            Assert.Equal("raw", DeviceRead(3));
            serial.PortWriteLine("line");
            Assert.Equal("line\r\n", DeviceRead(6));
        }

        [Fact]
        public void PortReadAndPortReadLineReturnWhatTheDeviceSent()
        {
            // Reading before any open returns an empty string, not an error.
            Assert.Equal("", serial.PortRead());
            serial.PortOpen(Port + ",9600", "");
            Assert.Equal("", serial.PortRead());
            Assert.Equal("", serial.PortReadLine());
            device.Write("hello");
            Assert.Equal("hello", Poll(serial.PortRead));
            device.Write("first\nsecond\n");
            // The newline is dropped; "second" is read without Poll because it arrived in the same
            // write as "first".
            Assert.Equal("first", Poll(serial.PortReadLine));
            Assert.Equal("second", serial.PortReadLine());
        }

        [Fact]
        public void GpsModeKeepsTheLatestGpggaAndGprmc()
        {
            Assert.Equal("Port Open", serial.PortOpen(Port + ",4800", "GPS"));
            // $GPGSV is ignored and $GPGGA,3 replaces $GPGGA,1; $GPRMC is written last, so once
            // Poll sees it, the latest $GPGGA has also arrived.
            device.Write("$GPGGA,1\n$GPGSV,2\n$GPGGA,3\n$GPRMC,4\n");
            Assert.Equal("$GPRMC,4", Poll(serial.ReadGPRMC));
            Assert.Equal("$GPGGA,3", serial.ReadGPGGA());
            // Each read consumes the stored sentence, so a repeat read returns empty.
            Assert.Equal("", serial.ReadGPGGA());
            Assert.Equal("", serial.ReadGPRMC());
        }

        [Fact]
        public void PortCloseClosesThePortAndEndsTheGpsReader()
        {
            serial.PortOpen(Port + ",4800", "GPS");
            // PortClose runs on its own thread with a 5-second Join, so if stopping the GPS reader
            // blocks, the test fails instead of hanging the whole run.
            Thread closer = new Thread(serial.PortClose);
            closer.Start();
            Assert.True(closer.Join(5000));
            Assert.False(serial.PortIsOpen);
        }
    }
}
