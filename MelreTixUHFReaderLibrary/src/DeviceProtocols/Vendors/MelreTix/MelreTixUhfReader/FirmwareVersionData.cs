using System;

namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader
{
    /// <summary>
    /// Rappresenta la firma del dispositivo. v > 2.x in caso contiene anche "is MIFARE".
    /// Ad esempio:
    /// - v2.3
    /// - v3.0
    /// - v3.0 is MIFARE
    /// </summary>
    public class FirmwareVersionData
    {
        /// <summary>
        /// Plain text; nothing here parses it into numeric version parts.
        /// </summary>
        public string Version { get; set; }
    }
}
