// STAND-IN for the MelreTix UHF reader device (no real reader is available here).
// It plays the device's side of the protocol that the library (MelreTixUHFReaderLibrary) speaks:
// packets [len lo][len hi][cmd][params] -> [len lo][len hi][cmd][status][data], len = total - 2,
// over TCP and a serial pty (SOH/ASCII-hex/CRC wrap, WireTransports.cs), HTTP OTA, and CAN J1939 on the
// UDP bus of the PCAN-Basic stand-in (CanPeer.cs). It keeps the device state: ROM sections, RF on/off,
// operational mode, tag buffer, tag memory, locks, killed tags, received firmware.
//
// Tag memory banks as this stand-in models them (addresses and counts in 16-bit words):
//   0 Reserved = kill password (words 0-1) + access password (words 2-3)
//   1 EPC      = just the EPC (word 0 = first EPC word; no CRC/PC words)
//   2 TID      = the TID bytes of the profile
//   3 User     = the user memory of the profile
// Error statuses (never 0x01, which on CAN means "TUS follows"): see the St* constants.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ReaderSimulator;

/// <summary>Where the simulator listens (always on 127.0.0.1) and how it behaves.</summary>
public sealed class SimulatorOptions
{
    /// <summary>Device address of the TCP/RS232 frames (2 ASCII hex chars); also Generic ROM byte 0.</summary>
    public byte DeviceAddress { get; set; } = 1;
    /// <summary>TCP port: 0 = off, -1 = any free port (read it back from <see cref="Simulator.TcpPort"/>).</summary>
    public int TcpPort { get; set; }
    /// <summary>HTTP port for OTA (POST /ota_update_app): 0 = off. The library always posts to port 80.</summary>
    public int HttpPort { get; set; } = 80;
    /// <summary>Path of the simulator's end of a socat pty pair; null = off.</summary>
    public string? SerialPath { get; set; }
    /// <summary>UDP port of the CAN bus (PCAN-Basic stand-in peer): 0 = off; see <see cref="DefaultCanPort"/>.</summary>
    public int CanPort { get; set; }
    /// <summary>J1939 address of the reader on the CAN bus.</summary>
    public byte CanEcuAddress { get; set; } = 0x80;
    /// <summary>CAN answers longer than this many bytes go out as a TUS stream (default 1785 = J1939 TP maximum).</summary>
    public int CanTusThreshold { get; set; } = 1785;
    /// <summary>Pause between the TUS trigger frame and the first chunk, ms.</summary>
    public int CanTusPauseMs { get; set; } = 200;
    /// <summary>Log sink; null = Console.WriteLine.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>PCANBASIC_STUB_PORT or 47939, the port the PCAN-Basic stand-in sends to.</summary>
    public static int DefaultCanPort =>
        int.TryParse(Environment.GetEnvironmentVariable("PCANBASIC_STUB_PORT"), out var p) ? p : 47939;
}

/// <summary>The device's identity and the tags in its field (JSON, camelCase, see profile.json).</summary>
public sealed class ReaderProfile
{
    public string ProductCode { get; set; } = "MTX-UHF-R4";
    public string FirmwareVersion { get; set; } = "v3.0.1";
    /// <summary>Return loss per antenna 1..4 in decimal dB (answered by 0xFE in tenths of dB).</summary>
    public decimal[] ReturnLossDb { get; set; } = { 18.5m, 17.2m, 20.0m, 15.3m };
    public List<TagProfile> Tags { get; set; } = new();

    static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
        { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    public static ReaderProfile Parse(string json) => JsonSerializer.Deserialize<ReaderProfile>(json, JsonOpts)!;
    public static ReaderProfile Load(string path) => Parse(File.ReadAllText(path));
}

/// <summary>One tag: hex strings (EPC even bytes, passwords 4 bytes), antenna 1..4, RSSI byte.</summary>
public sealed class TagProfile
{
    public string Epc { get; set; } = "";
    public string Tid { get; set; } = "";
    public byte Antenna { get; set; } = 1;
    public byte Rssi { get; set; } = 200;
    public string AccessPassword { get; set; } = "00000000";
    public string KillPassword { get; set; } = "00000000";
    public string User { get; set; } = "";
}

public sealed class Simulator : IDisposable
{
    public const byte StOk = 0x00, StInvalidParams = 0x02, StWrongPassword = 0x03, StTagNotFound = 0x04,
        StLocked = 0x05, StRfOff = 0x06, StOutOfBounds = 0x07, StUnknownCommand = 0x10;
    const int BufferMax = 8192;

