using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace LanviRel
{
    #region interaface IDDSerial

    public interface IDDSerial
    {
        string GetComPortList();
        string PortOpen(String comportConfig, string mode);
        void PortClose();
        bool PortIsOpen { get; }
        string ReadGPGGA();
        string ReadGPRMC();
        string PortRead();
        void PortWrite(String toWrite);

        void PortWriteLine(String toWrite);

        string PortReadLine();
    }

    #endregion

    #region Class Implementation
    /// <summary>
    /// Wraps one SerialPort for a string-based caller: errors come back as text or are swallowed,
    /// never thrown. In "GPS" mode a background thread keeps the latest GPGGA and GPRMC sentences.
    /// </summary>
    public class DDSerial : IDDSerial
    {
        public DDSerial()
        {
        }

        /// <summary>
        /// PortClose swallows its own exceptions, so the finalizer cannot throw from it.
        /// </summary>
        ~DDSerial()
        {
            PortClose();      // close port if still open
        }

        #region methods

        /// <summary>
        /// Port names are joined by '|', e.g. "COM1|COM3". With no ports the result is "".
        /// </summary>
        public string GetComPortList()
        {
            string[] ports = SerialPort.GetPortNames();    // get all available com ports

            // convert list to pipe delimited string
            StringBuilder sb = new StringBuilder();
            foreach (string s in ports)
            {
                sb.Append(s + "|");
            }
            string list = sb.ToString();

            return list.TrimEnd('|');                      // return trimmed list
        }

        /// <summary>
        /// Config is "name,baud[,databits,parity,stopbits]", e.g. "COM3,4800,8,n,1". Any failure,
        /// including fewer than two elements, is returned as "Error: ..." rather than thrown.
        /// </summary>
        public string PortOpen(String comportConfig, string mode)
        {
            try
            {
                // already open so return error
                if (mySerialPort.IsOpen)
                    return "Error: Port is already Open";
                
                // parse comma delimited config string
                // split into name,baud,databits,parity,stopbits
                string[] configBits = comportConfig.Split(',');

                // first element is comport name e.g. COM1
                mySerialPort.PortName = configBits[0];

                // second element is comport baud rate: e.g. 9600
                mySerialPort.BaudRate = Convert.ToInt32(configBits[1]);

                // With 2, 3, 4 or more than 5 elements the extra elements are ignored and 8N1 is
                // used.
                if (configBits.Length == 5)     // if param 5 then some comport options are included
                {
                    int dataBits = Convert.ToInt32(configBits[2]);

                    if (dataBits == 7 || dataBits == 8 || dataBits == 9)
                        mySerialPort.DataBits = dataBits;
                    else
                        throw (new ArgumentException("Error: Invalid Databit size: 7,8,9 allowed"));

                    switch (configBits[3].ToLower()) // parity
                    {
                        case "n": mySerialPort.Parity = Parity.None; break;
                        case "e": mySerialPort.Parity = Parity.Even; break;
                        case "o": mySerialPort.Parity = Parity.Odd; break;
                        case "s": mySerialPort.Parity = Parity.Space; break;
                        case "m": mySerialPort.Parity = Parity.Mark; break;
                        default: throw (new ArgumentException("Error: Invalid Parity: n,e,o,s,m allowed"));
                    }

                    int stopBits = Convert.ToInt32(configBits[4]);

                    switch (stopBits)                // stop bits
                    {
                        case 0: mySerialPort.StopBits = StopBits.None; break;
                        case 1: mySerialPort.StopBits = StopBits.One; break;
                        case 2: mySerialPort.StopBits = StopBits.Two; break;
                        default: throw (new ArgumentException("Error: Invalid Databit size: 0,1,2 allowed"));
                    }
                }
                else
                {
                    // config options not included so must be standard 
                    mySerialPort.DataBits = 8;
                    mySerialPort.Parity = Parity.None;
                    mySerialPort.StopBits = StopBits.One;
                }

                // standard settings
                mySerialPort.ReadTimeout = SERIAL_PORT_READ_TIMEOUT;

                mySerialPort.Open();  // finally open the port

                // The mode is compared case-sensitively. Any mode other than "GPS" opens the port
                // without the reader, so ReadGPGGA and ReadGPRMC then give null.
                if(mode == GPS)
                {
                    readThread = new Thread(new ThreadStart(Read));
                    // This is reset before Start so a flag left by an earlier close does not end
                    // the new thread at once.
                    readThreadDone = false; 
                    readThread.Start();
                }             

                return "Port Open"; // return success message
            }
            catch (Exception e)     // return error
            {
                return ("Error: " + e.Message);
            }
        }


        public void PortClose()
        {
            try
            {
                // The reader is stopped before the port is closed. Join can take up to one read
                // timeout (500 ms).
                if (readThread != null && readThread.IsAlive)
                {
                    readThreadDone = true;  // or it would read forever
                    readThread.Join();      // wait for the thread to stop
                }

                if (mySerialPort.IsOpen)
                    mySerialPort.Close();
            }
            catch
            {
            } // ignore errors on close since we are closing anyway
        }

        public bool PortIsOpen { get { return mySerialPort.IsOpen; } }

        /// <summary>
        /// WriteLine also appends SerialPort.NewLine (default "\n"), so "AT" goes out as "AT\r\n".
        /// A closed port or a write error is silently ignored.
        /// </summary>
        public void PortWriteLine(String toWrite)
        {
            try
            {
                if (mySerialPort.IsOpen)
                    mySerialPort.WriteLine(toWrite + '\r');  // add cr, return terminator
            }
            catch
            {
            }
        }

        public void PortWrite(String toWrite) // raw write - assumed data goes out through interface
        {
            try
            {
                if (mySerialPort.IsOpen)
                    mySerialPort.Write(toWrite); 
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives null before any sentence has arrived, and "" after a read until the next sentence
        /// arrives.
        /// </summary>
        public string ReadGPGGA() // return last received GPGGA sentence and clear it
        {
            string data = GPGGA;
            GPGGA = ""; 
            return data;
        }

        public string ReadGPRMC() // return last received GPRMC sentence and clear it
        {
            string data = GPRMC;
            GPRMC = ""; 
            return data;
        }

        /// <summary>
        /// Gives "" for a closed port, an empty buffer or an error alike, so callers cannot tell
        /// these apart.
        /// </summary>
        public string PortRead() // read buffered serial port input till EOF
        {
            try
            {
                if (mySerialPort.IsOpen)
                    if(mySerialPort.BytesToRead > 0)
                        return mySerialPort.ReadExisting();
                    else 
                        return "";
                else
                    return "";
            }
            catch  // return nothing readable from port buffer
            {
                return "";
            }
        }

        /// <summary>
        /// Once any byte is waiting, this can block up to 500 ms for a newline. A timeout returns
        /// "".
        /// </summary>
        public string PortReadLine()  // if used, should be ReadExisting otherwise data may be lost
        {
            try
            {
                if (mySerialPort.IsOpen)
                    if (mySerialPort.BytesToRead > 0) 
                        return mySerialPort.ReadLine();  
                    else 
                        return "";
                else 
                    return "";
            }
            catch
            {
                return "";
            } 
        }

        /// <summary>
        /// Only the newest sentence of each type is kept. ReadLine strips only the "\n", so a CR-LF
        /// terminated sentence keeps its trailing '\r'.
        /// </summary>
        private void Read()
        {
            while (!readThreadDone)
            {
                try
                {
                    string message = mySerialPort.ReadLine();
                    if (message.StartsWith("$GPGGA"))
                    {
                        GPGGA = message;
                    }
                    if (message.StartsWith("$GPRMC"))
                    {
                        GPRMC = message; 
                    }
                }
                catch (TimeoutException) { }
                catch { }
            }
        }
        #endregion

        #region Fields
        const string GPS = "GPS";
        
        const int SERIAL_PORT_READ_TIMEOUT = 500;
        Thread readThread;
        bool readThreadDone;

        string GPGGA;
        string GPRMC;

        SerialPort mySerialPort = new SerialPort();
        #endregion

    }
    #endregion
}
