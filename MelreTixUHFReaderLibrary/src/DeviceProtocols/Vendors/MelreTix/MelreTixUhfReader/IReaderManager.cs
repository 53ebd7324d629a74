/*
 * Declares IReaderManager, an interface with no members to implement.
 */
namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

public interface IReaderManager
{
}
