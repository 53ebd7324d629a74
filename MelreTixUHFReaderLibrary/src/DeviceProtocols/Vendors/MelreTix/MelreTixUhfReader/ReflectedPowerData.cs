/*
 * Holds one reflected-power reading as a decimal return loss.
 */
namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader
{
    public class ReflectedPowerData
    {
        public decimal ReturnLoss { get; set; }
    }


}
