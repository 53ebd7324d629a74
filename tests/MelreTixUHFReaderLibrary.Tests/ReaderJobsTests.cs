/*
 * Each test drives one job of the reader manager over TCP against a fresh Simulator. xUnit builds
 * a new instance per test, so the constructor starts a Simulator loaded with Profile() and
 * connects a manager, and Dispose disconnects before disposing the Simulator. Tests that change
 * ROM sections, tags or the buffer therefore leave nothing behind, and the assembly-level setting
 * runs them one at a time. Expected values come from Profile(), and reader-side refusals are
 * compared with the Simulator's status constants through MessageCode.
 */
using System.Net;
using ReaderSimulator;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using ZentaVan.Library.Senders;

namespace MelreTixUHFReaderLibrary.Tests;

/// <summary>One test a job of the library, over TCP, against the reader stand-in.</summary>
public class ReaderJobsTests : IDisposable
{
    /// <summary>
    /// Epc1 and Epc2 are the EPCs of the first two tags in Profile(). Password2 is the access
    /// password that Profile gives Epc2, while Epc1 has none set.
    /// </summary>
    static readonly byte[] Epc1 = Convert.FromHexString("E2A1BCC4DDA5B99F597D4552");
    static readonly byte[] Epc2 = Convert.FromHexString("E21FE287B7FB29FCD8E67E4D");
    static readonly byte[] NoPassword = new byte[4];
    static readonly byte[] Password2 = Convert.FromHexString("CAFEBABE");

    /// <summary>
    /// ReturnLossDb holds one value per antenna in order, so ReadReflectedPower(2) expects the
    /// second one, 17.2. Epc2's User bank holds four 16-bit words, and the memory test reads them
    /// back after overwriting the middle two.
    /// </summary>
    internal static ReaderProfile Profile() => new()
    {
        ProductCode = "MTX-UHF-R4",
        FirmwareVersion = "v3.0.1",
        ReturnLossDb = new[] { 18.5m, 17.2m, 20.0m, 15.3m },
        Tags =
        {
            new TagProfile { Epc = "E2A1BCC4DDA5B99F597D4552", Tid = "E2AE52577D0A711A72C17BC7", Antenna = 1, Rssi = 200, KillPassword = "11223344", User = "00000000000000000000000000000000" },
            new TagProfile { Epc = "E21FE287B7FB29FCD8E67E4D", Tid = "E25896F0CA724567B296598E", Antenna = 2, Rssi = 185, AccessPassword = "CAFEBABE", KillPassword = "DEADBEEF", User = "48E0E14C7057F118" },
            new TagProfile { Epc = "3000AABBCCDD", Tid = "E2003412", Antenna = 4, Rssi = 150 },
        },
    };

    readonly Simulator _sim;
    readonly DefaultUhfReaderManager _reader;

    public ReaderJobsTests()
    {
        _sim = new Simulator(new SimulatorOptions { TcpPort = -1, HttpPort = 0, Log = _ => { } }, Profile()).Start();
        _reader = new DefaultUhfReaderManager(new SenderConfigTcp(1, "127.0.0.1", _sim.TcpPort));
        Assert.True(_reader.Connect());
    }

    public void Dispose()
    {
        _reader.Disconnect();
        _sim.Dispose();
    }

    /// <summary>
    /// Passes the same flag for both the antenna and the RSSI request, and fails with the reply's
    /// Message so a refused inventory shows why.
    /// </summary>
    List<InventoryTagData> Inventory(bool antennaAndRssi = true)
    {
        var inventory = _reader.GetInventory(antennaAndRssi, antennaAndRssi);
        Assert.True(inventory.Success, inventory.Message);
        return inventory.Data.Tags;
    }

    [Fact]
    public void ConnectsDisconnects_AndReportsWhenTheReaderClosesTheConnection()
    {
        var closed = new ManualResetEventSlim();
        _reader.Disconnected += (_, _) => closed.Set();
        Assert.True(_reader.IsConnected);
        // DropClients closes the connection from the Simulator's side, so the manager has to
        // notice on its own and raise Disconnected within five seconds.
        _sim.DropClients();
        Assert.True(closed.Wait(5000));

        // A second manager on the same port shows that the Simulator still accepts clients after
        // dropping them, and that Disconnect leaves IsConnected false.
        var again = new DefaultUhfReaderManager(new SenderConfigTcp(1, "127.0.0.1", _sim.TcpPort));
        Assert.True(again.Connect());
        Assert.True(again.GetProductCode().Success);
        Assert.True(again.Disconnect());
        Assert.False(again.IsConnected);
    }

