/*
 * Declares what every device manager must offer: connecting, disconnecting, checking and being
 * told of disconnection, and product code and serial number queries wrapped in ManagerResult.
 */
using ZentaVan.Library.Senders;

namespace ZentaVan.Library.DeviceProtocols;

public interface IDeviceManager
{
    #region 6 Functions

    bool Connect();
    bool Disconnect();
    bool IsConnected { get; }
    event EventHandler<DisconnectedEventArgs> Disconnected;
    ManagerResult<string> GetProductCode();
    ManagerResult<string> GetSerialNumber();

    #endregion
}
