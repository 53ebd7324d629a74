/*
 * Drives DefaultUhfReaderManager against the reader simulator over two transports: a socat-linked
 * pair of raw ptys, and CAN J1939 carried over a loopback UDP port. OnCan finds a free port,
 * starts the simulator on it as ECU and returns a connected reader. The tests then check short and
 * multi-frame replies, concurrent requests, ROM write/read round trips, unsolicited tag events,
 * the TestTus block and an inventory larger than one transfer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ReaderSimulator;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using ZentaVan.Library.Senders;
using ZentaVan.Library.Senders.CanJ1939;

namespace MelreTixUHFReaderLibrary.Tests;

/// <summary>The serial line (socat pty pair) and the CAN bus (PCAN-Basic stand-in) to the reader stand-in.</summary>
public class TransportTests
{
    /// <summary>
    /// J1939 addresses: the library sends as Master, and the simulator must answer as Ecu, so both
    /// configs below use the same value.
    /// </summary>
    const byte Master = 0x10, Ecu = 0x80;

    [Fact]
    public void Rs232AnswersACommandAndAWriteOfRom()
    {
        var dir = Directory.CreateTempSubdirectory("zv-serial").FullName;
        string simEnd = Path.Combine(dir, "sim"), libEnd = Path.Combine(dir, "lib");
        // Raw mode with echo off passes bytes unchanged; the simulator opens one link, the library
        // the other.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={simEnd} pty,raw,echo=0,link={libEnd}");
        try
        {
            // socat creates the links asynchronously, so wait at most 50 × 100 ms = 5 s; if they
            // never appear the test fails later.
            for (int i = 0; i < 50 && !(File.Exists(simEnd) && File.Exists(libEnd)); i++)
                Thread.Sleep(100);
            using var sim = new Simulator(new SimulatorOptions { HttpPort = 0, SerialPath = simEnd, Log = _ => { } }, ReaderJobsTests.Profile()).Start();
            using (var line = new FileStream(simEnd, FileMode.Open, FileAccess.Write))
                line.WriteByte(0x00);                                          // un byte del dispositivo prima dell'apertura
            var reader = new DefaultUhfReaderManager(new SenderConfigRs232(1, libEnd, 115200, 8, 1, "None"));
            // Connect runs on a task so a hang costs at most 5 s; && reads Result only after Wait
            // succeeded.
            var connect = Task.Run(reader.Connect);
            Assert.True(connect.Wait(5000) && connect.Result);

            Assert.Equal("MTX-UHF-R4", reader.GetProductCode().Data);
            var tags = new ROMParameters_TAGSection { Session = SessionType.Session2, Target = TargetType.B, RfMode = RfMode.ReadRate_FM0, QValue = 3 };
            Assert.True(reader.WriteROMParameters(ROMSections.Tags, tags).Success);
            // Comparing serialized bytes checks every field of the section round-tripped.
            Assert.Equal(tags.ToBytes(), reader.ReadROMParameters<ROMParameters_TAGSection>(ROMSections.Tags).Data.ToBytes());
            reader.Disconnect();
        }
        finally
        {
            // Kill sits in finally so socat is stopped even after a failed assertion; using only
            // releases the handle.
            socat.Kill();
        }
    }

    static (Simulator, DefaultUhfReaderManager) OnCan(ReaderProfile profile)
    {
        // Binding port 0 lets the OS choose a free loopback port; disposing the probe frees it for
        // the simulator.
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // Set before the reader's Connect so the CAN layer it opens can find the simulator's port.
        Environment.SetEnvironmentVariable("PCANBASIC_STUB_PORT", port.ToString());
        var sim = new Simulator(new SimulatorOptions { HttpPort = 0, CanPort = port, CanEcuAddress = Ecu, Log = _ => { } }, profile).Start();
        var reader = new DefaultUhfReaderManager(new SenderConfigCanJ1939(Master, Ecu, SenderCanJ1939Channel.USBBUS1, SenderCanJ1939Baudrate.BAUD_250K));
        Assert.True(reader.Connect());
        return (sim, reader);
    }

    [Fact]
    public void CanCarriesShortAndLongRepliesAndALongCommand()
    {
        var (sim, reader) = OnCan(ReaderJobsTests.Profile());
        using (sim)
        {
            Assert.True(reader.DeviceReset().Success);                       // risposta di 4 byte: un frame
            Assert.Equal("MTX-UHF-R4", reader.GetProductCode().Data);         // 14 byte: RTS/CTS/DT/ACK
            Assert.Equal("v3.0.1", reader.GetFirmwareVersion().Data.Version);  // 10 byte: l'ultimo DT ha 4 byte di riempimento
            // Five firmware requests on another task race five product-code requests here, so
            // crossed replies would fail one of the checks; ?. turns a missing reply into a failed
            // equality.
            var other = Task.Run(() => Enumerable.Range(0, 5).Select(_ => reader.GetFirmwareVersion().Data?.Version).ToList());
            Assert.All(Enumerable.Range(0, 5).Select(_ => reader.GetProductCode().Data).ToList(), code => Assert.Equal("MTX-UHF-R4", code));
            Assert.All(other.Result, version => Assert.Equal("v3.0.1", version));
            // The whole section is read, one field changed and written back, so the other fields
            // keep their values.
            var generic = reader.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic).Data;
            generic.InventoryDuration = 42;
            Assert.True(reader.WriteROMParameters(ROMSections.Generic, generic).Success); // comando di 28 byte
            Assert.Equal(42, reader.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic).Data.InventoryDuration);
            reader.Disconnect();
        }
    }

    [Fact]
    public void CanRealTimeTagsReachTagReceived()
    {
        var (sim, reader) = OnCan(ReaderJobsTests.Profile());
        using (sim)
        {
            var seen = new System.Collections.Concurrent.ConcurrentBag<string>();
            var any = new ManualResetEventSlim();
            // Each tag becomes EPC hex/antenna/RSSI; the event is set on the first tag.
            reader.TagReceived += (_, e) => { seen.Add($"{Convert.ToHexString(e.Data.Epc)}/{e.Data.AntennaNumber}/{e.Data.Rssi}"); any.Set(); };
            var generic = reader.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic).Data;
            // The test expects this write to make the simulator push tags without a request.
            generic.OperationalMode = 0x01;
            generic.InventoryDuration = 1;
            Assert.True(reader.WriteROMParameters(ROMSections.Generic, generic).Success);

            Assert.True(any.Wait(5000));
            // Only one event is awaited, so any one of the three profile tags is enough.
            Assert.Contains(seen, t => t is "E28011606000020A1B2C3D01/1/200" or "E28011606000020A1B2C3D02/2/185" or "3000AABBCCDD/4/150");
            reader.Disconnect();
        }
    }

    [Fact]
    public void CanTestTusReturnsTheWholeTestBlock()
    {
        var (sim, reader) = OnCan(ReaderJobsTests.Profile());
        using (sim)
        {
            var reply = reader.TestTus();
            Assert.NotNull(reply);
            // The first two bytes hold 2002 = 0x07D2, low byte first.
            Assert.Equal(new byte[] { 0xD2, 0x07, 0x97, 0x00 }, reply[..4]);                 // len 2 + 2000, stato 0
            // Payload byte i is i modulo 256.
            Assert.Equal(Enumerable.Range(0, 2000).Select(i => (byte)i), reply[4..]);
            reader.Disconnect();
        }
    }

    [Fact]
    public void CanInventoryTooLongForATransferComesAsATusStream()
    {
        var profile = new ReaderProfile();
        // 14 fixed hex digits plus a 10-digit index give 24 hex digits (12 bytes); antennas cycle
        // 1 to 4 and RSSI equals the index.
        for (int i = 0; i < 120; i++)
            profile.Tags.Add(new TagProfile { Epc = $"E2801160600002{i:X10}", Antenna = (byte)(1 + i % 4), Rssi = (byte)i });
        var (sim, reader) = OnCan(profile);
        using (sim)
        {
            // 1924 bytes exceed 1785 = 255 packets × 7 bytes, the J1939 transport-protocol limit.
            var inventory = reader.GetInventory(true, true);       // 4 + 120 x 16 byte > 1785
            Assert.True(inventory.Success, inventory.Message);
            // Sorted RSSIs matching 0 to 119 prove each tag arrived exactly once.
            Assert.Equal(Enumerable.Range(0, 120).Select(i => (byte?)i), inventory.Data.Tags.Select(t => t.Rssi).OrderBy(r => r));
            // Index 59 is 0x3B, padded to ten hex digits.
            Assert.Equal("E2801160600002000000003B", Convert.ToHexString(inventory.Data.Tags.Single(t => t.Rssi == 59).Epc));
            reader.Disconnect();
        }
    }
}
