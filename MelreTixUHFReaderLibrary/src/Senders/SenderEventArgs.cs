/*
 * Event payloads raised by senders. BytesReceivedEventArgs carries raw bytes plus a transport tag.
 * For CAN J1939, SenderCanJ1939.RaiseBytesReceived fills MetaData with a CanJ1939Metadata built
 * from the frame ID.
 */
namespace ZentaVan.Library.Senders
{
    public class DisconnectedEventArgs : EventArgs
    {
        public bool ErrorDetected { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Leaves ErrorDetected false and Exception null.
        /// </summary>
        public DisconnectedEventArgs() { }

        public DisconnectedEventArgs(bool errorDetected, Exception exception)
        {
            ErrorDetected = errorDetected;
            Exception = exception;
        }
    }
    public class BytesReceivedEventArgs : EventArgs
    {
        public byte[] RawData { get; }
        public SenderType Transport { get; }
        public object? MetaData { get; }

        public BytesReceivedEventArgs(byte[] rawData, SenderType transport, object? canMetadata = null)
        {
            // A null byte array throws here, so RawData is never null.
            RawData = rawData ?? throw new ArgumentNullException(nameof(rawData));
            Transport = transport;
            MetaData = canMetadata;
        }
    }
    /// <summary>
    /// When IsBroadcast is true, DestinationAddress is null. TotalBytes is the length of RawData.
    /// </summary>
    public class CanJ1939Metadata
    {
        public byte SourceAddress { get; init; } // SA
        public byte? DestinationAddress { get; init; } // DA
        public bool IsBroadcast { get; init; }
        public byte Priority { get; init; }

        // PGN and ID decomposition
        public uint PGN { get; init; }
        /// <summary>
        /// PF and PS are the ID's bytes at bits 16-23 and 8-15, or the announced PGN bytes for an
        /// assembled BAM.
        /// </summary>
        public byte PF { get; init; }
        public byte PS { get; init; }

        public bool IsTp { get; init; } // true if TP.BAM / TP.DT assembled
        public bool IsExtendedTp { get; init; }
        public int? TotalBytes { get; init; }

        public string Channel { get; init; }
        public DateTime? BusTimestamp { get; init; }
    }
    /// <summary>
    /// Tags raw bytes with a device id, a message type and two optional numeric codes.
    /// </summary>
    public class SenderMessageReceivedEventArgs : EventArgs
    {
        public byte[] RawData { get; }
        public SenderMessageType MessageType { get; }
        public int? StandardType { get; }
        public int? StandardSubType { get; }
        public int DeviceId { get; }

        public SenderMessageReceivedEventArgs(int deviceId, byte[] rawData, SenderMessageType messageType, int? standardType = null, int? standardSubType = null)
        {
            DeviceId = deviceId;
            RawData = rawData;
            MessageType = messageType;
            StandardType = standardType;
            StandardSubType = standardSubType;
        }
    }

}
