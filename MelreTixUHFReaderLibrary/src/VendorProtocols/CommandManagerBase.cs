/*
 * Base for vendor protocol managers that sit on top of a transport. The constructor asks
 * SenderFactory for an ISender matching the configuration and subscribes to its Disconnected
 * event. Connect, Disconnect and IsConnected pass straight through to that sender, and its
 * disconnects are re-raised with the manager as source. Subclasses supply command execution,
 * packet framing and response parsing, and can override how a framed packet is wrapped for the
 * sender.
 */
using Microsoft.Extensions.Logging;
using ZentaVan.Library.Senders;


namespace ZentaVan.Library.VendorProtocols
{

    internal abstract class CommandManagerBase : ICommandManager
    {

        protected readonly ILogger _logger;
        protected readonly ISender Sender;
        protected readonly ISenderConfig SenderConfig;

        public abstract CommandResponse ExecuteCommand(byte commandCode, byte[]? commandParams = null, CommandExecutionOptions? options = null);
        /// <summary>
        /// Subclasses turn a command code and its payload into the bytes the sender writes.
        /// </summary>
        protected abstract byte[] BuildCommandPacket(byte commandCode, byte[] payloadData);
        protected abstract CommandResponse GetCommandResponse(byte[] responseData);

        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        public event EventHandler<SenderMessageReceivedEventArgs>? SpontaneousMessage;

        protected CommandManagerBase(ISenderConfig senderConfig, ILogger logger)
        {
            SenderConfig = senderConfig;
            // A null sender from the factory aborts construction, so Sender is never null once an
            // instance exists.
            Sender = SenderFactory.CreateSender(senderConfig, logger) ?? throw new InvalidOperationException("Failed to create Sender.");
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
            _logger.LogInformation("[BaseCmdMng] Started");
            // Subscribed once here, so a transport disconnect reaches this manager's listeners
            // from construction onward.
            Sender.Disconnected += Sender_Disconnected;
        }

        private void Sender_Disconnected(object? sender, DisconnectedEventArgs e)
        {
            // Builds new event args carrying the same error flag and exception, with this manager
            // as sender instead of the transport.
            Disconnected?.Invoke(this, new DisconnectedEventArgs(e.ErrorDetected, e.Exception));
        }
        /// <summary>
        /// Handles receipt of spontaneous (unsolicited) messages. (events)
        /// </summary>
        protected virtual void OnSpontaneousMessageReceived(object? sender, SenderMessageReceivedEventArgs e)
        {
            SpontaneousMessage?.Invoke(this, e);
        }

        public bool Connect()
        {
            return Sender.Connect();
        }

        public bool Disconnect()
        {
            return Sender.Disconnect();
        }
        public bool IsConnected { get => Sender.IsConnected; }

        /// <summary>
        /// The default ignores options and wraps the bytes unchanged; overrides can use the
        /// transport-specific options to build richer command data.
        /// </summary>
        protected virtual ISenderCommandData BuildExecuteCommandData(byte[] commandData, CommandExecutionOptions? options)
        {
            return new ExecuteCommandData
            {
                Data = commandData
            };
        }
    }


    /// <summary>
    /// Represents the response to a protocol command.
    /// </summary>
    internal class CommandResponse
    {
        public bool Success { get; set; }
        public int MessageCode { get; set; }
        public string? Message { get; set; }
        public byte[] RawData { get; set; }
    }

    // Marker/helper classes to keep API shape compatible regardless of caller usage
    internal class CommandExecutionOptions
    {
        public CanOptions? CanOptions { get; set; }
        public TcpOptions? TcpOptions { get; set; }
        public Rs232Options? Rs232Options { get; set; }
        /// <summary>
        /// Optional per-command receive timeout in milliseconds; null means none was given.
        /// </summary>
        public int? ReceiveTimeoutMs { get; set; }
    }
   
    internal class CanOptions
    {
        // usate solo dal ramo CAN
        public byte? CustomPriority { get; set; }  
    }
    internal class TcpOptions 
    {
    }
    internal class Rs232Options
    {
    }
}
