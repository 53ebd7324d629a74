/*
 * Holds serial settings. SenderFactory hands the port name, baud rate, data bits, stop bits and
 * parity text to the SenderRs232 constructor, and SenderType selects that branch.
 */
namespace ZentaVan.Library.Senders
{
    public class SenderConfigRs232 : ISenderConfig
    {
        public SenderType SenderType => SenderType.Rs232;
        public byte Address { get; }
        public string ComPort { get; }
        public int BaudRate { get; }
        public int DataBits { get; }
        public int StopBits { get; }
        public string Parity { get; }
        public SenderConfigRs232(byte address, string comPort, int baudRate, int dataBits, int stopBits, string parity)
        {
            Address = address;
            ComPort = comPort;
            BaudRate = baudRate;
            DataBits = dataBits;
            StopBits = stopBits;
            Parity = parity;
        }
    }
}
