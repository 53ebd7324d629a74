/*
 * Internal contract for connecting to a device and executing one command code. It takes optional
 * parameter bytes and execution options and returns a CommandResponse.
 */
using ZentaVan.Library.Senders;

namespace ZentaVan.Library.VendorProtocols;

internal interface ICommandManager
{
    #region 5 functions

    bool Connect();
    bool Disconnect();
    bool IsConnected { get; }
    event EventHandler<DisconnectedEventArgs> Disconnected;
    CommandResponse ExecuteCommand(byte commandCode, byte[]? commandParams = null, CommandExecutionOptions? options = null);

    #endregion
}
