/*
 * Holds the mutable state of one TUS transfer. Identity fields are fixed at creation, and the
 * session also tracks progress counters, the bytes collected so far, timestamps and timeout
 * limits. A ManualResetEventSlim that starts unsignaled and a shared lock object let a waiting
 * thread and a receiving thread coordinate on the same session.
 */
namespace ZentaVan.Library.VendorProtocols.MelreTix
{
    internal sealed class TusSession
    {
        public byte CommandCode { get; init; }
        public byte? SourceSA { get; init; }
        public byte? DestinationDA { get; init; }
        public uint? PGN { get; init; }
        public byte? PF { get; init; }
        public int? ExpectedChunks { get; init; }
        public Guid CorrelationId { get; } = Guid.NewGuid();
        /// <summary>
        /// Chunk numbering starts at 1, not 0.
        /// </summary>
        public int NextExpectedIndex { get; set; } = 1;
        public bool Closed { get; set; }
        public TusCompletion CompletionReason { get; set; }
        public int ReceivedChunks { get; set; }
        public int BytesReceived { get; set; }
        /// <summary>
        /// Preallocated for 4096 bytes; larger transfers grow the list.
        /// </summary>
        public List<byte> Accumulator { get; } = new(4096);

        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// The defaults of 3 s and 30 s match those in TusOptions.
        /// </summary>
        public TimeSpan ReceiveTimeout { get; init; } = TimeSpan.FromSeconds(3);
        public TimeSpan OverallTimeout { get; init; } = TimeSpan.FromSeconds(30);

        public ManualResetEventSlim MreCompleted { get; } = new(false);
        public object Sync { get; } = new();
    }
}
