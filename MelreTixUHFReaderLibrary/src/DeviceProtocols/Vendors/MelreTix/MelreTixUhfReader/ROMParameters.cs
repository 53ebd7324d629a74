/*
 * Converts five reader ROM configuration sections to and from fixed-length byte arrays. Each class
 * has a constant Length, returned by GetExpectedLength. ToBytes allocates exactly that many zeroed
 * bytes and writes fields at fixed offsets, with multi-byte values big-endian. LoadFromBytes
 * throws ArgumentException on null or short input, ignores extra bytes and replaces every
 * property. Validate returns false with the first failing rule's message, or true with an empty
 * message. Neither ToBytes nor LoadFromBytes calls Validate, so values that the narrowing casts
 * would cut or that are out of enum range pass through unchecked.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader
{
    // Section 0x00 (Generic) - 24 bytes, multi-byte fields big-endian
    // off len field
    // 0   1   DeviceAddress
    // 1   1   OperationalMode (0x00 on demand, 0x01 real time, 0x02 buffer)
    // 2   1   InventoryDuration (units of 100 ms)
    // 3   4   Tcp_IpAddress (IPv4, network order)
    // 7   4   Tcp_SubnetMask (IPv4)
    // 11  4   Tcp_Gateway (IPv4)
    // 15  2   Tcp_Port (uint16)
    // 17  4   Serial_BaudRate (uint32)
    // 21  1   Serial_DataBits
    // 22  1   Serial_StopBits
    // 23  1   Serial_Parity (0 None, 1 Odd, 2 Even)
    public class ROMParameters_Generic : IROMParameters
    {
        const int Length = 24;

        public byte DeviceAddress { get; set; }
        public byte OperationalMode { get; set; }
        public byte InventoryDuration { get; set; }
        public IPAddress? Tcp_IpAddress { get; set; }
        public IPAddress? Tcp_SubnetMask { get; set; }
        public IPAddress? Tcp_Gateway { get; set; }
        public int Tcp_Port { get; set; }
        public int Serial_BaudRate { get; set; }
        public int Serial_DataBits { get; set; }
        public int Serial_StopBits { get; set; }
        public ParityType Serial_Parity { get; set; }

        public int GetExpectedLength() => Length;

        public byte[] ToBytes()
        {
            // Fields left unset stay zero, and null addresses are written as IPAddress.Any, four
            // zero bytes at offsets 3, 7 and 11.
            byte[] data = new byte[Length];
            data[0] = DeviceAddress;
            data[1] = OperationalMode;
            data[2] = InventoryDuration;
            (Tcp_IpAddress ?? IPAddress.Any).GetAddressBytes().CopyTo(data, 3);
            (Tcp_SubnetMask ?? IPAddress.Any).GetAddressBytes().CopyTo(data, 7);
            (Tcp_Gateway ?? IPAddress.Any).GetAddressBytes().CopyTo(data, 11);
            // The cast keeps the low 16 bits: port 502 (0x01F6) becomes bytes 0x01 0xF6 at offsets
            // 15 and 16, while 65536 would become 0.
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(15), (ushort)Tcp_Port);
            // Baud rate 115200 is 0x0001C200, written as 00 01 C2 00 at offsets 17 to 20.
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(17), (uint)Serial_BaudRate);
            data[21] = (byte)Serial_DataBits;
            data[22] = (byte)Serial_StopBits;
            data[23] = (byte)Serial_Parity;
            return data;
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null || data.Length < Length)
                throw new ArgumentException($"Generic section requires {Length} bytes.", nameof(data));

            DeviceAddress = data[0];
            OperationalMode = data[1];
            InventoryDuration = data[2];
            // A 4-byte span always gives an IPv4 address, so loaded addresses always pass IsIPv4.
            Tcp_IpAddress = new IPAddress(data.AsSpan(3, 4));
            Tcp_SubnetMask = new IPAddress(data.AsSpan(7, 4));
            Tcp_Gateway = new IPAddress(data.AsSpan(11, 4));
            Tcp_Port = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(15));
            // The unchecked cast turns values above int.MaxValue negative, which Validate then
            // rejects.
            Serial_BaudRate = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(17));
            Serial_DataBits = data[21];
            Serial_StopBits = data[22];
            // The byte is cast without a range check; Enum.IsDefined in Validate is what catches
            // unknown values.
            Serial_Parity = (ParityType)data[23];
        }

        /// <summary>
        /// DeviceAddress, OperationalMode and InventoryDuration are bytes, so they need no check;
        /// the rules run in order and only the first failure is reported.
        /// </summary>
        public bool Validate(out string validationError)
        {
            validationError = string.Empty;

            if (!IsIPv4(Tcp_IpAddress))
                validationError = "Tcp_IpAddress must be an IPv4 address.";
            else if (!IsIPv4(Tcp_SubnetMask))
                validationError = "Tcp_SubnetMask must be an IPv4 address.";
            else if (!IsIPv4(Tcp_Gateway))
                validationError = "Tcp_Gateway must be an IPv4 address.";
            else if (Tcp_Port < 0 || Tcp_Port > 65535)
                validationError = "Tcp_Port must be between 0 and 65535.";
            else if (Serial_BaudRate < 0)
                validationError = "Serial_BaudRate must not be negative.";
            else if (Serial_DataBits < 0 || Serial_DataBits > 255)
                validationError = "Serial_DataBits must be between 0 and 255.";
            else if (Serial_StopBits < 0 || Serial_StopBits > 255)
                validationError = "Serial_StopBits must be between 0 and 255.";
            else if (!Enum.IsDefined(Serial_Parity))
                validationError = "Serial_Parity is not a valid value.";

            return validationError.Length == 0;
        }

        /// <summary>
        /// Null counts as not IPv4, so a new instance fails Validate even though ToBytes would
        /// write zeros for its addresses.
        /// </summary>
        static bool IsIPv4(IPAddress? address)
        {
            return address != null && address.AddressFamily == AddressFamily.InterNetwork;
        }
    }

    // Section 0x02 (Antennas) - 24 bytes = 4 entries x 6 bytes, multi-byte fields big-endian
    // each entry: [Number (0 = unused entry)][IsActive 0/1][TxPower uint16, dBm x100][RxPower uint16, dBm x100]
    public class ROMParameters_Antennas : IROMParameters
    {
        const int EntryCount = 4;
        const int EntryLength = 6;
        /// <summary>
        /// 4 entries of 6 bytes give the 24-byte section.
        /// </summary>
        const int Length = EntryCount * EntryLength;

        /// <summary>
        /// Position in the list, not Number, decides the slot: item i is written at offset i * 6.
        /// </summary>
        public List<AntennaParameters> Antennas { get; set; } = new List<AntennaParameters>();

        public int GetExpectedLength() => Length;

        public byte[] ToBytes()
        {
            // Slots past Antennas.Count stay all zero, which LoadFromBytes reads as unused; with
            // two antennas, bytes 12 to 23 are zero.
            byte[] data = new byte[Length];
            // Requires at most EntryCount non-null items, the limit Validate enforces; a fifth
            // item would index past the array.
            for (int i = 0; i < Antennas.Count; i++)
            {
                int offset = i * EntryLength;
                data[offset] = Antennas[i].Number;
                data[offset + 1] = (byte)(Antennas[i].IsActive ? 1 : 0);
                // Powers are hundredths of a dBm: 2700 (27.00 dBm) is 0x0A8C, written as 0A 8C.
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset + 2), Antennas[i].TxPower);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset + 4), Antennas[i].RxPower);
            }
            return data;
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null || data.Length < Length)
                throw new ArgumentException($"Antennas section requires {Length} bytes.", nameof(data));

            // Unused slots are skipped, so the list is compacted: entries in slots 1 and 3 load as
            // two items and are then saved back into slots 0 and 1.
            Antennas = new List<AntennaParameters>();
            for (int i = 0; i < EntryCount; i++)
            {
                int offset = i * EntryLength;
                if (data[offset] == 0)
                    continue; // unused entry

                Antennas.Add(new AntennaParameters
                {
                    Number = data[offset],
                    IsActive = data[offset + 1] != 0,
                    TxPower = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2)),
                    RxPower = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 4))
                });
            }
        }

        public bool Validate(out string validationError)
        {
            validationError = string.Empty;

            // Number 0 is rejected because it marks an unused slot and would be dropped on the
            // next load; duplicate Numbers are not checked.
            if (Antennas == null)
                validationError = "Antennas list is null.";
            else if (Antennas.Count > EntryCount)
                validationError = $"At most {EntryCount} antennas are allowed.";
            else if (Antennas.Any(x => x == null || x.Number == 0))
                validationError = "Antenna Number must not be 0.";

            return validationError.Length == 0;
        }
    }

    /// <summary>
    /// Values of one 6-byte antenna entry; Number 0 is reserved for empty slots.
    /// </summary>
    public class AntennaParameters
    {
        public byte Number { get; set; }
        public ushort TxPower { get; set; } // dBm x100
        public ushort RxPower { get; set; } // dBm x100
        public bool IsActive { get; set; }
    }

    // Section 0x03 (ChannelsFrequencies) - 69 bytes, multi-byte fields big-endian
    // off len field
    // 0   1   count of frequencies (0..16)
    // 1   64  16 x uint32 frequency in kHz (unused slots 0)
    // 65  2   DwellPerFrequencyMs (uint16)
    // 67  2   DwellPerAntennaMs (uint16)
    public class ROMParameters_FrequenciesChannels : IROMParameters
    {
        const int MaxFrequencies = 16;
        /// <summary>
        /// 1 count byte + 16 × 4 frequency bytes + 2 + 2 dwell bytes = 69.
        /// </summary>
        const int Length = 69;

        public List<uint> Frequencies { get; set; } = new List<uint>();
        public ushort DwellPerFrequencyMs { get; set; }
        public ushort DwellPerAntennaMs { get; set; }

        public int GetExpectedLength() => Length;

        public byte[] ToBytes()
        {
            byte[] data = new byte[Length];
            // Requires Count of at most 16, as Validate checks; frequency i goes at offset 1 + 4i,
            // so the third (i = 2) fills bytes 9 to 12, and unused slots stay zero.
            data[0] = (byte)Frequencies.Count;
            for (int i = 0; i < Frequencies.Count; i++)
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(1 + i * 4), Frequencies[i]);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(65), DwellPerFrequencyMs);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(67), DwellPerAntennaMs);
            return data;
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null || data.Length < Length)
                throw new ArgumentException($"Frequencies section requires {Length} bytes.", nameof(data));

            // The count byte is capped, so a value such as 200 reads only the 16 slots; slots past
            // the count are ignored even when nonzero.
            int count = Math.Min((int)data[0], MaxFrequencies);
            Frequencies = new List<uint>();
            for (int i = 0; i < count; i++)
                Frequencies.Add(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(1 + i * 4)));
            DwellPerFrequencyMs = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(65));
            DwellPerAntennaMs = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(67));
        }

        /// <summary>
        /// Only the list's presence and size are checked; frequency values and dwell times are not.
        /// </summary>
        public bool Validate(out string validationError)
        {
            validationError = string.Empty;

            if (Frequencies == null)
                validationError = "Frequencies list is null.";
            else if (Frequencies.Count > MaxFrequencies)
                validationError = $"At most {MaxFrequencies} frequencies are allowed.";

            return validationError.Length == 0;
        }
    }

    // Section 0x05 (Tags) - 4 bytes
    // [Session 0..3][Target 0 A / 1 B][RfMode: 1,3,5,11,12,13,15][QValue 0..15, 15 = dynamic]
    public class ROMParameters_TAGSection : IROMParameters
    {
        const int Length = 4;

        public SessionType Session { get; set; }
        public TargetType Target { get; set; }
        public RfMode RfMode { get; set; }
        public byte QValue { get; set; }

        public int GetExpectedLength() => Length;

        public byte[] ToBytes()
        {
            // Byte order is Session, Target, RfMode, QValue, with each enum stored as its numeric
            // value.
            return new byte[] { (byte)Session, (byte)Target, (byte)RfMode, QValue };
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null || data.Length < Length)
                throw new ArgumentException($"Tags section requires {Length} bytes.", nameof(data));

            // Casts take any byte value; out-of-range values are kept until Validate flags them.
            Session = (SessionType)data[0];
            Target = (TargetType)data[1];
            RfMode = (RfMode)data[2];
            QValue = data[3];
        }

        public bool Validate(out string validationError)
        {
            validationError = string.Empty;

            // An RfMode byte that no enum member defines fails here even if the other bytes are
            // valid.
            if (!Enum.IsDefined(Session))
                validationError = "Session is not a valid value.";
            else if (!Enum.IsDefined(Target))
                validationError = "Target is not a valid value.";
            else if (!Enum.IsDefined(RfMode))
                validationError = "RfMode is not a valid value.";
            else if (QValue > 15)
                validationError = "QValue must be between 0 and 15.";

            return validationError.Length == 0;
        }
    }

    // Section 0x04 (Reader) - 4 bytes
    // [UseAntennaPortAsIdentifier 0/1][UseTagMemoryAsIdentifier 0/1][UseFastIDMode 0/1][RssiUsageMode: 0 UseLastRead, 1 UseMaximumSeen]
    public class ROMParameters_Reader : IROMParameters
    {
        const int Length = 4;

        public bool UseAntennaPortAsIdentifier { get; set; }
        public bool UseTagMemoryAsIdentifier { get; set; }
        public bool UseFastIDMode { get; set; }
        public RssiUsageMode RssiUsageMode { get; set; }

        public int GetExpectedLength() => Length;

        public byte[] ToBytes()
        {
            // Flags are written as 1 or 0, matching the layout above.
            return new byte[]
            {
                (byte)(UseAntennaPortAsIdentifier ? 1 : 0),
                (byte)(UseTagMemoryAsIdentifier ? 1 : 0),
                (byte)(UseFastIDMode ? 1 : 0),
                (byte)RssiUsageMode
            };
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null || data.Length < Length)
                throw new ArgumentException($"Reader section requires {Length} bytes.", nameof(data));

            // Any nonzero byte reads as true, so a stored 2 loads as true and is saved back as 1.
            UseAntennaPortAsIdentifier = data[0] != 0;
            UseTagMemoryAsIdentifier = data[1] != 0;
            UseFastIDMode = data[2] != 0;
            RssiUsageMode = (RssiUsageMode)data[3];
        }

        public bool Validate(out string validationError)
        {
            validationError = string.Empty;

            // Only the enum needs checking, since every byte value maps to a valid bool.
            if (!Enum.IsDefined(RssiUsageMode))
                validationError = "RssiUsageMode is not a valid value.";

            return validationError.Length == 0;
        }
    }
}
