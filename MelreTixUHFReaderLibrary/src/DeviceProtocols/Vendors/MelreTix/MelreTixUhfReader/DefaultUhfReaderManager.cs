/*
 * Gives a UHF RFID reader a typed command interface on top of a DefaultCommandManager built from
 * the same sender config. Each command method packs its arguments into a parameter byte array and
 * sends one command through ExecuteCommand. It then validates the reply with CheckResponseHeader,
 * checks the status byte and decodes the payload starting at ResponseOffset into a ManagerResult.
 * Unsolicited frames arrive through _commandManager_SpontaneousMessage, which turns tag
 * notifications into TagReceived and forwards everything else as SpontaneousMessage, while
 * Disconnected is re-raised with this manager as sender. Firmware updates go over HTTP when the
 * config is a SenderConfigTcp, and otherwise as numbered chunks over the command channel.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ZentaVan.Library.Senders;
using ZentaVan.Library.VendorProtocols;
using ZentaVan.Library.VendorProtocols.MelreTix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

/// <summary>
/// Each instance creates its own command manager, and therefore its own connection, and keeps it
/// private. Code that wants disconnect or unsolicited-frame notifications subscribes to the events
/// declared here, not to the command manager.
/// </summary>
public class DefaultUhfReaderManager : IDefaultUhfReaderManager
{
    /// <summary>
    /// Created once in the constructor and never replaced. Every command, every connect and
    /// disconnect call, and both forwarded events pass through this one object, so all methods of
    /// this class share its connection state.
    /// </summary>
    readonly DefaultCommandManager _commandManager;


    // 4 bytes length and command code included
    const int ResponseOffset = 4;

    /// <summary>
    /// Raised only from _commandManager_Disconnected. The args are a new object carrying the same
    /// ErrorDetected flag and exception, and the sender is this manager.
    /// </summary>
    public event EventHandler<DisconnectedEventArgs>? Disconnected;
    /// <summary>
    /// Gets every unsolicited frame that is not consumed as a tag notification, passed on
    /// unchanged. That includes frames whose message type is neither Generic nor ValidCanTusTp, and
    /// Generic frames whose command byte is not 0x01.
    /// </summary>
    public event EventHandler<SenderMessageReceivedEventArgs>? SpontaneousMessage;
    /// <summary>
    /// Raised once per unsolicited frame whose command byte is 0x01 and that holds a complete EPC
    /// plus antenna and RSSI bytes. Each event carries exactly one InventoryTagData.
    /// </summary>
    public event EventHandler<TagReceivedEventArgs>? TagReceived;

    /// <summary>
    /// Never null after construction, because the constructor falls back to NullLogger.Instance, so
    /// logging calls need no null checks.
    /// </summary>
    readonly ILogger _logger;

    /// <summary>
    /// Read by FirmwareUpdate to choose between HTTP and the chunked command protocol. When it is a
    /// SenderConfigTcp it also supplies the IP address for the upload URL. FirmwareUpdateStandard
    /// reads its SenderType to size chunks.
    /// </summary>
    ISenderConfig _config;

    /// <summary>
    /// The command manager receives the logger argument exactly as passed, so it can get null even
    /// though this class itself falls back to a no-op logger. Both handlers are attached inside the
    /// constructor, before any Connect call is possible, so frames that arrive right after
    /// connecting are already routed.
    /// </summary>
    public DefaultUhfReaderManager(ISenderConfig config, ILogger? logger = null)
    {
        _config = config;
        _commandManager = new DefaultCommandManager(config, logger);
        _logger = logger ?? NullLogger.Instance;


        _commandManager.SpontaneousMessage += _commandManager_SpontaneousMessage;
        _commandManager.Disconnected += _commandManager_Disconnected;

        _logger.LogInformation("[ReaderMng] Started");
    }

    /// <summary>
    /// New args are built from the incoming ones so that handlers see this manager, not the command
    /// manager, as the sender. No state is reset here, and later command calls still go to the same
    /// command manager.
    /// </summary>
    private void _commandManager_Disconnected(object? sender, DisconnectedEventArgs e)
    {
        // Bubble up
        Disconnected?.Invoke(this, new DisconnectedEventArgs(e.ErrorDetected, e.Exception));
    }

    /// <summary>
    /// Unsolicited frames share the reply layout of command responses: bytes 0 and 1 hold the
    /// length, byte 2 the command code. A frame with code 0x01 is read as a tag report: byte 3 is
    /// the EPC length in words, then come the EPC, then one antenna byte and one RSSI byte.
    /// </summary>
    private void _commandManager_SpontaneousMessage(object? sender, SenderMessageReceivedEventArgs e)
    {
        try
        {
            // Only these two message types, and only when raw data is present, are inspected for
            // tag reports. Any other frame skips the parsing and goes straight to the default
            // forward below.
            if ((e.MessageType == SenderMessageType.Generic || e.MessageType == SenderMessageType.ValidCanTusTp) &&
                e.RawData != null)
            {
                var bytes = e.RawData;

                // minimal length for header + at least 1 tag byte is 5
                if (bytes.Length > 5)
                {
                    // Byte 2 holds the command code, as in command replies. The length check above
                    // guarantees at least six bytes, so indexes 2 and 3 always exist here.
                    byte command = bytes[2];
                    if (command == 0x01)
                    {
                        var tagData = new InventoryTagData();
                        // The length comes in 16-bit words and is doubled to get bytes. Example:
                        // byte 3 = 6 gives epcLength 12, so the frame needs at least 4 + 12 + 2 =
                        // 18 bytes. The EPC then sits at indexes 4 to 15, the antenna at 16 and
                        // RSSI at 17. Any bytes past index 17 are ignored.
                        int epcLength = bytes[3] * 2;

                        // check if array is long enough for epc
                        if (bytes.Length >= 4 + epcLength + 2)
                        {
                            tagData.Epc = new byte[epcLength];
                            Array.Copy(bytes, 4, tagData.Epc, 0, epcLength);

                            // antenna + RSSI follow the EPC
                            tagData.AntennaNumber = bytes[4 + epcLength];
                            tagData.Rssi = bytes[4 + epcLength + 1];

                            // forward to TagReceived
                            var args = new TagReceivedEventArgs(tagData);
                            // Handlers run synchronously inside this callback. If one of them
                            // throws, the exception is caught at the end of this method and logged
                            // as a lost message.
                            TagReceived?.Invoke(this, args);
                        }

                        // A 0x01 frame too short for its declared EPC also returns here. It
                        // reaches neither TagReceived nor SpontaneousMessage and is not logged.
                        return;
                    }
                }
            }

            // Default
            SpontaneousMessage?.Invoke(this, e);

        }
        catch (Exception ex)
        {
            // Exceptions from parsing or from any subscriber stop here, so none of them propagate
            // back into the command manager that raised the event.
            _logger.LogError(ex, "[ReaderMng] Spontaneous message lost");
        }

    }

    /// <summary>
    /// Any exception from the command manager is turned into false, so callers cannot tell a thrown
    /// error from a refused connection. The exception is not logged.
    /// </summary>
    public bool Connect()
    {
        try
        {
            return _commandManager.Connect();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Mirrors Connect: an exception from the command manager becomes false and is not logged.
    /// </summary>
    public bool Disconnect()
    {
        try
        {
            return _commandManager.Disconnect();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Asks the command manager on every read rather than caching a value. An exception while
    /// reading is reported as not connected.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            try
            {
                return _commandManager.IsConnected;
            }
            catch
            {
                return false;
            }
        }
    }

    // 0x00E9 – ReadProductCode
    public ManagerResult<string> GetProductCode()
    {
        // Shows the flow every command method here follows: execute, check that the transport
        // succeeded, validate the header, require status 0x00, then decode the payload from
        // ResponseOffset. On a non-zero device status only MessageCode is set, to that status
        // byte, and Message is left unset.
        var result = new ManagerResult<string>();
        try
        {
            const byte CommandCode = UhfReaderCommandCode.ProductCode;

            // Call command manager
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                commandParams: null);

            // A transport-level failure passes on the command manager's own MessageCode, with its
            // message prefixed.
            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            // A header mismatch always maps to InvalidResponseFormat, whatever the reason
            // CheckResponseHeader gave. That reason becomes the Message.
            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            // Only after a valid header does the status byte mean anything; CheckResponseHeader
            // sets it to 0xFF when it returns false.
            if (status != 0x00)  // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // Data starts after 4-byte length+command+status header
            const int DataOffset = ResponseOffset;
            const int ExpectedLength = 5; // ASCII string

            // Five payload bytes are the minimum, but the whole payload after the header is
            // decoded, so a longer code is returned in full. Example: a 12-byte reply gives an
            // 8-character string before trimming.
            if (response.RawData!.Length < DataOffset + ExpectedLength)
            {
                result.Success = false;
                result.Message = "ProductCode payload missing.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            // Trim removes NUL characters from both ends only; a NUL in the middle stays. Bytes
            // above 0x7F decode as '?' under ASCII.
            string productCode = Encoding.ASCII.GetString(response.RawData, DataOffset, response.RawData.Length - DataOffset);

            // If string was zero padded match correctly
            productCode = productCode.Trim('\0');

            result.Success = true;
            result.Data = productCode;
        }
        catch (Exception ex)
        {
            result.Success = false;
            // Any exception, including a null RawData despite a successful response, lands here as
            // GenericException with the exception text appended.
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
            result.Message = "Exception during GetProductCode: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Returns a constant string with Success true and sends no command, so it succeeds even while
    /// disconnected.
    /// </summary>
    public ManagerResult<string> GetSerialNumber()
    {
        return new ManagerResult<string>
        {
            Success = true,
            Data = "1111-1111-1111-1111",
        };
    }

    // 0x0034 – GetFirmwareVersion
    public ManagerResult<FirmwareVersionData> GetFirmwareVersion()
    {
        // Same flow and checks as GetProductCode, differing only in command code and result type.
        var result = new ManagerResult<FirmwareVersionData>();

        try
        {
            const byte CommandCode = UhfReaderCommandCode.ReadFirmwareVersion;

            // Call command manager
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                commandParams: null);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)  // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // Data starts after 4-byte length+command+status header
            const int DataOffset = ResponseOffset;
            const int ExpectedLength = 5; // ASCII string "1.2.3"

            // The five-byte minimum fits a version such as 1.2.3. Longer strings such as 1.10.2
            // are still returned whole, since the entire payload is decoded.
            if (response.RawData!.Length < DataOffset + ExpectedLength)
            {
                result.Success = false;
                result.Message = "FirmwareVersion payload missing.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            string version = Encoding.ASCII.GetString(response.RawData, DataOffset, response.RawData.Length - DataOffset);

            // If string was zero padded match correctly
            version = version.Trim('\0');

            result.Success = true;
            // The version is kept as trimmed text; no parsing into numeric parts happens here.
            result.Data = new FirmwareVersionData { Version = version };
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
            result.Message = "Exception during GetFirmwareVersion: " + ex.Message;
        }

        return result;
    }

    // 0x0033 – FirmwareUpdate
    public ManagerResultBase FirmwareUpdate(byte[] binaryByteCode, Action<int>? progressCallback)
    {
        // The choice depends on the config's runtime type, not on its SenderType property. A
        // SenderConfigTcp always uploads over HTTP; any other config uses the chunked command
        // protocol.
        if (_config is SenderConfigTcp)
        {
            // Blocks the calling thread until the HTTP upload completes. ConfigureAwait(false)
            // inside FirmwareUpdateAsync keeps its continuations off the caller's synchronization
            // context, so this blocking wait does not deadlock on a single-threaded context.
            return FirmwareUpdateAsync(binaryByteCode, progressCallback).GetAwaiter().GetResult();
        }
        else
        {
            return FirmwareUpdateStandard(binaryByteCode, progressCallback);            
        } 
    }

    /// <summary>
    /// Posts the whole image in one request to port 80 at /ota_update_app on the configured
    /// address. The command channel is not used, so no block numbering, status byte or
    /// CheckResponseHeader applies. The binary is not checked for null or emptiness here.
    /// </summary>
    private async Task<ManagerResultBase> FirmwareUpdateAsync(byte[] binaryByteCode, Action<int>? progressCallback)
    {
        var result = new ManagerResultBase();

        try
        {
            // The cast holds because FirmwareUpdate calls this method only when _config is a
            // SenderConfigTcp.
            var config = (SenderConfigTcp)_config;
            var IpAddress = config.IpAddress;
            int PortNumber = 80;

            string url = $"http://{IpAddress}:{PortNumber}/ota_update_app";

            // A new HttpClient per update, disposed when the block ends. Its default timeout, 100
            // seconds, covers the whole upload, and a timeout surfaces as an exception in the
            // catch below.
            using (var client = new HttpClient())
            {
                // Create progress-wrapped stream content
                var content = new ProgressableStreamContent(binaryByteCode, (sent, total) =>
                {
                    // Rounds up, so any bytes sent report at least 1 percent. Example: 512 of 1000
                    // bytes gives 51.2, reported as 52. The final step reports 100.
                    int percent = (int)Math.Ceiling((sent * 100.0 / total));
                    progressCallback?.Invoke(percent);
                }, 512);


                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Send POST
                var response = await client.PostAsync(url, content).ConfigureAwait(false);
                // The response body is read before the status check, but its text is not used in
                // the result.
                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Any 2xx status counts as success. Any other status maps to DeviceCommandError,
                // and the HTTP status code itself is not copied into the result.
                if (response.IsSuccessStatusCode)
                {
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    result.Message = "Command execution failed.";
                    result.MessageCode = UhfReaderManagerErrorCodes.DeviceCommandError;
                    return result;
                }
            }

        }
        catch (Exception ex)
        {
            // Connection errors, timeouts and a bad address all end here as GenericException,
            // carrying the exception text.
            result.Success = false;
            result.Message = "Exception during FirmwareUpdate: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    /// <summary>
    /// Sends the image as numbered blocks with the FirmwareUpdate command, waiting for each
    /// acknowledgement before sending the next, and ends with a terminator block whose index is
    /// 0xFFFF. Although public, it does not look at the config type, so calling it directly on a
    /// TCP connection uses the command channel instead of HTTP.
    /// </summary>
    public ManagerResultBase FirmwareUpdateStandard(byte[] binaryByteCode, Action<int>? progressCallback)
    {
        const byte CommandCode = UhfReaderCommandCode.FirmwareUpdate;

        ManagerResultBase result = new ManagerResultBase();

        try
        {
            // Null or empty input stops before anything is sent, so the device never receives a
            // terminator without data blocks.
            if (binaryByteCode == null || binaryByteCode.Length == 0)
            {
                result.Success = false;
                result.Message = "Firmware binary is empty.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            // Each frame carries 2 index bytes plus the chunk, so a full chunk sends 252 parameter
            // bytes, or 2502 when the sender type is Tcp.
            int chunkSize = 250; // Adjust according to protocol constraints
            if (_config.SenderType == SenderType.Tcp)
            {
                // Frame max size is much bigger in TCP
                chunkSize = chunkSize * 10;
            }

            // Ceiling division. Example: 1000 bytes in 250-byte chunks gives 4 chunks; 1001 bytes
            // gives 5, and the last one holds a single byte.
            int totalChunks = (binaryByteCode.Length + chunkSize - 1) / chunkSize;

            // Send Data chunks
            for (int i = 0; i < totalChunks; i++)
            {
                int offset = i * chunkSize;
                int remaining = binaryByteCode.Length - offset;
                // Only the last chunk can be shorter than chunkSize; every earlier chunk is
                // exactly chunkSize bytes.
                int currentChunkSize = Math.Min(chunkSize, remaining);

                byte[] chunk = new byte[2 + currentChunkSize];
                // The block index is big-endian in the first two bytes. Example: i = 300 is sent
                // as 0x01 0x2C, followed by the chunk's data.
                chunk[0] = (byte)((i >> 8) & 0xFF);
                chunk[1] = (byte)(i & 0xFF);

                Array.Copy(binaryByteCode, offset, chunk, 2, currentChunkSize);

                // Each chunk waits up to 10000 ms for its acknowledgement, instead of the command
                // manager's default.
                var response = _commandManager.ExecuteCommand(
                    CommandCode,
                    commandParams: chunk,
                    options: new CommandExecutionOptions
                    {
                        ReceiveTimeoutMs = 10000, 
                    });

                // A failed chunk aborts the update and names the chunk index in the message. No
                // terminator is sent, and blocks already accepted by the device stay sent.
                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed at chunk {i}: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                byte status;
                string errorMessage;
                // Each chunk's reply must echo the FirmwareUpdate command code, so a stray reply
                // to another command stops the update as InvalidResponseFormat.
                if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                // A non-zero status on any chunk also aborts without a terminator. The device's
                // status becomes MessageCode, and Message stays unset.
                if (status != 0x00) // STATUS_OK
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }


                // Report progress if callback is supplied
                int percent = (int)(((i + 1) * 100.0) / totalChunks);
                // Progress is floored from the chunks acknowledged so far. Example: with 3 chunks
                // it reports 33, 66, then 100. After each report the loop sleeps 5 ms before
                // sending the next chunk.
                progressCallback?.Invoke(percent);

                // 5 ms delay avoid buffer overrun
                System.Threading.Thread.Sleep(5);
            }

            // Send final chunk with 0xFFFF as the block index
            byte[] finalChunk = new byte[] { 0xFF, 0xFF };

            // The terminator frame is the index 0xFFFF with no data bytes. It uses the same 10000
            // ms timeout as the data chunks.
            var finalResponse = _commandManager.ExecuteCommand(
                CommandCode,
                commandParams: finalChunk,
                options: new CommandExecutionOptions
                {
                    ReceiveTimeoutMs = 10000, 
                });

            if (!finalResponse.Success)
            {
                result.Success = false;
                result.Message = $"Final firmware chunk failed: {finalResponse.Message}";
                result.MessageCode = finalResponse.MessageCode;
                return result;
            }

            // For the terminator only a non-empty reply is required. Its header and status byte
            // are not checked, so any reply of at least one byte counts as success.
            if (finalResponse.RawData == null || finalResponse.RawData.Length == 0)
            {
                result.Success = false;
                result.Message = "Empty response after firmware update.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during FirmwareUpdate: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }


    // 0x0030 – Reset Device
    public ManagerResultBase DeviceReset()
    {
        // Sends no parameters and has no payload to decode. Success means the device acknowledged
        // with status 0x00.
        const byte CommandCode = UhfReaderCommandCode.DeviceReset;

        ManagerResultBase result = new ManagerResultBase();

        try
        {
            // Call command manager
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                commandParams: null);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)  // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ResetDevice: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x0039 – Set Device Activation State
    public ManagerResultBase SetDeviceActivationState(bool isActive)
    {
        // Carries a single parameter byte. Only the two values 0x01 and 0x00 can be produced from
        // the bool.
        const byte CommandCode = UhfReaderCommandCode.SetActivationStatus;
        ManagerResultBase result = new ManagerResultBase();

        try
        {
            byte[] paramsBytes = new byte[]
            {
                (byte)(isActive ? 0x01 : 0x00) // 0x01 = Active, 0x00 = Disabled
            };

            // Uses the command manager's default timeout.
            var response = _commandManager.ExecuteCommand(CommandCode, paramsBytes);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00) // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during SetDeviceActivationState: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x00FE – Read Reflected Power
    public ManagerResult<ReflectedPowerData> ReadReflectedPower(byte antennaNumber)
    {
        const byte CommandCode = UhfReaderCommandCode.ReadReflectedPower;
        ManagerResult<ReflectedPowerData> result = new ManagerResult<ReflectedPowerData>();

        try
        {
            // The antenna number is sent as given; no range is checked here.
            byte[] paramsBytes = new byte[] { antennaNumber };

            // Waits up to 10000 ms, longer than the default used by most other commands.
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                paramsBytes, 
                new CommandExecutionOptions() { ReceiveTimeoutMs = 10000 });

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            int dataOffset = ResponseOffset;
            const int ExpectedDataLength = 2;

            if (response.RawData!.Length < dataOffset + ExpectedDataLength)
            {
                result.Success = false;
                result.Message = "Empty or invalid reflected power response.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            // The payload is a big-endian 16-bit value. Bytes after the first two payload bytes
            // are ignored.
            ushort rawReturnLoss = (ushort)((response.RawData[dataOffset] << 8) | response.RawData[dataOffset + 1]);

            // The raw value is in tenths. Example: 0x01 0x2C is 300, which gives a ReturnLoss of
            // 30.0. Decimal division keeps the tenth exact.
            decimal returnLoss = rawReturnLoss / 10.0M;

            result.Success = true;
            result.Data = new ReflectedPowerData
            {
                ReturnLoss = returnLoss,
            };
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ReadReflectedPower: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x00D4 – Perform Antennas Autotuning
    public ManagerResultBase PerformAntennasAutotuning()
    {
        // Sends no parameters and uses the default timeout. Only the reply's header and status
        // byte are checked, and no tuning values come back.
        const byte CommandCode = UhfReaderCommandCode.AutoTuningAntennas;
        var result = new ManagerResultBase();
        try
        {
            var response = _commandManager.ExecuteCommand(CommandCode);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during PerformAntennasAutotuning: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x003D – Write ROM parameter section
    public ManagerResultBase WriteROMParameters<T>(ROMSections section, T data) where T : IROMParameters, new()
    {
        // The frame is the section byte followed by the bytes produced by data.ToBytes(). Nothing
        // ties section to T, so the caller must pass a section whose layout matches T.
        const byte CommandCode = UhfReaderCommandCode.WriteRomParameters;

        ManagerResultBase result = new ManagerResultBase();

        try
        {
            // For a value-type T this check never fires, because a value type is never null. The
            // constraint new() does not restrict T to classes.
            if (data == null)
            {
                result.Success = false;
                result.Message = "ROM parameter data is null.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            // ToBytes defines the section's byte layout; this method only adds the section byte in
            // front. A null or empty result is refused before anything is sent.
            byte[] sectionData = data.ToBytes();

            if (sectionData == null || sectionData.Length == 0)
            {
                result.Success = false;
                result.Message = "ROM parameter data serialization failed.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            // Build new byte[] with section code first, followed by the data payload
            byte[] paramsBytes = new byte[1 + sectionData.Length];
            paramsBytes[0] = (byte)section;  // First byte = section ID (0x00–0x07)
            // Example: a 10-byte serialized section gives an 11-byte parameter array, with the
            // section ID at index 0.
            Array.Copy(sectionData, 0, paramsBytes, 1, sectionData.Length);

            // Call command manager delegate
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                commandParams: paramsBytes,
                options: new CommandExecutionOptions
                {
                    ReceiveTimeoutMs = 10000, 
                });

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat; 
                return result;
            }

            if (status != 0x00)  // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during WriteROMParameters: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x003E – Read ROM parameter section
    public ManagerResult<T> ReadROMParameters<T>(ROMSections section) where T : IROMParameters, new()
    {
        // Reads one section into a new T. As with the write, section and T must describe the same
        // layout; nothing here checks that they match.
        const byte CommandCode = UhfReaderCommandCode.ReadRomParameters;

        ManagerResult<T> result = new ManagerResult<T>();

        try
        {
            // One byte param section id
            byte[] paramsBytes = new byte[] { (byte)section };
            // Sends one parameter byte with the default timeout.
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                paramsBytes);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)  // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // Solve expected length
            T paramData = new T();
            // A fresh T supplies the minimum payload length, so the check below works without an
            // instance from the caller.
            int expectedLength = paramData.GetExpectedLength();

            const int dataOffset = ResponseOffset;

            // Example: if GetExpectedLength returns 16, the reply must be at least 4 + 16 = 20
            // bytes long.
            if (response.RawData!.Length < dataOffset + expectedLength)
            {
                result.Success = false;
                result.Message = "Empty or invalid reflected power response.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            // LoadFromBytes receives every byte after the header, which can be more than
            // GetExpectedLength. How any extra bytes are handled is up to T.
            paramData.LoadFromBytes(response.RawData
                .Skip(dataOffset)
                .ToArray());

            result.Success = true;
            result.Data = paramData;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ReadROMParameters: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x0031 – Reset ROM parameter section to default values
    public ManagerResultBase ResetROMParametersToDefault(ROMSections section)
    {
        // Sends one section byte with the default timeout. No section contents come back; reading
        // the restored values takes a separate ReadROMParameters call.
        const byte CommandCode = UhfReaderCommandCode.ResetRomParametersToDefault;
        var result = new ManagerResultBase();

        try
        {
            // 1 byte param section id
            byte[] paramsBytes = new byte[] { (byte)section };

            // Call command manager
            var response = _commandManager.ExecuteCommand(
                CommandCode, 
                paramsBytes);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // Success
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ResetROMParametersToDefault: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x0018 – GetInventory
    public ManagerResult<InventoryData> GetInventory(
        bool includeAntenna,
        bool includeRSSI,
        int? timeoutMs = null)
    {
        // Asks for one inventory round. The two flags both shape the request and tell the parser
        // below which optional bytes to expect in each tag record.
        const byte CommandCode = UhfReaderCommandCode.GetInventory;
        var result = new ManagerResult<InventoryData>();

        try
        {
            // Prepare params: if includeAntenna=true, first byte = 0x01, else 0x00
            // if includeRSSI=true, second byte = 0x01, else 0x00
            byte[] paramsBytes = new byte[2];
            // The flag bytes are 0x01 or 0x00, antenna first. The parser assumes the reply
            // includes antenna and RSSI bytes exactly when they were requested here.
            paramsBytes[0] = includeAntenna ? (byte)0x01 : (byte)0x00;
            paramsBytes[1] = includeRSSI ? (byte)0x01 : (byte)0x00;

            CommandResponse response;

            // A null timeout uses the command manager's default. Any other value, including zero
            // or a negative number, is passed through unchecked.
            if (timeoutMs != null)
            {
                response = _commandManager.ExecuteCommand(
                    CommandCode,
                    paramsBytes,
                    new CommandExecutionOptions
                    {
                        ReceiveTimeoutMs = timeoutMs.Value,
                    });
            }
            else
            {
                response = _commandManager.ExecuteCommand(
                    CommandCode,
                    paramsBytes);
            }
            

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            // Validate command header (length, command code, status byte)
            byte status;
            string errorMessage;
            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat; // Invalid header
                return result;
            }

            if (status != 0x00) // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // Actual data  start 4
            const int dataOffset = ResponseOffset; 

            // Create inventory container
            InventoryData inventoryData = new InventoryData();

            // Parse each tag entry sequentially
            int pos = dataOffset;

            // Each record is: EPC word count, TID word count, EPC bytes, TID bytes, then antenna
            // and RSSI bytes when requested. Records follow one another until the payload ends. A
            // reply with no bytes after the header gives an empty tag list and success.
            while (pos < response.RawData!.Length)
            {
                // Minimal structure: 1 (EPC length) + 1 (TID length) + epcBytes + tidBytes + [1 antenna] + [1 RSSI]
                if (pos >= response.RawData!.Length)
                    break;

                // Read EPC length (in 16-bit words), convert to byte count = epcLengthWords * 2
                byte epcLengthWords = response.RawData[pos++];
                // Both lengths are read before either data block, and both are in 16-bit words.
                byte tidLengthWords = response.RawData[pos++];

                // Example: EPC 6 words and TID 0 words give 12 EPC bytes and no TID. With both
                // flags set, that record takes 2 + 12 + 1 + 1 = 16 bytes.
                int epcByteCount = epcLengthWords * 2;
                int tidByteCount = tidLengthWords * 2;

                // Ensure enough bytes remain for EPC + TID data
                if (pos + epcByteCount + tidByteCount > response.RawData!.Length)
                {
                    // A truncated EPC or TID fails the whole call, but Data still holds every tag
                    // parsed before it.
                    result.Success = false;
                    result.Message = "Inventory payload incomplete.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse; // Payload incomplete
                    result.Data = inventoryData;
                    return result;
                }

                // Build a tag object
                InventoryTagData tag = new InventoryTagData();

                // When the TID count is zero the record carries only the EPC, and Tid stays unset
                // on the tag.
                if (tidLengthWords > 0)
                {

                    // Read EPC1
                    tag.Epc = new byte[epcByteCount];
                    Array.Copy(response.RawData, pos, tag.Epc, 0, epcByteCount);
                    pos += epcByteCount;

                    // Read TID
                    tag.Tid = new byte[tidByteCount];
                    Array.Copy(response.RawData, pos, tag.Tid, 0, tidByteCount);
                    pos += tidByteCount;
                }
                else {

                    // Only EPC is included

                    // Read EPC1
                    tag.Epc = new byte[epcByteCount];
                    Array.Copy(response.RawData, pos, tag.Epc, 0, epcByteCount);
                    pos += epcByteCount;
                }


                // Antenna (optional)
                if (includeAntenna)
                {
                    
                    // A record cut off before its antenna or RSSI byte ends parsing. That tag is
                    // dropped, and the call still succeeds with the tags parsed before it.
                    if (pos >= response.RawData.Length)
                        break;

                    tag.AntennaNumber = response.RawData[pos++];
                    
                }

                // RSSI (optional)
                if (includeRSSI)
                {
                    if (pos >= response.RawData.Length)
                        break;

                    tag.Rssi = response.RawData[pos++];
                }

                // Finally, add the parsed tag to  list
                inventoryData.Tags.Add(tag);
            }

            // If we got here without error, mark as success
            result.Success = true;
            result.Data = inventoryData;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during GetInventory: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x0006 – Read tags stored in the tag buffer
    public ManagerResult<InventoryData> ReadBufferData(byte maxRecords, bool deleteAfterReading)
    {
        // Fetches up to maxRecords stored tags; the buffer fills with tags read while no host
        // command asked for them. maxRecords is sent as given, so zero is not rejected here.
        const byte CommandCode = UhfReaderCommandCode.ReadBufferData;
        var result = new ManagerResult<InventoryData>();

        try
        {
            // Prepare 2 params: maxrecords and deleteafterreading.
            byte[] paramsBytes = new byte[]
            {
                maxRecords,
                0x00
            };

            if (deleteAfterReading)
            {
                // The second byte is 0x01 only when deleteAfterReading is set, and that deletion
                // happens on the device.
                paramsBytes[1] = 0x01;
            }

            // Call command manager 
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                paramsBytes);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            // Validate command header (length, command code, status byte)
            byte status;
            string errorMessage;
            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat; // Invalid header
                return result;
            }

            if (status != 0x00) // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // Actual data  start 4
            const int dataOffset = ResponseOffset; 

            // Create inventory container
            InventoryData inventoryData = new InventoryData();

            // Parse each tag entry sequentially
            int pos = dataOffset;

            // Each record here always carries an antenna and an RSSI byte and has no TID. Example:
            // an EPC of 6 words makes a record of 1 + 12 + 1 + 1 = 15 bytes.
            while (pos < response.RawData!.Length)
            {
                // Minimal structure is 1 (EPC length) + epcBytes (+ EPC length x2) + 1 antenna number and 1 RSSI

                // Buffer overflow
                if (pos >= response.RawData!.Length)
                    break;

                // Read EPC length (in 16-bit words) and convert it into byte count
                byte epcLengthWords = response.RawData[pos++];
                int epcByteCount = epcLengthWords * 2;

                // Each tag has epc +  antenna no. + RSSI (epc1 word count)
                if (pos + epcByteCount > response.RawData!.Length)
                {
                    // An EPC longer than the remaining bytes fails the call, but Data still holds
                    // every tag parsed before it.
                    result.Success = false;
                    result.Message = "ReadBufferData payload incomplete.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse; // Payload incomplete
                    result.Data = inventoryData;
                    return result;
                }

                InventoryTagData tag = new InventoryTagData();
                tag.Epc = new byte[epcByteCount];
                Array.Copy(response.RawData, pos, tag.Epc, 0, epcByteCount);

                pos += epcByteCount;

                // A missing antenna or RSSI byte ends the loop without adding the tag, and the
                // result stays successful.
                if (pos >= response.RawData.Length)
                    break;

                tag.AntennaNumber = response.RawData[pos++];

                if (pos >= response.RawData.Length)
                    break;

                tag.Rssi = response.RawData[pos++];

                // Add the parsed tag data to list
                inventoryData.Tags.Add(tag);
            }


            // Success
            result.Success = true;
            result.Data = inventoryData;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ReadBufferData: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x0007 – Read Buffer's Tag Count
    public ManagerResult<long> ReadBufferDataCount()
    {
        // Reads how many tags the buffer holds, with no parameters and the default timeout.
        ManagerResult<long> result = new ManagerResult<long>();

        try
        {
            const byte CommandCode = UhfReaderCommandCode.ReadBufferDataCount;

            // Call command manager
            var response = _commandManager.ExecuteCommand(
                CommandCode,
                commandParams: null);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)  // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // Data starts after 4-byte length+command+status header
            const int DataOffset = ResponseOffset;
            const int ExpectedLength = 4; // Tag count is 4 bytes

            if (response.RawData!.Length < DataOffset + ExpectedLength)
            {
                result.Success = false;
                result.Message = "ReadBufferDataCount payload missing.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            // BitConverter uses the host's byte order, little-endian on common platforms, unlike
            // the big-endian fields elsewhere in this class. Example: 0x0A 0x00 0x00 0x00 reads as
            // 10 on a little-endian host. The value is stored as long so the full unsigned 32-bit
            // range fits.
            long count = BitConverter.ToUInt32(response.RawData
                .Skip(DataOffset)
                .Take(4)
                .ToArray(), 0);

            result.Success = true;
            result.Data = count;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
            result.Message = "Exception during ReadBufferDataCount: " + ex.Message;
        }

        return result;
    }

    // 0x0008 – Reset Buffer
    public ManagerResultBase ResetBuffer()
    {
        // Sends no parameters and returns no payload; only status 0x00 counts as success.
        var result = new ManagerResultBase();

        try
        {
            const byte CommandCode = UhfReaderCommandCode.ResetBuffer;

            // Call command manager (no additional params)
            var response = _commandManager.ExecuteCommand(CommandCode);

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat; // Invalid header
                return result;
            }

            if (status != 0x00) // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }


            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ResetBuffer: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x001E – Program tag – Write tag EPC
    public ManagerResultBase ProgramTagEpc(
        byte[] currentEpc,
        byte[] password,
        byte[] newEpcValue)
    {
        // Writes a new EPC to the tag identified by currentEpc, using a four-byte access password.
        const byte CommandCode = UhfReaderCommandCode.ProgramTagEpc;
        var result = new ManagerResultBase();

        try
        {
            // The password must be exactly four bytes. Both EPCs must be non-empty, but their
            // lengths are not checked any further.
            if (currentEpc == null || currentEpc.Length == 0 ||
                password == null || password.Length != 4 ||
                newEpcValue == null || newEpcValue.Length == 0)
            {
                result.Success = false;
                result.Message = "Invalid input parameters for ProgramTagEpc.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            // The word count is the byte length halved, then sent as a single byte. Example: a
            // 12-byte EPC sends 6.
            ushort epcWordCount = (ushort)(currentEpc.Length / 2);

            List<byte> paramsList = new List<byte>();

            // Layout: EPC word count, current EPC, password, new EPC. No separate length field is
            // sent for the new EPC.
            paramsList.Add((byte)epcWordCount);

            paramsList.AddRange(currentEpc);
            paramsList.AddRange(password);
            paramsList.AddRange(newEpcValue);

            var response = _commandManager.ExecuteCommand(CommandCode, paramsList.ToArray());

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat; 
                return result;
            }

            if (status != 0x00)
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ProgramTagEpc: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }


    // 0x0019 – Read Tag Data
    public ManagerResult<TagData> ReadTagData(
        byte[] currentEpc,
        byte[] password,
        TagMemoryBank memoryBank,
        uint startAddress,
        byte wordCount)
    {
        // Reads wordCount 16-bit words from one memory bank of the tag identified by currentEpc.
        // The data comes back as a list of two-byte blocks.
        const byte CommandCode = UhfReaderCommandCode.ReadTagData;
        var result = new ManagerResult<TagData>();

        try
        {
            // wordCount must be from 1 to 64. The password must be four bytes, and the EPC must be
            // non-empty.
            if (currentEpc == null || currentEpc.Length == 0 ||
                password == null || password.Length != 4 ||
                wordCount == 0 || wordCount > 64)
            {
                result.Success = false;
                result.Message = "Invalid input parameters for ReadTagData.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            // EPC word count = byte count / 2
            ushort epcWordCount = (ushort)(currentEpc.Length / 2);

            List<byte> paramsList = new List<byte> { (byte)epcWordCount };
            paramsList.AddRange(currentEpc);
            paramsList.AddRange(password);

            // The memory bank is sent as its enum byte value.
            paramsList.Add((byte)memoryBank);

            // The start address goes out big-endian over four bytes. Example: 0x00000102 is sent
            // as 00 00 01 02. For a 12-byte EPC the whole parameter block is 1 + 12 + 4 + 1 + 4 +
            // 1 = 23 bytes.
            paramsList.Add((byte)((startAddress >> 24) & 0xFF));
            paramsList.Add((byte)((startAddress >> 16) & 0xFF));
            paramsList.Add((byte)((startAddress >> 8) & 0xFF));
            paramsList.Add((byte)(startAddress & 0xFF));

            paramsList.Add(wordCount);

            var response = _commandManager.ExecuteCommand(CommandCode, paramsList.ToArray());

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            // The reply must hold at least the requested words. Example: wordCount 4 needs at
            // least 4 + 8 = 12 bytes.
            int expectedDataBytes = 2 * wordCount;

            int dataOffset = ResponseOffset; 

            if (response.RawData!.Length < dataOffset + expectedDataBytes)
            {
                result.Success = false;
                result.Message = "Empty or invalid reflected power response.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            int pos = ResponseOffset;

            int remainingLen = response.RawData!.Length - pos;

            // The payload after the header must be a whole number of words; an odd byte count is
            // reported as CorruptedResponse.
            if (remainingLen % 2 != 0)
            {
                result.Success = false;
                result.Message = "ReadTagData command failed.";
                result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                return result;
            }

            // Fill in data blocks, ignore unsent part
            List<byte[]> dataBlocks = new List<byte[]>();
            // Every word after the header is returned, so a reply longer than requested yields
            // more than wordCount blocks. Each block is a new two-byte array in reply order.
            for (int i = pos; i < response.RawData.Length; i += 2)
            {
                byte[] word = new byte[] {
                    response.RawData[i],
                    response.RawData[i + 1]
                };
                dataBlocks.Add(word);
            }

            result.Success = true;
            result.Data = new TagData
            {
                BlockData = new List<byte[]>(dataBlocks),
            };
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during ReadTagData: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x001A – Write Tag Data
    public ManagerResultBase WriteTagData(
        byte[] currentEpc,
        byte[] password,
        TagMemoryBank memoryBank,
        uint startAddress,
        List<byte[]> listBlocksToWrite)
    {
        // Writes the given two-byte blocks to one memory bank of the tag identified by currentEpc,
        // starting at startAddress.
        const byte CommandCode = UhfReaderCommandCode.WriteTagData;
        var result = new ManagerResultBase();

        try
        {
            // Requires 1 to 64 blocks, none null and each exactly two bytes long, plus a four-byte
            // password and a non-empty EPC. A single bad block rejects the whole call before
            // anything is sent.
            if (currentEpc == null || currentEpc.Length == 0 ||
                password == null || password.Length != 4 ||
                listBlocksToWrite == null || listBlocksToWrite.Count <= 0 || listBlocksToWrite.Count > 64 ||
                listBlocksToWrite.Where(block => block == null || block.Length != 2).Count() > 0)
            {
                result.Success = false;
                result.Message = "Invalid input parameters for WriteTagData.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            // The same truncating halving as the other tag commands, sent as one byte.
            ushort epcWordCount = (ushort)(currentEpc.Length / 2);

            List<byte> paramsList = new List<byte>();

            paramsList.Add((byte)epcWordCount);

            paramsList.AddRange(currentEpc);
            paramsList.AddRange(password);

            // Memory bank
            paramsList.Add((byte)memoryBank);

            // Four‐byte start address:
            paramsList.Add((byte)((startAddress >> 24) & 0xFF));
            // With the line above, this sends the start address big-endian over four bytes, in the
            // same layout ReadTagData uses.
            paramsList.Add((byte)((startAddress >> 16) & 0xFF));
            paramsList.Add((byte)((startAddress >> 8) & 0xFF));
            paramsList.Add((byte)(startAddress & 0xFF));

            // Append data‐to‐write count
            byte dataWordCount = (byte)listBlocksToWrite.Count;
            // The count fits in one byte because validation caps it at 64. Example: 3 blocks send
            // a count of 3 followed by 6 data bytes.
            paramsList.Add(dataWordCount);

            // Flatten all blocks into one byte[]:
            List<byte> flattenedData = new List<byte>();
            // Blocks are appended in list order, each with its two bytes in the order the caller
            // gave them.
            foreach (byte[] wordBytes in listBlocksToWrite)
            {
                // Every element in listBlocksToWrite is a valid 2‐byte chunk.
                flattenedData.AddRange(wordBytes);
            }

            // Append all data bytes (2 * dataWordCount bytes in total)
            paramsList.AddRange(flattenedData);

            var response = _commandManager.ExecuteCommand(CommandCode, paramsList.ToArray());

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }


            byte status;
            string errorMessage;
            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00) // STATUS_OK
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during WriteTagData: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x001C – Kill tag
    public ManagerResultBase KillTag(byte[] currentEpc, byte[] killPassword)
    {
        // Layout: EPC word count, EPC, four-byte kill password; no other parameters. The default
        // timeout applies, and only status 0x00 counts as success.
        const byte CommandCode = UhfReaderCommandCode.KillTag;
        var result = new ManagerResultBase();

        try
        {
            if (currentEpc == null || currentEpc.Length == 0 ||
                killPassword == null || killPassword.Length != 4)
            {
                result.Success = false;
                result.Message = "Invalid input parameters for KillTag.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            ushort epcWordCount = (ushort)(currentEpc.Length / 2);

            List<byte> paramsList = new List<byte>();

            paramsList.Add((byte)epcWordCount);

            paramsList.AddRange(currentEpc);
            paramsList.AddRange(killPassword);

            var response = _commandManager.ExecuteCommand(CommandCode, paramsList.ToArray());

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during KillTag: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    // 0x001B – Set Locks
    public ManagerResultBase SetLocks(
        byte[] currentEpc,
        byte[] password,
        LockActions killPasswordPolicy,
        LockActions accessPasswordPolicy,
        LockActions EPCBankPolicy,
        LockActions TIDBankPolicy,
        LockActions UserBankPolicy)
    {
        // Sends one lock action for each of five tag areas in a single command, using the access
        // password of the tag identified by currentEpc.
        const byte CommandCode = UhfReaderCommandCode.SetLocks;
        var result = new ManagerResultBase();

        try
        {
            if (currentEpc == null || currentEpc.Length == 0 ||
                password == null || password.Length != 4)
            {
                result.Success = false;
                result.Message = "Invalid input parameters for SetLocks.";
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                return result;
            }

            ushort epcWordCount = (ushort)(currentEpc.Length / 2);

            List<byte> paramsList = new List<byte>();


            paramsList.Add((byte)epcWordCount);

            paramsList.AddRange(currentEpc);
            paramsList.AddRange(password);

            // The policies go out in a fixed order: kill password, access password, EPC bank, TID
            // bank, user bank. Each LockActions value is sent as its byte value.
            paramsList.Add((byte)killPasswordPolicy);
            paramsList.Add((byte)accessPasswordPolicy);
            paramsList.Add((byte)EPCBankPolicy);
            paramsList.Add((byte)TIDBankPolicy);
            paramsList.Add((byte)UserBankPolicy);

            var response = _commandManager.ExecuteCommand(CommandCode, paramsList.ToArray());

            if (!response.Success)
            {
                result.Success = false;
                result.Message = "Command execution failed: " + response.Message;
                result.MessageCode = response.MessageCode;
                return result;
            }

            byte status;
            string errorMessage;

            if (!CheckResponseHeader(response.RawData!, CommandCode, out status, out errorMessage))
            {
                result.Success = false;
                result.Message = errorMessage;
                result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                return result;
            }

            if (status != 0x00)
            {
                result.Success = false;
                result.MessageCode = status;
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Exception during SetLocks: " + ex.Message;
            result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
        }

        return result;
    }

    /// <summary>
    /// Checks the four-byte header every command reply starts with: a two-byte length, the echoed
    /// command code, and the status byte. On success it hands back the status and leaves
    /// errorMessage null; on failure it returns false with a reason.
    /// </summary>
    private bool CheckResponseHeader(
        byte[] response,
        byte expectedCommandCode,
        out byte status,
        out string errorMessage)
    {
        errorMessage = null!;
        // status stays 0xFF whenever false is returned, so callers must check the return value
        // before reading status.
        status = 0xFF;

        // Four bytes is the smallest reply that still holds length, command and status, even with
        // no payload.
        if (response == null || response.Length < 4)
        {
            errorMessage = "Response too short.";
            return false;
        }

        // The length is little-endian in bytes 0 and 1 and counts every byte after itself.
        // Example: a 6-byte reply must declare 4, sent as 04 00.
        ushort declaredLen = (ushort)(response[0] | (response[1] << 8));

        // A declared length of 0 skips the length check, so such a reply is accepted whatever its
        // actual size.
        if (declaredLen != 0 && declaredLen != response.Length - 2)
        {
            errorMessage = $"Declared length mismatch: expected {declaredLen}, got {response.Length - 2}.";
            return false;
        }

        // The echoed command code must match, which rejects a reply to a different command.
        byte cmdInResponse = response[2];
        if (cmdInResponse != expectedCommandCode)
        {
            errorMessage =
                $"Unexpected command code in response. Expected 0x{expectedCommandCode:X2}, got 0x{cmdInResponse:X2}.";
            return false;
        }

        // The status is returned without interpretation. Callers treat 0x00 as OK and pass any
        // other value on as MessageCode.
        status = response[3];

        // If we got here, header looks valid
        return true;
    }

    /// <summary>
    /// Sends command 0x97 with no parameters and the default timeout. It returns the raw reply,
    /// header included, without CheckResponseHeader or any status check. A failed execute or any
    /// exception returns null.
    /// </summary>
    public byte[]? TestTus()
    {
        try
        {
            const byte CommandCode = 0x97;

            var response = _commandManager.ExecuteCommand(CommandCode);
            if (response.Success)
            {
                return response.RawData;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
