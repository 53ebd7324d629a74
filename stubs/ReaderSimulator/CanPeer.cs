// STAND-IN for the MelreTix UHF reader device: its CAN J1939 side, on the UDP "bus" of the PCAN-Basic
// stand-in (stubs/PCANBasic). Datagram = ID (uint32 LE) + LEN (1) + DATA (8) = 13 bytes; it answers to
// the endpoint it last heard from. 29-bit id = priority<<26 | PF<<16 | PS<<8 | SA. No wrap on CAN:
// raw packets [len lo][len hi][cmd][params].
//   in : single frame PF 0xEF (PS = ECU), or RTS/CTS/DT/ACK (RTS on PF 0xEC; DT on PF 0xEB)
//   out: <= 8 bytes one PF 0xEF frame; <= CanTusThreshold bytes RTS/CTS/DT(0xEB)/ACK, each DT frame 8 bytes
//        with the last one padded with 0xFF as J1939 has it (the total length is in the RTS); longer a TUS
//        stream (trigger [06 00][cmd][01][chunks hi][chunks lo], then [len][len][02][cmd][idx hi][idx lo]
//        [<= 2 data bytes] from index 1, end index 0xFFFF); real-time tags broadcast (PF 0xFF or BAM).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ReaderSimulator;

sealed class CanPeer : IDisposable
{
    const byte PF_CM = 0xEC, PF_DT = 0xEB, PF_P2P = 0xEF, PF_BROADCAST = 0xFF, GLOBAL = 0xFF;
    const byte RTS = 0x10, CTS = 0x11, ACK = 0x13, BAM = 0x20, ABORT = 0xFF;

    readonly Simulator _sim;
    readonly SimulatorOptions _opt;
    readonly byte _ecu;
    readonly UdpClient _udp;
    readonly BlockingCollection<(byte master, byte[] packet)> _commands = new();
    readonly BlockingCollection<byte[]> _control = new(); // CTS / ACK / abort from the master
    readonly object _transfer = new();                    // one outgoing transfer at a time
    readonly CancellationTokenSource _stop = new();
    IPEndPoint? _peer;

    List<byte>? _rx; // transfer from the master in progress
    int _rxTotal, _rxPackets, _rxNext;
    byte[] _rxPgn = [0, PF_P2P, 0];
    long _rxStarted;

    public int Port { get; }

