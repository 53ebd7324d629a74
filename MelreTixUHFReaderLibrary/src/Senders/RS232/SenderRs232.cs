/*
 * Talks to a device over a serial port in a blocking request-reply style. The constructor only
 * stores port settings, and Connect builds and opens a SerialPort from them, then drains stale
 * input. ExecuteCommand writes a command and reads the reply byte by byte until a 0x0D byte
 * arrives. IsConnected is set by Connect and cleared by Disconnect, and ExecuteCommand refuses to
 * run unless it is true and the port is open. Two small helpers map text parity names and numeric
 * stop-bit counts to SerialPort enums, falling back to None and One.
 */
using System.IO.Ports;
using ZentaVan.Library.Senders;

namespace ZentaVan.Library.Senders.RS232
{
    public class SenderRs232 : ISender
    {
        private readonly string _comPort;
        private readonly int _baudRate;
        private readonly int _dataBits;
        private readonly int _stopBits;
        private readonly string _parity;
        private SerialPort? _serialPort;

        // Implementazione degli eventi
        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        public event EventHandler<BytesReceivedEventArgs>? BytesReceived;


        // Implementazione della proprietà della parte interna non visibile all'esterno
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Only stores settings; nothing is validated or opened until Connect, so a bad port name
        /// or baud rate shows up there as a false return.
        /// </summary>
        public SenderRs232(string comPort, int baudRate, int dataBits, int stopBits, string parity)
        {
            _comPort = comPort;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _parity = parity;
        }

        public ExecuteCommandResult ExecuteCommand(ISenderCommandData data)
        {
            // Checks both the flag and the port itself, so a port closed outside Disconnect still
            // yields the -91 result rather than an exception from Write.
            if (!IsConnected || _serialPort == null || !_serialPort.IsOpen)
            {
                return new ExecuteCommandResult 
                {
                    Success = false, 
                    MessageCode = -91, 
                    Message = "Unconnected" };
            }

            try
            {
                // DTR and RTS are raised before every write, not just once at Connect.
                _serialPort.DtrEnable = true;
                _serialPort.RtsEnable = true;
                _serialPort.Write(data.Data, 0, data.Data.Length);
                
                List<byte> rawData = [];
                byte c;
                // Reads one byte at a time and keeps the terminator, so a reply of 0x41 0x0D
                // returns both bytes. If no byte arrives for 2000 ms, ReadByte throws
                // TimeoutException, which becomes the -99 result below.
                do
                {
                    c = (byte)_serialPort.ReadByte();
                    rawData.Add(c);
                } while (c != 0xD);

                byte[] finalData = rawData.ToArray();

                return new ExecuteCommandResult { Success = true, Data = finalData };

            }
            catch (Exception ex)
            {
                return new ExecuteCommandResult { Success = false, MessageCode = -99, Message = $"Error: {ex.Message}" };
            }
        }

        /// <summary>
        /// XORs all bytes together, then adds one if the result equals 0x01, 0x0D or 0x04, so the
        /// checksum never takes those values. Example: {0x05, 0x08} XORs to 0x0D and is returned as
        /// 0x0E.
        /// </summary>
        private byte CalculateBCC(byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentException("Data cannot be null or empty.");

            byte bcc = data[0];

            for (int i = 1; i < data.Length; i++)
                bcc ^= data[i];

            if (bcc == 0x01 || bcc == 0x0D || bcc == 0x04)
                bcc++;

            return bcc;
        }


        // Implementazione del metodo Connect
        public bool Connect()
        {
            try
            {
                // Calling Connect on a port that is already open reuses it rather than opening a
                // second handle.
                if (_serialPort != null && _serialPort.IsOpen)
                    return true;

                _serialPort = new SerialPort
                {
                    PortName = _comPort,
                    BaudRate = _baudRate,
                    DataBits = _dataBits,
                    StopBits = ParseStopBits(_stopBits),
                    Parity = ParseParity(_parity),
                    ReadTimeout = 2000,
                    WriteTimeout = 2000
                };

                // After opening, the code waits for the output buffer to empty and throws away any
                // input the device already sent, repeating this around a 100 ms pause, so the
                // first ExecuteCommand reads only its own reply.
                _serialPort.Open();
                while (_serialPort.BytesToWrite > 0) { } ;
                while (_serialPort.BytesToRead > 0) { _serialPort.DiscardInBuffer(); } ; // scarta ciò che il dispositivo ha già mandato
                while (_serialPort.BytesToWrite > 0) { } ;
                while (_serialPort.BytesToRead > 0) { _serialPort.DiscardInBuffer(); } ; // scarta ciò che il dispositivo ha già mandato
                System.Threading.Thread.Sleep(100);
                while (_serialPort.BytesToWrite > 0) { } ;
                while (_serialPort.BytesToRead > 0) { _serialPort.DiscardInBuffer(); } ; // scarta ciò che il dispositivo ha già mandato

                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                IsConnected = _serialPort.IsOpen;
                return IsConnected;


            }
            catch (Exception ex)
            {
                // Any failure in building or opening the port, such as a missing port name, is
                // reported as false; the error is only written to the console.
                IsConnected = false;
                Console.WriteLine($"[RS232 Connect] Error: {ex.Message}");
                return false;
            }
        }

        // Implementazione del metodo Disconnect
        public bool Disconnect()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                // The flag is cleared even when the port was never opened, so calling Disconnect
                // twice still returns true.
                IsConnected = false;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RS232 Disconnect] Error: {ex.Message}");
                return false;
            }
        }

        private static Parity ParseParity(string? parity)
        {
            // Matching ignores case, so "even" becomes Parity.Even; null or an unknown name such
            // as "X" falls back to Parity.None.
            return parity?.ToUpper() switch
            {
                "NONE" => Parity.None,
                "ODD" => Parity.Odd,
                "EVEN" => Parity.Even,
                "MARK" => Parity.Mark,
                "SPACE" => Parity.Space,
                _ => Parity.None
            };
        }

        private static StopBits ParseStopBits(int stopBits)
        {
            // Only 1 and 2 are recognised; any other count, including 0, maps to StopBits.One.
            return stopBits switch
            {
                1 => StopBits.One,
                2 => StopBits.Two,
                _ => StopBits.One,
            };
        }
    }

}