    // lock states per bank: 0 kill pwd, 1 access pwd, 2 EPC, 3 TID, 4 User
    const byte Unlocked = 0, Locked = 1, PermaLocked = 2, PermaUnlocked = 3;

    sealed class Tag
    {
        public byte[] Epc = [], Tid = [], User = [], Access = new byte[4], Kill = new byte[4];
        public byte Antenna, Rssi;
        public bool Killed;
        public readonly byte[] Locks = new byte[5];
    }

    readonly object _lock = new();
    readonly SimulatorOptions _opt;
    readonly ReaderProfile _profile;
    readonly List<Tag> _tags = new();
    readonly Dictionary<byte, byte[]> _rom = new();
    readonly List<byte[]> _buffer = new();   // records [epcWords][epc][antenna][rssi]
    bool _rfActive = true;
    List<byte>? _fwPending; // firmware chunks (0x33) received so far
    int _fwNext;
    byte[]? _firmware;
    TcpServer? _tcp; HttpOta? _http; SerialLine? _serial; CanPeer? _can;
    Thread? _ticker;
    volatile bool _running;

    public Simulator(SimulatorOptions options, ReaderProfile profile)
    {
        _opt = options;
        _profile = profile;
        if (profile.ProductCode.Length < 5 || profile.FirmwareVersion.Length < 5)
            throw new ArgumentException("productCode and firmwareVersion need at least 5 ASCII chars");
        foreach (var t in profile.Tags)
        {
            var tag = new Tag
            {
                Epc = Hex(t.Epc), Tid = Words(Hex(t.Tid)), User = Words(Hex(t.User)),
                Access = Hex(t.AccessPassword), Kill = Hex(t.KillPassword), Antenna = t.Antenna, Rssi = t.Rssi
            };
            if (tag.Epc.Length == 0 || tag.Epc.Length % 2 != 0 || tag.Access.Length != 4 || tag.Kill.Length != 4
                || tag.Antenna is < 1 or > 4)
                throw new ArgumentException($"invalid tag {t.Epc}: EPC even bytes, passwords 4 bytes, antenna 1..4");
            _tags.Add(tag);
        }
    }

    /// <summary>The last firmware image received (0x33 chunks ended by FF FF, or HTTP OTA); null if none.</summary>
    public byte[]? ReceivedFirmware { get { lock (_lock) return _firmware?.ToArray(); } }
    /// <summary>The bound TCP port (0 when off).</summary>
    public int TcpPort => _tcp?.Port ?? 0;
    /// <summary>The bound CAN UDP port (0 when off).</summary>
    public int CanPort => _can?.Port ?? 0;

    /// <summary>Closes the current TCP client connections (the library sees the peer go away).</summary>
    public void DropClients() => _tcp?.DropClients();

    public Simulator Start()
    {
        _running = true;
        try
        {
            if (_opt.TcpPort != 0) _tcp = new TcpServer(this, _opt.TcpPort, _opt.DeviceAddress);
            lock (_lock)
                foreach (byte s in new byte[] { 0, 2, 3, 4, 5 }) _rom[s] = DefaultSection(s)!;
            if (_opt.HttpPort != 0) _http = new HttpOta(this, _opt.HttpPort);
            if (_opt.SerialPath != null) _serial = new SerialLine(this, _opt.SerialPath, _opt.DeviceAddress);
            if (_opt.CanPort != 0) _can = new CanPeer(this, _opt);
        }
        catch
        {
            Dispose(); // a port already taken, a missing pty: release what was opened
            throw;
        }
        _ticker = new Thread(TickLoop) { IsBackground = true, Name = "sim-ticker" };
        _ticker.Start();
        Log($"[sim] started: address 0x{_opt.DeviceAddress:X2}, tcp {TcpPort}, http {_opt.HttpPort}, " +
            $"serial {_opt.SerialPath ?? "off"}, can {CanPort} (ECU 0x{_opt.CanEcuAddress:X2}), {_tags.Count} tags");
        return this;
    }

    public void Dispose()
    {
        _running = false;
        _tcp?.Dispose(); _http?.Dispose(); _serial?.Dispose(); _can?.Dispose();
        _ticker?.Join(1000);
    }

    internal void Log(string msg) => (_opt.Log ?? Console.WriteLine)(msg);

    internal void StoreFirmware(byte[] image, string via)
    {
        lock (_lock) _firmware = image;
        Log($"[{via}] firmware received: {image.Length} bytes, SHA-256 {Convert.ToHexString(SHA256.HashData(image))}");
    }

