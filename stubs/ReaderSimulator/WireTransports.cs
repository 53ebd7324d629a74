// STAND-IN for the MelreTix UHF reader device: its TCP port, its serial line (one end of a socat pty
// pair) and its HTTP OTA endpoint. TCP and serial carry the same frames:
//   SOH(01) addr(2 ASCII hex) STX(02) packet-as-ASCII-hex ETX(03) CRC CR(0D)
//   CRC = XOR of SOH..ETX, plus one when it is 01, 04 or 0D (so a CR never appears before the end).
// Frames for another address or with a bad CRC are ignored (no answer). Listens on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace ReaderSimulator;

static class Wire
{
    public static byte Crc(ReadOnlySpan<byte> bytes)
    {
        byte crc = 0;
        foreach (var b in bytes) crc ^= b;
        return crc is 0x01 or 0x04 or 0x0D ? (byte)(crc + 1) : crc;
    }

    public static byte[] Wrap(byte address, byte[] packet)
    {
        byte[] f = [0x01, .. Encoding.ASCII.GetBytes(address.ToString("X2")), 0x02,
                    .. Encoding.ASCII.GetBytes(Convert.ToHexString(packet)), 0x03];
        return [.. f, Crc(f), 0x0D];
    }

    /// <summary>Takes the complete frames out of buf; returns the packets addressed to address.</summary>
    public static List<byte[]> Unwrap(List<byte> buf, byte address)
    {
        var packets = new List<byte[]>();
        while (true)
        {
            int soh = buf.IndexOf(0x01);
            if (soh < 0) { buf.Clear(); break; }
            int cr = buf.IndexOf(0x0D, soh);
            if (cr < 0) { buf.RemoveRange(0, soh); break; }
            var f = buf.GetRange(soh, cr - soh + 1).ToArray();
            buf.RemoveRange(0, cr + 1);
            try
            {
                if (f.Length < 7 || f[3] != 0x02 || f[^3] != 0x03 || Crc(f.AsSpan(0, f.Length - 2)) != f[^2]) continue;
                if (Convert.ToByte(Encoding.ASCII.GetString(f, 1, 2), 16) != address) continue;
                packets.Add(Convert.FromHexString(Encoding.ASCII.GetString(f, 4, f.Length - 7)));
            }
            catch (FormatException) { }
        }
        return packets;
    }
}

sealed class TcpServer : IDisposable
{
    readonly Simulator _sim;
    readonly byte _address;
    readonly TcpListener _listener;
    readonly List<TcpClient> _clients = new();
    public int Port { get; }

    public TcpServer(Simulator sim, int port, byte address)
    {
        _sim = sim;
        _address = address;
        _listener = new TcpListener(IPAddress.Loopback, port < 0 ? 0 : port);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "sim-tcp" }.Start();
    }

    void AcceptLoop()
    {
        while (true)
        {
            TcpClient c;
            try { c = _listener.AcceptTcpClient(); }
            catch (Exception) { return; } // listener stopped
            c.NoDelay = true;
            lock (_clients) _clients.Add(c);
            _sim.Log($"[tcp] client connected from {c.Client.RemoteEndPoint}");
            new Thread(() => ClientLoop(c)) { IsBackground = true, Name = "sim-tcp-client" }.Start();
        }
    }

    void ClientLoop(TcpClient c)
    {
        var buf = new List<byte>();
        var chunk = new byte[4096];
        try
        {
            var stream = c.GetStream();
            int n;
            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buf.AddRange(chunk.AsSpan(0, n).ToArray());
                foreach (var packet in Wire.Unwrap(buf, _address))
                    Send(c, Wire.Wrap(_address, _sim.Serve(packet, "tcp")));
            }
        }
        catch (Exception) { }
        lock (_clients) _clients.Remove(c);
        c.Close();
        _sim.Log("[tcp] client gone");
    }

    static void Send(TcpClient c, byte[] frame) { try { lock (c) c.GetStream().Write(frame); } catch (Exception) { } }

    /// <summary>Sends an unasked packet (real-time tag) to every connected client.</summary>
    public void Broadcast(byte[] packet)
    {
        var frame = Wire.Wrap(_address, packet);
        TcpClient[] all;
        lock (_clients) all = _clients.ToArray();
        foreach (var c in all) Send(c, frame);
    }

    public void DropClients()
    {
        TcpClient[] all;
        lock (_clients) { all = _clients.ToArray(); _clients.Clear(); }
        foreach (var c in all)
        {
            try { c.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            c.Close();
        }
        _sim.Log($"[tcp] dropped {all.Length} client(s)");
    }

    public void Dispose() { _listener.Stop(); DropClients(); }
}

/// <summary>The reader's serial line: its end of a socat pty pair, read with poll() so Dispose does not hang.</summary>
sealed class SerialLine : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int Fd; public short Events, Revents; }

    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, nuint nfds, int timeout);
    [DllImport("libc")] static extern int close(int fd);

    const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
    readonly Simulator _sim;
    readonly byte _address;
    readonly int _fd;
    readonly Thread _thread;
    volatile bool _running = true;

    public SerialLine(Simulator sim, string path, byte address)
    {
        _sim = sim;
        _address = address;
        _fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
        if (_fd < 0) throw new IOException($"cannot open {path} (errno {Marshal.GetLastPInvokeError()})");
        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "sim-serial" };
        _thread.Start();
    }

    void ReadLoop()
    {
        var buf = new List<byte>();
        var chunk = new byte[1024];
        var fds = new[] { new PollFd { Fd = _fd, Events = 1 /* POLLIN */ } };
        while (_running)
        {
            fds[0].Revents = 0;
            if (poll(fds, 1, 200) <= 0) continue;
            nint n = read(_fd, chunk, chunk.Length);
            if (n <= 0) { Thread.Sleep(50); continue; } // EAGAIN, or the other end not there (EIO)
            buf.AddRange(chunk.AsSpan(0, (int)n).ToArray());
            foreach (var packet in Wire.Unwrap(buf, _address))
                Write(Wire.Wrap(_address, _sim.Serve(packet, "serial")));
        }
    }

    void Write(byte[] data)
    {
        int off = 0;
        for (int tries = 0; off < data.Length && tries < 200; tries++)
        {
            var rest = data[off..];
            nint n = write(_fd, rest, rest.Length);
            if (n > 0) off += (int)n; else Thread.Sleep(5);
        }
    }

    public void Dispose() { _running = false; _thread.Join(2000); close(_fd); }
}

/// <summary>POST /ota_update_app: the body is the new firmware image.</summary>
sealed class HttpOta : IDisposable
{
    readonly Simulator _sim;
    readonly HttpListener _listener = new();

    public HttpOta(Simulator sim, int port)
    {
        _sim = sim;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        new Thread(Loop) { IsBackground = true, Name = "sim-http" }.Start();
    }

    void Loop()
    {
        while (_listener.IsListening)
        {
            try
            {
                var ctx = _listener.GetContext();
                var req = ctx.Request;
                ctx.Response.StatusCode = req.HttpMethod == "POST" && req.Url?.AbsolutePath == "/ota_update_app" ? 200 : 404;
                using var body = new MemoryStream();
                req.InputStream.CopyTo(body);
                if (ctx.Response.StatusCode == 200) _sim.StoreFirmware(body.ToArray(), "http");
                else _sim.Log($"[http] {req.HttpMethod} {req.Url?.AbsolutePath} -> 404");
                ctx.Response.Close();
            }
            catch (Exception ex) when (_listener.IsListening) { _sim.Log("[http] error: " + ex.Message); }
            catch (Exception) { return; } // stopped
        }
    }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch (Exception) { } }
}