    public CanPeer(Simulator sim, SimulatorOptions opt)
    {
        _sim = sim;
        _opt = opt;
        _ecu = opt.CanEcuAddress;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, opt.CanPort < 0 ? 0 : opt.CanPort));
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        new Thread(ReceiveLoop) { IsBackground = true, Name = "sim-can-rx" }.Start();
        new Thread(WorkLoop) { IsBackground = true, Name = "sim-can-work" }.Start();
    }

    static uint Id(byte priority, byte pf, byte ps, byte sa) => (uint)(priority << 26 | pf << 16 | ps << 8 | sa);

    /// <param name="fullFrame">LEN 8 whatever the data: the bytes after it are the 0xFF padding (TP data frames)</param>
    void SendFrame(uint id, ReadOnlySpan<byte> data, bool fullFrame = false)
    {
        var dg = new byte[13];
        BitConverter.GetBytes(id).CopyTo(dg, 0); // little-endian, as the PCAN-Basic stand-in reads it
        dg[4] = fullFrame ? (byte)8 : (byte)data.Length;
        dg.AsSpan(5).Fill(0xFF);
        data.CopyTo(dg.AsSpan(5));
        var peer = _peer;
        if (peer == null) return;
        try { lock (_udp) _udp.Send(dg, dg.Length, peer); } catch (Exception) { }
    }

    void ReceiveLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            byte[] dg;
            var from = new IPEndPoint(IPAddress.Any, 0);
            try { dg = _udp.Receive(ref from); }
            catch (SocketException) { continue; }      // e.g. ICMP unreachable from a closed peer
            catch (ObjectDisposedException) { return; }
            if (dg.Length != 13) continue;
            _peer = from;
            uint id = BitConverter.ToUInt32(dg, 0);
            byte pf = (byte)(id >> 16), ps = (byte)(id >> 8), sa = (byte)id;
            var data = dg.AsSpan(5, Math.Min((int)dg[4], 8)).ToArray();
            if (ps != _ecu || data.Length == 0) continue;
            if (pf == PF_P2P) _commands.Add((sa, data));
            else if (pf is PF_CM or PF_DT) OnTransport(pf, sa, data);
        }
    }

    void OnTransport(byte pf, byte master, byte[] data)
    {
        if (_rx != null && Environment.TickCount64 - _rxStarted > 5000) _rx = null; // stale transfer
        if (pf == PF_DT && _rx != null && data[0] == _rxNext)
        {
            _rx.AddRange(data.Skip(1));
            if (++_rxNext <= _rxPackets) return;
            SendFrame(Id(7, PF_CM, master, _ecu), [ACK, (byte)_rxTotal, (byte)(_rxTotal >> 8), (byte)_rxPackets, 0xFF, .. _rxPgn]);
            var packet = _rx.Take(_rxTotal).ToArray();
            _rx = null;
            _commands.Add((master, packet));
        }
        else if (pf == PF_CM && data[0] == RTS && data.Length >= 8)
        {
            (_rxTotal, _rxPackets, _rxPgn, _rx, _rxNext) = (data[1] | data[2] << 8, data[3], data[5..8], new List<byte>(), 1);
            _rxStarted = Environment.TickCount64;
            SendFrame(Id(7, PF_CM, master, _ecu), [CTS, (byte)_rxPackets, 1, 0xFF, 0xFF, .. _rxPgn]);
        }
        else if (pf == PF_CM && data[0] is CTS or ACK or ABORT) _control.Add(data);
    }

    void WorkLoop()
    {
        try
        {
            foreach (var (master, packet) in _commands.GetConsumingEnumerable(_stop.Token))
            {
                var resp = _sim.Serve(packet, "can");
                lock (_transfer) Reply(master, resp);
            }
        }
        catch (OperationCanceledException) { }
    }

    void Reply(byte master, byte[] resp)
    {
        uint p2p = Id(6, PF_P2P, master, _ecu);
        if (resp.Length <= 8) { SendFrame(p2p, resp); return; }
        if (resp.Length <= _opt.CanTusThreshold && resp.Length <= 1785) { SendRts(master, resp); return; }

        // TUS stream: trigger, pause, chunks carrying the whole response packet, end chunk
        int chunks = (resp.Length + 1) / 2;
        SendFrame(p2p, [0x06, 0x00, resp[2], 0x01, (byte)(chunks >> 8), (byte)chunks]);
        Thread.Sleep(_opt.CanTusPauseMs);
        for (int i = 1; i <= chunks; i++)
        {
            var d = resp.AsSpan((i - 1) * 2, Math.Min(2, resp.Length - (i - 1) * 2));
            SendFrame(p2p, [(byte)(4 + d.Length), 0x00, 0x02, resp[2], (byte)(i >> 8), (byte)i, .. d]);
            if (i % 20 == 0) Thread.Sleep(1);
        }
        SendFrame(p2p, [0x04, 0x00, 0x02, resp[2], 0xFF, 0xFF]);
        _sim.Log($"[can] TUS: {resp.Length} bytes in {chunks} chunks");
    }

    void SendRts(byte master, byte[] resp)
    {
        int packets = (resp.Length + 6) / 7;
        while (_control.TryTake(out _)) { }
        SendFrame(Id(7, PF_CM, master, _ecu),
            [RTS, (byte)resp.Length, (byte)(resp.Length >> 8), (byte)packets, (byte)packets, 0x00, PF_P2P, 0x00]);
        if (!WaitControl(CTS, 3000)) { _sim.Log("[can] no CTS from the master: answer dropped"); return; }
        for (int seq = 1; seq <= packets; seq++)
        {
            var d = resp.AsSpan((seq - 1) * 7, Math.Min(7, resp.Length - (seq - 1) * 7));
            SendFrame(Id(7, PF_DT, master, _ecu), [(byte)seq, .. d], fullFrame: true);
            if (seq % 20 == 0) Thread.Sleep(1);
        }
        // the master handles about one frame every 50 ms
        if (!WaitControl(ACK, 3000 + packets * 60)) _sim.Log("[can] no ACK from the master");
    }

    bool WaitControl(byte kind, int timeoutMs)
    {
        long end = Environment.TickCount64 + timeoutMs;
        try
        {
            while (_control.TryTake(out var c, (int)Math.Max(0, end - Environment.TickCount64), _stop.Token))
            {
                if (c[0] == kind) return true;
                if (c[0] == ABORT) return false;
            }
        }
        catch (OperationCanceledException) { }
        return false;
    }

    /// <summary>Real-time tag frame to everyone on the bus: PF 0xFF frame, or BAM when longer than 8 bytes.</summary>
    public void Broadcast(byte[] packet)
    {
        if (_peer == null) return;
        lock (_transfer)
        {
            if (packet.Length <= 8) { SendFrame(Id(6, PF_BROADCAST, GLOBAL, _ecu), packet); return; }
            int packets = (packet.Length + 6) / 7;
            SendFrame(Id(7, PF_CM, GLOBAL, _ecu),
                [BAM, (byte)packet.Length, (byte)(packet.Length >> 8), (byte)packets, 0xFF, 0x00, PF_P2P, 0x00]);
            for (int seq = 1; seq <= packets; seq++)
            {
                Thread.Sleep(10);
                var d = packet.AsSpan((seq - 1) * 7, Math.Min(7, packet.Length - (seq - 1) * 7));
                SendFrame(Id(7, PF_DT, GLOBAL, _ecu), [(byte)seq, .. d], fullFrame: true);
            }
            Thread.Sleep(10);
        }
    }

    public void Dispose() { _stop.Cancel(); _udp.Dispose(); }
}