    /// <summary>Serves one command packet and returns the response packet.</summary>
    internal byte[] Serve(byte[] packet, string via)
    {
        if (packet.Length < 3) return Response(0x00, StInvalidParams);
        byte cmd = packet[2];
        byte[] p = packet[3..];
        byte[] resp;
        lock (_lock) resp = Execute(cmd, p);
        Log($"[{via}] cmd 0x{cmd:X2} ({p.Length} param bytes) -> status 0x{resp[3]:X2}, {resp.Length} bytes");
        return resp;
    }

    static byte[] Response(byte cmd, byte status, byte[]? data = null) => Packet([cmd, status, .. data ?? []]);

    /// <summary>[len lo][len hi][body], len = body length.</summary>
    internal static byte[] Packet(byte[] body) => [(byte)body.Length, (byte)(body.Length >> 8), .. body];

    byte[] Execute(byte cmd, byte[] p)
    {
        byte st = StOk;
        byte[]? data = null;
        switch (cmd)
        {
            case 0xE9: data = Encoding.ASCII.GetBytes(_profile.ProductCode); break;
            case 0x34: data = Encoding.ASCII.GetBytes(_profile.FirmwareVersion); break;
            case 0x30: _rfActive = true; _buffer.Clear(); _fwPending = null; break; // RAM to power-on, ROM kept
            case 0x39: if (p.Length < 1 || p[0] > 1) st = StInvalidParams; else _rfActive = p[0] == 1; break;
            case 0xFE:
                if (p.Length < 1 || p[0] < 1 || p[0] > 4 || p[0] > _profile.ReturnLossDb.Length) { st = StInvalidParams; break; }
                int tenths = (int)Math.Round(_profile.ReturnLossDb[p[0] - 1] * 10);
                data = [(byte)(tenths >> 8), (byte)tenths];
                break;
            case 0xD4: break; // autotuning: nothing to tune in a stand-in
            case 0x3D:
                if (p.Length < 1 || !_rom.TryGetValue(p[0], out var cur) || p.Length - 1 != cur.Length
                    || (p[0] == 0 && p[2] > 2) || (p[0] == 3 && p[1] > 16)) { st = StInvalidParams; break; }
                _rom[p[0]] = p[1..];
                break;
            case 0x3E: if (p.Length < 1 || !_rom.TryGetValue(p[0], out var sec)) st = StInvalidParams; else data = sec.ToArray(); break;
            case 0x31: if (p.Length < 1 || !_rom.ContainsKey(p[0])) st = StInvalidParams; else _rom[p[0]] = DefaultSection(p[0])!; break;
            case 0x18: st = Inventory(p, out data); break;
            case 0x06:
                if (p.Length < 2 || p[0] == 0 || p[1] > 1) { st = StInvalidParams; break; }
                int n = Math.Min(p[0], _buffer.Count);
                data = _buffer.Take(n).SelectMany(r => r).ToArray();
                if (p[1] == 1) _buffer.RemoveRange(0, n);
                break;
            case 0x07: data = BitConverter.GetBytes((uint)_buffer.Count); break; // little-endian
            case 0x08: _buffer.Clear(); break;
            case 0x1E: st = ProgramEpc(p); break;
            case 0x19: st = ReadMemory(p, out data); break;
            case 0x1A: st = WriteMemory(p); break;
            case 0x1B: st = SetLocks(p); break;
            case 0x1C: st = Kill(p); break;
            case 0x33: st = FirmwareChunk(p); break;
            case 0x97: data = [.. Enumerable.Range(0, 2000).Select(i => (byte)i)]; break; // TUS self-test: a 2,000-byte block 00..FF, always a TUS stream on CAN
            default: st = StUnknownCommand; break;
        }
        return Response(cmd, st, st == StOk ? data : null);
    }

    byte[]? DefaultSection(byte section) => section switch
    {
        0x00 => [_opt.DeviceAddress, 0x00, 10, 127, 0, 0, 1, 255, 0, 0, 0, 127, 0, 0, 1,
                 (byte)(Math.Max(0, TcpPort) >> 8), (byte)Math.Max(0, TcpPort), .. BigEndian(115200), 8, 1, 0],
        0x02 => [.. Enumerable.Range(1, 4).SelectMany(a => new byte[] { (byte)a, 1, 0x0A, 0x8C, 0x0A, 0x8C })], // 27.00 dBm
        0x03 => [4, .. new uint[] { 865700, 866300, 866900, 867500 }.SelectMany(BigEndian), .. new byte[48],
                 0x00, 200, 0x01, 0x90], // dwell 200 / 400 ms
        0x04 => [0, 0, 0, 0],
        0x05 => [1, 0, 15, 15],
        _ => null
    };

