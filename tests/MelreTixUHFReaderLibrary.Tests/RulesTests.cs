/*
 * Covers the rules the jobs rest on, without the Simulator: argument checks that fail before
 * anything is sent, and replies from FakeTcpReader and FakeCanPeer that break framing, length,
 * command matching or chunk order. It also checks the ROM sections' byte layouts and Validate
 * limits. Each fake answers the command packet it receives with frames the test picks, so every
 * error path is reached on purpose and its MessageCode compared.
 */
using System.Net;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using ZentaVan.Library.Senders;
using ZentaVan.Library.Senders.CanJ1939;

namespace MelreTixUHFReaderLibrary.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// Each call below differs from these shared arguments in one input.
    /// </summary>
    static readonly byte[] Epc = { 0xE2, 0x00, 0x11, 0x22 };
    static readonly byte[] Password = new byte[4];

    [Fact]
    public void InputTheLibraryChecksIsRefusedWithoutSending()
    {
        // mai connesso: un invio fallirebbe con un altro codice
        var reader = new DefaultUhfReaderManager(new SenderConfigTcp(1, "127.0.0.1", 1));
        // Refused with -203: a 3- or 5-byte password, an empty EPC or new EPC, a word count of 0
        // or 65, a 3-byte block and an empty firmware image. Counts of 1 and 4 pass in
        // ReaderJobsTests.
        Assert.Equal(-203, reader.ProgramTagEpc(Epc, new byte[3], Epc).MessageCode);
        Assert.Equal(-203, reader.ProgramTagEpc(Epc, Password, Array.Empty<byte>()).MessageCode);
        Assert.Equal(-203, reader.KillTag(Array.Empty<byte>(), Password).MessageCode);
        Assert.Equal(-203, reader.ReadTagData(Epc, Password, TagMemoryBank.User, 0, 0).MessageCode);
        Assert.Equal(-203, reader.ReadTagData(Epc, Password, TagMemoryBank.User, 0, 65).MessageCode);
        Assert.Equal(-203, reader.WriteTagData(Epc, Password, TagMemoryBank.User, 0, new List<byte[]> { new byte[3] }).MessageCode);
        Assert.Equal(-203, reader.SetLocks(Epc, new byte[5], LockActions.DontChange, LockActions.DontChange, LockActions.DontChange, LockActions.DontChange, LockActions.Lock).MessageCode);
        Assert.Equal(-203, reader.FirmwareUpdateStandard(Array.Empty<byte>(), null).MessageCode);
    }

    [Fact]
    public void ReplyWithWrongDeclaredLengthIsInvalid_AndShortPayloadIsCorrupted()
    {
        // The fake chooses by byte 2 of the command packet, and the firmware-version request falls
        // into the second branch. The test expects -202 for the length mismatch and -205 for the
        // short version.
        using var fake = new FakeTcpReader(cmd => new[]
        {
            cmd[2] == 0xE9
                ? FakeTcpReader.Frame(new byte[] { 0x09, 0x00, 0xE9, 0x00, 0x41 })         // dichiara 9 byte, ne seguono 3
                : FakeTcpReader.Frame(new byte[] { 0x04, 0x00, 0x34, 0x00, 0x31, 0x2E })   // versione di 2 caratteri
        });
        var reader = new DefaultUhfReaderManager(new SenderConfigTcp(1, "127.0.0.1", fake.Port));
        Assert.True(reader.Connect());
        Assert.Equal(-202, reader.GetProductCode().MessageCode);
        Assert.Equal(-205, reader.GetFirmwareVersion().MessageCode);
        reader.Disconnect();
    }

    [Fact]
    public void BadCrcAndOddHexAreDropped_AndASpontaneousFrameDoesNotAnswerACommand()
    {
        var noTags = new byte[] { 0x02, 0x00, 0x18, 0x00 };
        // One reply set is dequeued per command, in the order the three inventories are sent.
        var replies = new Queue<byte[][]>(new[]
        {
            new[] { FakeTcpReader.Frame(noTags, badCrc: true) },
            new[] { FakeTcpReader.Frame(noTags, hex: "0200180") },
            new[] { FakeTcpReader.Frame(new byte[] { 0x06, 0x00, 0x01, 0x01, 0xAB, 0xCD, 0x02, 0x40 }), FakeTcpReader.Frame(noTags) },
        });
        using var fake = new FakeTcpReader(_ => replies.Dequeue());
        var reader = new DefaultUhfReaderManager(new SenderConfigTcp(1, "127.0.0.1", fake.Port));
        var tags = new List<InventoryTagData>();
        reader.TagReceived += (_, e) => tags.Add(e.Data);
        Assert.True(reader.Connect());

        // The frames with a bad CRC and with an odd number of hex digits are both discarded, so
        // each of the first two inventories waits its 1000 ms and ends with -93.
        Assert.Equal(-93, reader.GetInventory(false, false, 1000).MessageCode);
        Assert.Equal(-93, reader.GetInventory(false, false, 1000).MessageCode);
        // The third set opens with a frame whose byte 2 is 0x01 rather than the inventories' 0x18.
        // It is raised as TagReceived with EPC ABCD on antenna 2, and the empty reply after it
        // answers the command.
        var inventory = reader.GetInventory(false, false, 5000);

        Assert.True(inventory.Success);
        Assert.Empty(inventory.Data.Tags);
        var tag = Assert.Single(tags);
        Assert.Equal(new byte[] { 0xAB, 0xCD }, tag.Epc);
        Assert.Equal((byte)2, tag.AntennaNumber);
        reader.Disconnect();
    }

    [Fact]
    public void CanReplyForAnotherCommandIsInvalid_NoReplyIsATimeout_AndTusChunksOutOfOrderEndTheStreamAsError()
    {
        // Replies are chosen by byte 2 of each command and sent as ECU 0x20, the address given as
        // the second argument of the CAN sender config.
        using var peer = new FakeCanPeer(0x20, cmd => cmd[2] == 0x30
            ? new[] { new byte[] { 0x02, 0x00, 0x31, 0x00 } }                       // reset risposto come un altro comando
            : cmd[2] == 0x34 ? Array.Empty<byte[]>()                                 // versione: nessuna risposta
            : new[]
            {
                new byte[] { 0x06, 0x00, cmd[2], 0x01, 0x00, 0x02 },                  // TUS: seguono 2 chunk
                new byte[] { 0x06, 0x00, 0x02, cmd[2], 0x00, 0x02, 0x00, 0x00 },     // la 2 prima della 1
                new byte[] { 0x06, 0x00, 0x02, cmd[2], 0x00, 0x01, 0x04, 0x00 },
            });
        // Set before Connect so the CAN connection reaches this peer's UDP port.
        Environment.SetEnvironmentVariable("PCANBASIC_STUB_PORT", peer.Port.ToString());
        var reader = new DefaultUhfReaderManager(new SenderConfigCanJ1939(0x10, 0x20, SenderCanJ1939Channel.USBBUS2, SenderCanJ1939Baudrate.BAUD_250K));
        Assert.True(reader.Connect());
        try
        {
            // Each call has its own code: -202 for the reply to another command, -93 when nothing
            // comes, and -195 when chunk 2 arrives before chunk 1.
            Assert.Equal(-202, reader.DeviceReset().MessageCode);
            Assert.Equal(-93, reader.GetFirmwareVersion().MessageCode);               // dopo 10 s di attesa
            Assert.Equal(-195, reader.GetInventory(false, false).MessageCode);
        }
        finally
        {
            // Disconnect sits in finally so that a failed assertion still closes the CAN
            // connection.
            reader.Disconnect();
        }
    }

    [Fact]
    public void RomSectionsKeepEveryFieldThroughTheirLayout()
    {
        var generic = RoundTrip(new ROMParameters_Generic
        {
            DeviceAddress = 7, OperationalMode = 2, InventoryDuration = 5,
            Tcp_IpAddress = IPAddress.Parse("127.0.0.2"), Tcp_SubnetMask = IPAddress.Parse("255.255.0.0"), Tcp_Gateway = IPAddress.Parse("127.0.0.1"),
            Tcp_Port = 60001, Serial_BaudRate = 115200, Serial_DataBits = 7, Serial_StopBits = 2, Serial_Parity = ParityType.Even,
        });
        Assert.Equal((7, 2, 5, "127.0.0.2", "255.255.0.0", "127.0.0.1", 60001, 115200, 7, 2, ParityType.Even),
            (generic.DeviceAddress, generic.OperationalMode, generic.InventoryDuration, generic.Tcp_IpAddress!.ToString(), generic.Tcp_SubnetMask!.ToString(),
             generic.Tcp_Gateway!.ToString(), generic.Tcp_Port, generic.Serial_BaudRate, generic.Serial_DataBits, generic.Serial_StopBits, generic.Serial_Parity));

        // come la costruisce SimpleInventory.uc1_Configuration.btnWrite_Click: senza gateway
        var noGateway = new ROMParameters_Generic { Tcp_IpAddress = IPAddress.Parse("127.0.0.2"), Tcp_SubnetMask = IPAddress.Parse("255.255.255.0"), Tcp_Port = 4001 }.ToBytes();
        // A null gateway is written as four zero bytes at offsets 11 to 14 of the Generic layout.
        Assert.Equal(new byte[4], noGateway[11..15]);

        // Antenna 3 gets only a number and comes back inactive with zero powers.
        var antennas = RoundTrip(new ROMParameters_Antennas { Antennas = { new AntennaParameters { Number = 1, IsActive = true, TxPower = 2750, RxPower = 1234 }, new AntennaParameters { Number = 3 } } });
        Assert.Equal(new[] { (1, true, 2750, 1234), (3, false, 0, 0) }, antennas.Antennas.Select(a => ((int)a.Number, a.IsActive, (int)a.TxPower, (int)a.RxPower)));

        var channels = RoundTrip(new ROMParameters_FrequenciesChannels { Frequencies = { 865700, 867500 }, DwellPerFrequencyMs = 300, DwellPerAntennaMs = 1000 });
        Assert.Equal(new uint[] { 865700, 867500 }, channels.Frequencies);
        Assert.Equal((300, 1000), ((int)channels.DwellPerFrequencyMs, (int)channels.DwellPerAntennaMs));

        var tags = RoundTrip(new ROMParameters_TAGSection { Session = SessionType.Session2, Target = TargetType.B, RfMode = RfMode.Sensitivity_MillerM8, QValue = 4 });
        Assert.Equal((SessionType.Session2, TargetType.B, RfMode.Sensitivity_MillerM8, 4), (tags.Session, tags.Target, tags.RfMode, (int)tags.QValue));

        // UseTagMemoryAsIdentifier is left unset and has to stay false while its neighbours are
        // true.
        var reader = RoundTrip(new ROMParameters_Reader { UseAntennaPortAsIdentifier = true, UseFastIDMode = true, RssiUsageMode = RssiUsageMode.UseMaximumSeen });
        Assert.Equal((true, false, true, RssiUsageMode.UseMaximumSeen), (reader.UseAntennaPortAsIdentifier, reader.UseTagMemoryAsIdentifier, reader.UseFastIDMode, reader.RssiUsageMode));
    }

    [Fact]
    public void ValidateRefusesWhatTheLayoutCannotHold()
    {
        // Port 70000 is above 65535 and is refused, while 4001 passes. An IPv6 gateway is refused,
        // and the layout keeps four bytes per address.
        var generic = new ROMParameters_Generic { Tcp_IpAddress = IPAddress.Loopback, Tcp_SubnetMask = IPAddress.Loopback, Tcp_Gateway = IPAddress.Loopback, Tcp_Port = 70000 };
        Assert.False(generic.Validate(out _));
        generic.Tcp_Port = 4001;
        Assert.True(generic.Validate(out _));
        generic.Tcp_Gateway = IPAddress.IPv6Loopback;
        Assert.False(generic.Validate(out _));

        // Five antennas, 17 frequencies, a Q value of 16 and an RSSI mode of 2 are each refused.
        var antennas = new ROMParameters_Antennas { Antennas = Enumerable.Range(1, 5).Select(i => new AntennaParameters { Number = (byte)i }).ToList() };
        Assert.False(antennas.Validate(out _));
        Assert.False(new ROMParameters_FrequenciesChannels { Frequencies = Enumerable.Repeat(865700u, 17).ToList() }.Validate(out _));
        Assert.False(new ROMParameters_TAGSection { RfMode = RfMode.ReadRate_FM0, QValue = 16 }.Validate(out _));
        Assert.False(new ROMParameters_Reader { RssiUsageMode = (RssiUsageMode)2 }.Validate(out _));
    }

    /// <summary>
    /// Validate runs first, so a refused section fails with its error text. The byte count must
    /// equal GetExpectedLength before a new instance loads the bytes, and the caller then compares
    /// that instance's fields.
    /// </summary>
    static T RoundTrip<T>(T section) where T : IROMParameters, new()
    {
        Assert.True(section.Validate(out var error), error);
        var bytes = section.ToBytes();
        Assert.Equal(section.GetExpectedLength(), bytes.Length);
        var loaded = new T();
        loaded.LoadFromBytes(bytes);
        return loaded;
    }
}
