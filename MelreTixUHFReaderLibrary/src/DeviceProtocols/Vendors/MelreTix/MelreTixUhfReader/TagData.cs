/*
 * Holds BlockData, a list of byte arrays that starts empty rather than null.
 */
namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader
{
    public class TagData
    {
        public List<byte[]> BlockData { get; set; } = new List<byte[]>();
    }
}