    [Fact]
    public void ReadsProductCode_AlsoWhileAnotherThreadSendsCommands()
    {
        Assert.Equal("MTX-UHF-R4", _reader.GetProductCode().Data);
        // Both threads share one connection, and the 20 firmware queries here interleave with the
        // 20 product-code queries below. A reply handed to the wrong caller would put a version
        // among the codes, or a code among the versions.
        var other = Task.Run(() => Enumerable.Range(0, 20).Select(_ => _reader.GetFirmwareVersion().Data?.Version).ToList());
        var mine = Enumerable.Range(0, 20).Select(_ => _reader.GetProductCode().Data).ToList();
        Assert.All(mine, code => Assert.Equal("MTX-UHF-R4", code));
        Assert.All(other.Result, version => Assert.Equal("v3.0.1", version));
    }

    [Fact]
    public void ReadsFirmwareVersion() => Assert.Equal("v3.0.1", _reader.GetFirmwareVersion().Data.Version);

    [Fact]
    public void DeviceResetBringsTheReaderBackToPowerOn()
    {
        Assert.True(_reader.SetDeviceActivationState(false).Success);
        // The reset has to undo the RF deactivation from the line above, because the inventory
        // then finds all three tags without a new activation.
        Assert.True(_reader.DeviceReset().Success);
        Assert.Equal(3, Inventory().Count);
    }

    [Fact]
    public void RfActivationGatesTheInventory()
    {
        Assert.True(_reader.SetDeviceActivationState(false).Success);
        var refused = _reader.GetInventory(true, true);
        Assert.False(refused.Success);
        Assert.Equal(Simulator.StRfOff, refused.MessageCode);
        Assert.True(_reader.SetDeviceActivationState(true).Success);
        Assert.Equal(3, Inventory().Count);
    }

    [Fact]
    public void ReadsReflectedPowerOfAnAntenna() => Assert.Equal(17.2m, _reader.ReadReflectedPower(2).Data.ReturnLoss);

    [Fact]
    public void PerformsAntennasAutotuning() => Assert.True(_reader.PerformAntennasAutotuning().Success);