    /// <summary>In the field: not killed, on an antenna that the Antennas section has active.</summary>
    bool Visible(Tag t) => !t.Killed && _rom[0x02].Chunk(6).Any(a => a[0] == t.Antenna && a[1] == 1);

    static byte[] Record(Tag t) => [(byte)(t.Epc.Length / 2), .. t.Epc, t.Antenna, t.Rssi];

    byte Inventory(byte[] p, out byte[]? data)
    {
        data = null;
        if (p.Length < 2) return StInvalidParams;
        if (!_rfActive) return StRfOff;
        bool fastId = _rom[0x04][2] == 1;
        var d = new List<byte>();
        foreach (var t in _tags.Where(Visible))
        {
            d.Add((byte)(t.Epc.Length / 2));
            d.Add((byte)(fastId ? t.Tid.Length / 2 : 0));
            d.AddRange(t.Epc);
            if (fastId) d.AddRange(t.Tid);
            if (p[0] == 1) d.Add(t.Antenna);
            if (p[1] == 1) d.Add(t.Rssi);
        }
        data = d.ToArray();
        return StOk;
    }

    /// <summary>Parses [epcWords][epc][pwd4] and finds the tag in the field; pos = first byte after.</summary>
    byte Target(byte[] p, out Tag tag, out byte[] pwd, out int pos)
    {
        tag = null!; pwd = []; pos = 0;
        if (p.Length < 1 || p[0] == 0 || p.Length < 1 + p[0] * 2 + 4) return StInvalidParams;
        if (!_rfActive) return StRfOff;
        var epc = p[1..(1 + p[0] * 2)];
        pos = 1 + epc.Length;
        pwd = p[pos..(pos + 4)];
        pos += 4;
        tag = _tags.FirstOrDefault(t => Visible(t) && t.Epc.AsSpan().SequenceEqual(epc))!;
        return tag == null ? StTagNotFound : StOk;
    }

    static bool IsZero(byte[] b) => b.All(x => x == 0);
    static bool PwdOk(Tag t, byte[] pwd) => IsZero(t.Access) || t.Access.AsSpan().SequenceEqual(pwd);

    /// <summary>A write into lock index li: refused when perma-locked; when locked it needs the access password.</summary>
    static byte CanWrite(Tag t, int li, byte[] pwd) =>
        t.Locks[li] == PermaLocked ? StLocked
        : t.Locks[li] == Locked && !t.Access.AsSpan().SequenceEqual(pwd) ? StWrongPassword : StOk;

    static byte[]? Bank(Tag t, byte bank) => bank switch
    {
        0 => [.. t.Kill, .. t.Access], 1 => t.Epc, 2 => t.Tid, 3 => t.User, _ => null
    };

    byte ProgramEpc(byte[] p)
    {
        byte st = Target(p, out var tag, out var pwd, out int pos);
        if (st != StOk) return st;
        var epc = p[pos..];
        if (epc.Length == 0 || epc.Length % 2 != 0 || epc.Length > 62) return StInvalidParams;
        if (!PwdOk(tag, pwd)) return StWrongPassword;
        if ((st = CanWrite(tag, 2, pwd)) != StOk) return st;
        tag.Epc = epc;
        return StOk;
    }

    /// <summary>[bank][address 4 BE][wordCount] after the target; checks the bank bounds.</summary>
    static byte Range(Tag tag, byte[] p, int pos, out byte bank, out int start, out int count)
    {
        bank = 0; start = 0; count = 0;
        if (p.Length < pos + 6) return StInvalidParams;
        bank = p[pos];
        uint addr = (uint)(p[pos + 1] << 24 | p[pos + 2] << 16 | p[pos + 3] << 8 | p[pos + 4]);
        count = p[pos + 5];
        var mem = Bank(tag, bank);
        if (mem == null || count == 0) return StInvalidParams;
        if (addr + (uint)count > mem.Length / 2) return StOutOfBounds;
        start = (int)addr;
        return StOk;
    }

    byte ReadMemory(byte[] p, out byte[]? data)
    {
        data = null;
        byte st = Target(p, out var tag, out var pwd, out int pos);
        if (st != StOk) return st;
        if ((st = Range(tag, p, pos, out var bank, out int start, out int count)) != StOk) return st;
        if (!PwdOk(tag, pwd)) return StWrongPassword;
        data = Bank(tag, bank)!.AsSpan(start * 2, count * 2).ToArray();
        return StOk;
    }

