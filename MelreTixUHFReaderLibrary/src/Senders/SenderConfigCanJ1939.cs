/*
 * Holds the master and device addresses, PCAN channel and bit rate. SenderFactory passes them to
 * SenderCanJ1939, where DeviceAddress becomes ECUAddress. SenderType tells the factory which
 * config class to cast to.
 */
using ZentaVan.Library.Senders.CanJ1939;

namespace ZentaVan.Library.Senders
{
    public class SenderConfigCanJ1939 : ISenderConfig
    {
        public SenderType SenderType => SenderType.CanJ1939;
        public byte MasterAddress { get; }
        public byte DeviceAddress { get; }
        public SenderCanJ1939Channel Channel { get; private set; } = SenderCanJ1939Channel.USBBUS1;
        public SenderCanJ1939Baudrate BaudRate { get; private set; } = SenderCanJ1939Baudrate.BAUD_250K;
        public SenderConfigCanJ1939(byte masterAddress, byte deviceAddress, SenderCanJ1939Channel channel, SenderCanJ1939Baudrate baudRate)
        {
            MasterAddress = masterAddress;
            DeviceAddress = deviceAddress;
            Channel = channel;
            BaudRate = baudRate;
        }
    }

}
