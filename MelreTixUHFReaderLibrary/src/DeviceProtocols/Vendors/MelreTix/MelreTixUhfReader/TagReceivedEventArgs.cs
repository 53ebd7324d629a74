/*
 * Carries one InventoryTagData record to subscribers of a tag-received event.
 */
namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

public class TagReceivedEventArgs : EventArgs
{
    public TagReceivedEventArgs(InventoryTagData data)
    {
        Data = data;
    }

    public InventoryTagData Data { get; private set; }
}
