/*
 * Inventory results: a list of tags, each with EPC bytes and an optional TID, antenna number and
 * RSSI.
 */
namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader
{
    public class InventoryData
    {
        /// <summary>
        /// Initialized to an empty list.
        /// </summary>
        public List<InventoryTagData> Tags { get; set; } = new List<InventoryTagData>();      
    }
    public class InventoryTagData
    {
        public byte[] Epc { get; set; } = null;
        public byte[]? Tid { get; set; } = null;

        public byte? AntennaNumber { get; set; } = null;
        public byte? Rssi { get; set; } = null;
    }
}
