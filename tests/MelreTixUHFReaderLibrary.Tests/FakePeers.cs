using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelreTixUHFReaderLibrary.Tests;

/// <summary>
/// A reader that answers each command with the frames a test gives it, to reach the error paths
/// that the reader stand-in never takes (wrong framing, wrong length, out-of-order TUS chunks).
/// </summary>
sealed class FakeTcpReader : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <param name="answer">command packet received → raw bytes to send back</param>
    public FakeTcpReader(Func<byte[], IEnumerable<byte[]>> answer)
    {
        _listener.Start();
        // Only one connection is ever accepted; after that client closes, the task ends and later
        // connects get no answers.
        _ = Task.Run(async () =>
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var received = new List<byte>();
            var buffer = new byte[4096];
            int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
            {
                received.AddRange(buffer.Take(n));
                int cr;
                while ((cr = received.IndexOf(0x0D)) >= 0)
                {
                    // SOH a a STX hex... ETX CRC CR: il pacchetto è il payload ASCII hex
                    var hex = Encoding.ASCII.GetString(received.ToArray(), 4, cr - 6);
                    received.RemoveRange(0, cr + 1);
                    foreach (var frame in answer(Convert.FromHexString(hex)))
                        await stream.WriteAsync(frame);
                }
            }
        });
    }

    /// <summary>SOH addr STX hex ETX CRC CR, as the reader frames a packet.</summary>
    public static byte[] Frame(byte[] packet, bool badCrc = false, string? hex = null)
    {
        var frame = new List<byte> { 0x01 };
        // The address is always 01.
        frame.AddRange(Encoding.ASCII.GetBytes("01"));
        frame.Add(0x02);
        // A test can pass its own hex text here to send a payload that is not valid hex.
        frame.AddRange(Encoding.ASCII.GetBytes(hex ?? Convert.ToHexString(packet)));
        frame.Add(0x03);
        byte crc = frame.Aggregate((byte)0, (c, b) => (byte)(c ^ b));
        // This is the same bump the reader applies, so a CR only ever ends a frame; a XOR of 0x0D
        // is sent as 0x0E.
        if (crc == 0x01 || crc == 0x04 || crc == 0x0D) crc++;
        // Flipping bit 5 always gives a CRC that differs from the correct one.
        frame.Add(badCrc ? (byte)(crc ^ 0x20) : crc);
        frame.Add(0x0D);
        return frame.ToArray();
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>
/// A CAN bus peer on the PCAN-Basic stand-in's UDP port that answers each single-frame command
/// with the PF 0xEF frames a test gives it (each one at most 8 bytes), 100 ms apart.
/// </summary>
sealed class FakeCanPeer : IDisposable
{
    readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public FakeCanPeer(byte ecu, Func<byte[], IEnumerable<byte[]>> answer)
    {
        _ = Task.Run(async () =>
        {
            // This loop only ends when Dispose closes the socket and ReceiveAsync throws; that
            // exception goes unobserved.
            while (true)
            {
                var rx = await _udp.ReceiveAsync();
                byte master = rx.Buffer[0];
                // Byte 0 is the low byte of the sender's identifier and is used as the master's
                // address. Byte 4 is the data length, and the data starts at byte 5.
                var command = rx.Buffer.Skip(5).Take(rx.Buffer[4]).ToArray();
                foreach (var data in answer(command))
                {
                    // Priority 7, PF 0xEF, addressed to the master, from ecu. For example, master
                    // 0x01 and ecu 0x80 give 0x1CEF0180.
                    uint id = (7u << 26) | (0xEFu << 16) | ((uint)master << 8) | ecu;
                    // The datagram is 4 identifier bytes, 1 length byte and 8 data bytes. An
                    // answer longer than 8 bytes throws in CopyTo and stops the peer.
                    var datagram = new byte[13];
                    BitConverter.GetBytes(id).CopyTo(datagram, 0);
                    datagram[4] = (byte)data.Length;
                    data.CopyTo(datagram, 5);
                    await _udp.SendAsync(datagram, rx.RemoteEndPoint);
                    await Task.Delay(100);
                }
            }
        });
    }

    public void Dispose() => _udp.Dispose();
}
