/*
 * Defines the transport layer, configured by SenderType (Tcp, Rs232, CanJ1939). A sender executes
 * raw byte commands and raises events for received bytes and for disconnection.
 */
namespace ZentaVan.Library.Senders;

public enum SenderMessageType
{
    Standard, Generic, Forced, ValidCanTusTp
}

public enum SenderType
{
    Tcp, Rs232, CanJ1939
}

public interface ISenderConfig
{
    SenderType SenderType { get; }
}

public interface ISenderCommandData
{
    byte[] Data { get; }
}

public interface ISender
{
    ExecuteCommandResult ExecuteCommand(ISenderCommandData data);
    bool Connect();
    bool Disconnect();
    bool IsConnected { get; }
    event EventHandler<DisconnectedEventArgs> Disconnected;
    event EventHandler<BytesReceivedEventArgs> BytesReceived;
}
