namespace ZentaVan.Library.VendorProtocols.MelreTix
{
    /// <summary>
    /// The defaults equal those of TusSession. ReceiveTimeout applies per message; OverallTimeout
    /// is measured from the session start.
    /// </summary>
    internal sealed class TusOptions
    {
        /// <summary>Timeout singolo messaggio: se scade → chiudo la TUS.</summary>
        public TimeSpan ReceiveTimeout { get; init; } = TimeSpan.FromSeconds(3);
        /// <summary>Tempo massimo complessivo per l’intera TUS (wall clock).</summary>
        public TimeSpan OverallTimeout { get; init; } = TimeSpan.FromSeconds(30);
        /// <summary>Se true, accetta chunk solo dalla stessa SA del comando (consigliato).</summary>
        public bool StrictSourceBinding { get; init; } = true;
    }
}