    byte WriteMemory(byte[] p)
    {
        byte st = Target(p, out var tag, out var pwd, out int pos);
        if (st != StOk) return st;
        if ((st = Range(tag, p, pos, out var bank, out int start, out int count)) != StOk) return st;
        var words = p.AsSpan(pos + 6);
        if (words.Length != count * 2) return StInvalidParams;
        if (!PwdOk(tag, pwd)) return StWrongPassword;
        // lock index of each word written: Reserved words 0-1 kill pwd, 2-3 access pwd
        foreach (int li in Enumerable.Range(start, count).Select(w => bank == 0 ? w / 2 : bank + 1).Distinct())
            if ((st = CanWrite(tag, li, pwd)) != StOk) return st;
        var mem = Bank(tag, bank)!.ToArray();
        words.CopyTo(mem.AsSpan(start * 2));
        switch (bank)
        {
            case 0: tag.Kill = mem[..4]; tag.Access = mem[4..]; break;
            case 1: tag.Epc = mem; break;
            case 2: tag.Tid = mem; break;
            default: tag.User = mem; break;
        }
        return StOk;
    }

    byte SetLocks(byte[] p)
    {
        byte st = Target(p, out var tag, out var pwd, out int pos);
        if (st != StOk) return st;
        if (p.Length < pos + 5 || p.Skip(pos).Take(5).Any(a => a > 4)) return StInvalidParams;
        if (!PwdOk(tag, pwd)) return StWrongPassword;
        var next = tag.Locks.ToArray();
        for (int i = 0; i < 5; i++)
        {
            byte a = p[pos + i], s = tag.Locks[i];
            if (a == 0) continue;
            // perma-locked: no change at all; perma-unlocked: cannot be locked again
            if (s == PermaLocked || (s == PermaUnlocked && a is 1 or 3)) return StLocked;
            next[i] = a switch { 1 => Locked, 2 => s == PermaUnlocked ? PermaUnlocked : Unlocked, 3 => PermaLocked, _ => PermaUnlocked };
        }
        next.CopyTo(tag.Locks, 0);
        return StOk;
    }

    byte Kill(byte[] p)
    {
        byte st = Target(p, out var tag, out var pwd, out _);
        if (st != StOk) return st;
        if (IsZero(tag.Kill) || !tag.Kill.AsSpan().SequenceEqual(pwd)) return StWrongPassword;
        tag.Killed = true;
        return StOk;
    }

    byte FirmwareChunk(byte[] p)
    {
        if (p.Length < 2) return StInvalidParams;
        int index = p[0] << 8 | p[1];
        if (index == 0xFFFF)
        {
            if (_fwPending == null) return StInvalidParams;
            var image = _fwPending.ToArray();
            _fwPending = null;
            StoreFirmware(image, "0x33");
            return StOk;
        }
        if (index == 0) { _fwPending = new List<byte>(); _fwNext = 0; }
        if (_fwPending == null || index != _fwNext) { _fwPending = null; return StInvalidParams; }
        _fwPending.AddRange(p.Skip(2));
        _fwNext++;
        return StOk;
    }

    /// <summary>Real-time (mode 1) and buffer (mode 2) operation, every InventoryDuration x 100 ms.</summary>
    void TickLoop()
    {
        long last = Environment.TickCount64;
        while (_running)
        {
            Thread.Sleep(20);
            var frames = new List<byte[]>();
            lock (_lock)
            {
                byte mode = _rom[0x00][1];
                long period = Math.Max((byte)1, _rom[0x00][2]) * 100L;
                if (Environment.TickCount64 - last < period) continue;
                last = Environment.TickCount64;
                if (!_rfActive || mode == 0) continue;
                foreach (var t in _tags.Where(Visible))
                {
                    if (mode == 1) frames.Add(Packet([0x01, .. Record(t)]));
                    else if (mode == 2 && _buffer.Count < BufferMax) _buffer.Add(Record(t));
                }
            }
            foreach (var f in frames)
            {
                _tcp?.Broadcast(f);
                _can?.Broadcast(f);
            }
        }
    }

    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    static byte[] Hex(string? s) => string.IsNullOrWhiteSpace(s) ? [] : Convert.FromHexString(s.Replace(" ", ""));
    static byte[] Words(byte[] b) => b.Length % 2 == 0 ? b : [.. b, 0];
}
