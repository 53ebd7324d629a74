/*
 * Holds the device id, IP address and port that SenderFactory passes, with an optional logger, to
 * SenderTcp.
 */
namespace ZentaVan.Library.Senders
{
    public class SenderConfigTcp : ISenderConfig
    {
        public SenderType SenderType => SenderType.Tcp;
        public int DeviceId { get; }
        public string IpAddress { get; }
        public int Port { get; }
        public SenderConfigTcp(int deviceId, string ipAddress, int port)
        {
            DeviceId = deviceId;
            IpAddress = ipAddress;
            Port = port;
        }
    }
}