    [Fact]
    public void UpdatesFirmwareOverHttp()
    {
        // The HTTP update is received by this second Simulator listening on port 80, not by _sim
        // whose HttpPort is 0, so the library sends the image to port 80.
        using var ota = new Simulator(new SimulatorOptions { HttpPort = 80, Log = _ => { } }, Profile()).Start();
        // 20000 bytes of i*7 truncated to a byte vary along the image, so a misplaced or repeated
        // chunk would break the equality.
        var image = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
        var progress = new List<int>();
        Assert.True(_reader.FirmwareUpdate(image, progress.Add).Success);
        Assert.Equal(image, ota.ReceivedFirmware);
        Assert.Equal(100, progress.Last());

        // da un thread con un contesto a thread singolo, come quello della UI, fermo nella chiamata
        bool updated = false;
        // The thread installs a context whose Post discards every callback. If the update needed
        // to resume on the calling context it would never finish, and Join would give up after ten
        // seconds.
        var ui = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext()); updated = _reader.FirmwareUpdate(image, null).Success; }) { IsBackground = true };
        ui.Start();
        Assert.True(ui.Join(10000) && updated);
    }

    /// <summary>The context of a single thread that is blocked in a call: what is posted to it never runs.</summary>
    sealed class BlockedThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void UpdatesFirmwareInChunks()
    {
        var image = Enumerable.Range(0, 6000).Select(i => (byte)(i * 13)).ToArray();
        // Here the connected _sim, not a separate HTTP listener, receives the 6000-byte image.
        Assert.True(_reader.FirmwareUpdateStandard(image, null).Success);
        Assert.Equal(image, _sim.ReceivedFirmware);
    }

    [Fact]
    public void WritesReadsAndResetsEachRomSection()
    {
        CheckSection(ROMSections.Generic, new ROMParameters_Generic
        {
            DeviceAddress = 1, OperationalMode = 0, InventoryDuration = 25, Tcp_IpAddress = IPAddress.Parse("127.0.0.3"),
            Tcp_SubnetMask = IPAddress.Parse("255.255.255.0"), Tcp_Gateway = IPAddress.Parse("127.0.0.1"), Tcp_Port = 5000,
            Serial_BaudRate = 57600, Serial_DataBits = 7, Serial_StopBits = 2, Serial_Parity = ParityType.Odd,
        });
        CheckSection(ROMSections.Antennas, new ROMParameters_Antennas { Antennas = { new AntennaParameters { Number = 1, IsActive = true, TxPower = 2000, RxPower = 1500 }, new AntennaParameters { Number = 2 } } });
        CheckSection(ROMSections.ChannelsFrequencies, new ROMParameters_FrequenciesChannels { Frequencies = { 866300 }, DwellPerFrequencyMs = 100, DwellPerAntennaMs = 50 });
        CheckSection(ROMSections.Reader, new ROMParameters_Reader { UseTagMemoryAsIdentifier = true, RssiUsageMode = RssiUsageMode.UseMaximumSeen });
        CheckSection(ROMSections.Tags, new ROMParameters_TAGSection { Session = SessionType.Session3, Target = TargetType.B, RfMode = RfMode.EtsiDrm_MillerM4, QValue = 6 });
    }

    /// <summary>
    /// Compares ToBytes images rather than fields, so only what the section's layout holds is
    /// checked. The defaults must be read before the write; read afterwards, the reset check would
    /// only compare the section with itself.
    /// </summary>
    void CheckSection<T>(ROMSections section, T written) where T : IROMParameters, new()
    {
        var before = _reader.ReadROMParameters<T>(section).Data.ToBytes();
        Assert.True(_reader.WriteROMParameters(section, written).Success);
        Assert.Equal(written.ToBytes(), _reader.ReadROMParameters<T>(section).Data.ToBytes());
        Assert.True(_reader.ResetROMParametersToDefault(section).Success);
        Assert.Equal(before, _reader.ReadROMParameters<T>(section).Data.ToBytes());
    }

    [Fact]
    public void InventoryReportsAntennaRssi_AndTidInFastIdMode()
    {
        var tags = Inventory();
        // Reply order is not fixed, so the (antenna, RSSI) pairs are sorted before being compared
        // with Profile's 1/200, 2/185 and 4/150.
        Assert.Equal(new[] { (1, 200), (2, 185), (4, 150) }, tags.Select(t => ((int)t.AntennaNumber!, (int)t.Rssi!)).OrderBy(x => x));
        Assert.All(tags, t => Assert.Null(t.Tid));

        Assert.True(_reader.WriteROMParameters(ROMSections.Reader, new ROMParameters_Reader { UseFastIDMode = true }).Success);
        // With antenna and RSSI not requested and only UseFastIDMode set, Epc2's tag carries its
        // Profile TID and no antenna number.
        var withTid = Inventory(antennaAndRssi: false).Single(t => t.Epc.SequenceEqual(Epc2));
        Assert.Equal(Convert.FromHexString("E25896F0CA724567B296598E"), withTid.Tid);
        Assert.Null(withTid.AntennaNumber);
    }

    [Fact]
    public void BufferModeRecordsAreCountedReadAndReset()
    {
        // Starts from the current Generic section so that only the mode and the duration change.
        // Mode 0x02 fills the buffer the rest of the test reads.
        var generic = _reader.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic).Data;
        generic.OperationalMode = 0x02;
        generic.InventoryDuration = 1;
        Assert.True(_reader.WriteROMParameters(ROMSections.Generic, generic).Success);
        Thread.Sleep(500);
        Assert.True(_reader.SetDeviceActivationState(false).Success); // il buffer smette di crescere

        long count = _reader.ReadBufferDataCount().Data;
        // Each round stores a record for each of the three tags, so the count is a positive
        // multiple of three.
        Assert.True(count >= 3 && count % 3 == 0, $"count {count}");
        // Reading with false leaves the records in place and the count unchanged. Reading the same
        // three with true returns them again, matched by RSSI, and lowers the count by three.
        var kept = _reader.ReadBufferData(3, false).Data.Tags;
        Assert.Equal(3, kept.Count);
        Assert.Equal(count, _reader.ReadBufferDataCount().Data);
        Assert.Equal(kept.Select(t => t.Rssi), _reader.ReadBufferData(3, true).Data.Tags.Select(t => t.Rssi));
        Assert.Equal(count - 3, _reader.ReadBufferDataCount().Data);
        Assert.True(_reader.ResetBuffer().Success);
        Assert.Equal(0, _reader.ReadBufferDataCount().Data);
        // A zero count is not among the inputs the library refuses itself, so it reaches the
        // Simulator and comes back as its StInvalidParams.
        Assert.Equal(Simulator.StInvalidParams, _reader.ReadBufferData(0, false).MessageCode); // zero record: il lettore rifiuta
    }

    [Fact]
    public void ProgrammedEpcIsSeenInInventory()
    {
        var newEpc = Convert.FromHexString("112233445566778899AABBCC");
        // Epc1 has no access password in Profile. The old EPC has to disappear, not just the new
        // one appear.
        Assert.True(_reader.ProgramTagEpc(Epc1, NoPassword, newEpc).Success);
        var epcs = Inventory().Select(t => Convert.ToHexString(t.Epc)).ToList();
        Assert.Contains("112233445566778899AABBCC", epcs);
        Assert.DoesNotContain(Convert.ToHexString(Epc1), epcs);
    }

    [Fact]
    public void WritesThenReadsTagMemory_AndAWrongPasswordIsTheReadersStatus()
    {
        var blocks = new List<byte[]> { new byte[] { 0xAA, 0xBB }, new byte[] { 0xCC, 0xDD } };
        // Two blocks written at word 1 overwrite only words 1 and 2 of Epc2's four-word User bank,
        // so words 0 and 3 keep their Profile values in the read below.
        Assert.True(_reader.WriteTagData(Epc2, Password2, TagMemoryBank.User, 1, blocks).Success);
        var read = _reader.ReadTagData(Epc2, Password2, TagMemoryBank.User, 0, 4);
        Assert.Equal(new[] { "4865", "AABB", "CCDD", "2055" }, read.Data.BlockData.Select(Convert.ToHexString));

        // Epc2 has an access password, so the read with NoPassword is refused and the Simulator's
        // status arrives as MessageCode.
        var refused = _reader.ReadTagData(Epc2, NoPassword, TagMemoryBank.User, 0, 1);
        Assert.Equal(Simulator.StWrongPassword, refused.MessageCode);
    }

    [Fact]
    public void KilledTagIsGone()
    {
        // 11223344 is Epc1's kill password in Profile. Both inventories after the kill must miss
        // Epc1, which leaves two tags.
        Assert.True(_reader.KillTag(Epc1, Convert.FromHexString("11223344")).Success);
        Assert.DoesNotContain(Inventory(), t => t.Epc.SequenceEqual(Epc1));
        Assert.Equal(2, Inventory().Count);
    }

    [Fact]
    public void PermanentlyLockedBankRefusesAWrite()
    {
        var keep = LockActions.DontChange;
        // Only the last lock action changes. The Simulator then refuses the write to the User bank
        // with StLocked.
        Assert.True(_reader.SetLocks(Epc1, NoPassword, keep, keep, keep, keep, LockActions.PermanentlyLock).Success);
        var write = _reader.WriteTagData(Epc1, NoPassword, TagMemoryBank.User, 0, new List<byte[]> { new byte[] { 1, 2 } });
        Assert.False(write.Success);
        Assert.Equal(Simulator.StLocked, write.MessageCode);
    }

    [Fact]
    public void RealTimeModeRaisesTagReceived()
    {
        var seen = new HashSet<string>();
        var all = new ManualResetEventSlim();
        // The set is locked because the handler may run on another thread. Each key joins an EPC
        // and an antenna, and the event is set once three distinct keys are seen.
        _reader.TagReceived += (_, e) => { lock (seen) { seen.Add($"{Convert.ToHexString(e.Data.Epc)}/{e.Data.AntennaNumber}"); if (seen.Count == 3) all.Set(); } };

        var generic = _reader.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic).Data;
        // Mode 0x01 starts reads that raise TagReceived without any command. They begin only after
        // this write.
        generic.OperationalMode = 0x01;
        generic.InventoryDuration = 1;
        Assert.True(_reader.WriteROMParameters(ROMSections.Generic, generic).Success);

        Assert.True(all.Wait(5000));
        Assert.Contains($"{Convert.ToHexString(Epc2)}/2", seen);
    }
}
