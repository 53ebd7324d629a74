// STAND-IN for PEAK's PCAN-Basic driver API (Peak.Can.Basic.BackwardCompatibility).
// The real driver talks to a PEAK CAN adapter; none is available here and no registry serves the API.
// This stand-in carries CAN frames to and from a bus peer (the reader stand-in, stubs/ReaderSimulator)
// over UDP on loopback. Datagram: ID (uint32, little-endian), LEN (1 byte), DATA (8 bytes) = 13 bytes.
// The peer's port comes from the environment variable PCANBASIC_STUB_PORT (default 47939).
// Only the members that SenderCanJ1939 calls are here.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Peak.Can.Basic.BackwardCompatibility
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_UNKNOWN = 0x10000,
    }

    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00,
        PCAN_MESSAGE_EXTENDED = 0x02,
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
        public uint millis;
        public ushort millis_overflow;
        public ushort micros;
    }

    public static class PCANBasic
    {
        public const string PortVariable = "PCANBASIC_STUB_PORT";
        public const int DefaultPort = 47939;
        public const int DatagramLength = 13;

        static readonly ConcurrentDictionary<ushort, UdpClient> _channels = new();

        static int PeerPort =>
            int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var port) ? port : DefaultPort;

        /// <summary>Opens the channel; the bit rate (any enum, e.g. the sender's own) is not used on loopback.</summary>
        public static TPCANStatus Initialize(ushort channel, Enum baudRate)
        {
            if (_channels.ContainsKey(channel))
                return TPCANStatus.PCAN_ERROR_UNKNOWN;
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Connect(IPAddress.Loopback, PeerPort);
            return _channels.TryAdd(channel, udp) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_UNKNOWN;
        }

        public static TPCANStatus Uninitialize(ushort channel)
        {
            if (!_channels.TryRemove(channel, out var udp))
                return TPCANStatus.PCAN_ERROR_UNKNOWN;
            udp.Dispose();
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Write(ushort channel, ref TPCANMsg msg)
        {
            if (!_channels.TryGetValue(channel, out var udp))
                return TPCANStatus.PCAN_ERROR_UNKNOWN;
            var datagram = new byte[DatagramLength];
            BitConverter.GetBytes(msg.ID).CopyTo(datagram, 0);
            datagram[4] = msg.LEN;
            Array.Copy(msg.DATA, 0, datagram, 5, Math.Min(8, msg.DATA.Length));
            try
            {
                udp.Send(datagram, datagram.Length);
                return TPCANStatus.PCAN_ERROR_OK;
            }
            catch (SocketException)
            {
                return TPCANStatus.PCAN_ERROR_UNKNOWN;
            }
        }

        public static TPCANStatus Read(ushort channel, out TPCANMsg msg, out TPCANTimestamp timestamp)
        {
            msg = new TPCANMsg { DATA = new byte[8] };
            timestamp = new TPCANTimestamp();
            if (!_channels.TryGetValue(channel, out var udp))
                return TPCANStatus.PCAN_ERROR_UNKNOWN;
            try
            {
                while (udp.Available > 0)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var datagram = udp.Receive(ref remote);
                    if (datagram.Length != DatagramLength)
                        continue;
                    msg.ID = BitConverter.ToUInt32(datagram, 0);
                    msg.LEN = Math.Min(datagram[4], (byte)8);
                    msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
                    Array.Copy(datagram, 5, msg.DATA, 0, 8);
                    long ms = Environment.TickCount64;
                    timestamp.millis = (uint)ms;
                    return TPCANStatus.PCAN_ERROR_OK;
                }
            }
            catch (SocketException)
            {
                // il peer non c'è (ICMP port unreachable): coda vuota
            }
            return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
        }
    }
}
