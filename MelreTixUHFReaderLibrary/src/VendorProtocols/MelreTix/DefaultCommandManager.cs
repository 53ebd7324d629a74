using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using ZentaVan.Library.Senders;
using ZentaVan.Library.Senders.TCP;
using ZentaVan.Library.Senders.RS232;
using System;
using Microsoft.Extensions.Logging;

namespace ZentaVan.Library.VendorProtocols.MelreTix
{
    internal class DefaultCommandManager : CommandManagerBase
    {
        private byte? _commandCodeWaitingForResponse;
        private byte[]? _response;
        private volatile bool _isDisconnected;
        private readonly List<byte> _buffer = new();
        private readonly ManualResetEventSlim _responseReady = new();
        private readonly object _lock = new();
        private readonly object _lock2 = new();
        private readonly ManualResetEventSlim _disconnectedEvt = new();

        public DefaultCommandManager(ISenderConfig senderConfig, ILogger logger = null ) : base(senderConfig, logger)        
        {
            Sender.BytesReceived += Sender_BytesReceived;
            
            if(Sender is SenderTcp tcpSender)
                tcpSender.Disconnected += Sender_Disconnected;

            _logger.LogInformation("[CmdMng] Started");
        }


        #region Pubbliche

        public override CommandResponse ExecuteCommand(byte commandCode, byte[]? commandParams = null, CommandExecutionOptions? options = null)
        {
            try
            {
                byte[] packetToSend = BuildCommandPacket(commandCode, commandParams);

                Debug_WriteLine("[ExecuteCommand] TX: " + BitConverter.ToString(packetToSend));
                _logger.LogInformation("[CmdMng] TX: " + BitConverter.ToString(packetToSend));

                var dataToExecute = BuildExecuteCommandData(packetToSend, options);

                lock (_lock2) // un comando alla volta per tutto lo scambio, attesa della risposta compresa
                if (Sender is SenderTcp)
                {
                    lock (_lock2)
                    {
                        Debug_WriteLine("[ExecuteCommand] Lock Start");

                        // init receive - - - - - - - - 
                        lock (_lock) // la ricezione può stare ancora consumando il buffer
                        {
                            _commandCodeWaitingForResponse = commandCode;
                            _response = null;
                            _buffer.Clear();
                            _responseReady.Reset();
                            _isDisconnected = false;
                            _disconnectedEvt.Reset();
                        }
                        // - - - - - - - - - - - - - - -


                        var executeResult = Sender.ExecuteCommand(dataToExecute); // invio CMD

                        if (!executeResult.Success) // Se fallisce, torno subito un esito negativo
                        {
                            return new CommandResponse { Success = false, Message = executeResult.Message, MessageCode = executeResult.MessageCode };                            
                        }

                        Debug_WriteLine("[ExecuteCommand] Lock END");

                    } // --- lock ---

                    Debug_WriteLine("[ExecuteCommand] Waiting for response");

                    // attende la risposta
                    int rxTimeoutMs = 8000; // default safety cap
                    if (options != null && options.ReceiveTimeoutMs.HasValue)
                    {
                        rxTimeoutMs = options.ReceiveTimeoutMs.Value;
                    }

                    int idx = WaitHandle.WaitAny(new[] { _responseReady.WaitHandle, _disconnectedEvt.WaitHandle }, rxTimeoutMs);

                    if (idx == WaitHandle.WaitTimeout)
                    {
                        Debug_WriteLine("[ExecuteCommand] END - Timeout");
                        return new CommandResponse { Success = false, Message = "Timeout", MessageCode = (int)MelreTixRs232CommandResponseErrorCodes.ResponseTimeout };
                    }

                    if (idx == 1 || _isDisconnected)
                    {
                        Debug_WriteLine("[ExecuteCommand] END - Disconnected");
                        return new CommandResponse { Success = false, Message = "Disconnected", MessageCode = (int)MelreTixTcpCommandResponseErrorCodes.Disconnected };
                    }

                    Debug_WriteLine("[ExecuteCommand] Response received (" + (_response == null ? "NULL" : _response.Length + " byte") + ")");

                    var returnResponse = GetCommandResponse(_response);

                    Debug_WriteLine("[ExecuteCommand] END");

                    return returnResponse;

                }
                else
                {
                    // RS232 / CAN
                    var executeResult = Sender.ExecuteCommand(dataToExecute); 
                    
                    if (!executeResult.Success)
                    {
                        return new CommandResponse { Success = false, Message = executeResult.Message, MessageCode = executeResult.MessageCode };
                    }

                    // Inspect immediate response for TUS trigger
                    if (TryParseTusTrigger(executeResult.Data, out var tusCmd, out var tusExpected))
                    {
                        var canCfg = (SenderConfigCanJ1939)SenderConfig;
                        var tusSes = BeginTusSession(tusCmd, tusExpected, canCfg.DeviceAddress, canCfg.MasterAddress, PGN_P2P, PF_ProprietaryA);
                        ApplyTusTimeoutsFromOptions(tusSes, options);

                        // Wait until TUS completes (EOM / timeout / abort)
                        int effectiveTimeoutMs = (int)Math.Max(1, tusSes.OverallTimeout.TotalMilliseconds);
                        int idx = WaitHandle.WaitAny(new[] { tusSes.MreCompleted.WaitHandle, _disconnectedEvt.WaitHandle }, effectiveTimeoutMs);

                        if (idx == WaitHandle.WaitTimeout)
                        {
                            CompleteTusSession(TusCompletion.Timeout);
                            ClearTusSession();
                            return new CommandResponse { Success = false, Message = "TUS overall timeout", MessageCode = (int)MelreTixCanCommandResponseErrorCodes.TusTimeout };
                        }
                        if (idx == 1 || _isDisconnected)
                        {
                            CompleteTusSession(TusCompletion.Abort);
                            ClearTusSession();
                            return new CommandResponse { Success = false, Message = "Disconnected during TUS", MessageCode = (int)MelreTixCanCommandResponseErrorCodes.Disconnected };
                        }

                        // Build final payload from the TUS session (capture before clearing)
                        try
                        {
                            var ses = GetTusSession();

                            if (ses == null)
                            {
                                return new CommandResponse { Success = false, Message = "TUS session missing", MessageCode = (int)MelreTixCanCommandResponseErrorCodes.TusReadError };
                            }

                            if (ses.CompletionReason != TusCompletion.Ok)
                            {
                                int code = ses.CompletionReason switch
                                {
                                    TusCompletion.Timeout => (int)MelreTixCanCommandResponseErrorCodes.TusTimeout,
                                    TusCompletion.Abort => -194,
                                    TusCompletion.Error => -195,
                                    _ => (int)MelreTixCanCommandResponseErrorCodes.TusUnknownError
                                };
                                return new CommandResponse { Success = false, Message = $"TUS not completed ({ses.CompletionReason})", MessageCode = code };
                            }

                            var tusReassembled = ses.Accumulator.ToArray();

                            return new CommandResponse { Success = true, Message = "Success (TUS)", RawData = tusReassembled };
                        }
                        finally
                        {
                            // ensure session cleanup regardless of success/abort/timeouts
                            ClearTusSession();
                        }
                    }

                    return GetCommandResponse(Sender is SenderRs232 ? UnwrapFrame(executeResult.Data) : executeResult.Data); 
                }

            }
            catch(Exception ex)
            {
                Debug_WriteLine("[ExecuteCommand] END - Exception - " + ex.Message);
                return new CommandResponse { Success = false, Message = "Generic error", MessageCode = (int)MelreTixCanCommandResponseErrorCodes.GenericError };
            }
        }

        #endregion

        #region Ricezioni

        private void Sender_BytesReceived(object? sender, BytesReceivedEventArgs e)
        {
            lock (_lock)
            {
                if (e.Transport == SenderType.Tcp)
                {
                    var receivedBytes = e.RawData;
                    Debug_WriteLine("[BytesReceived] Lock Start - " + (receivedBytes == null ? "NULL" : receivedBytes.Length + " byte"));

                    _buffer.AddRange(receivedBytes);

                    while (true)
                    {
                        int soh = _buffer.IndexOf(0x01); // cerca il marker di start SOH
                        if (soh < 0)
                        {
                            // niente SOH, scarta tutto
                            _buffer.Clear();
                            break;
                        }

                        // Minima lunghezza pacchetto: SOH + 2 ASCII HEX (cmd) + CRC + CR = 5
                        int minNeeded = soh + 2 + 1 + 1 + 1;
                        if (_buffer.Count < minNeeded)
                        {
                            // troppo pochi dati ancora, aspetta altro
                            break;
                        }


                        // Cerca l'ETX (03) seguito da CRC e CR
                        int etxPos = -1;
                        for (int i = soh + 2; i < _buffer.Count - 2; i++)
                        {
                            if (_buffer[i] == 0x03 && _buffer[i + 2] == 0x0D)
                            {
                                etxPos = i + 2; // trova il CR alla fine
                                break;
                            }
                        }

                        if (etxPos < 0 || etxPos >= _buffer.Count) // fine pacchetto non trovata, aspetta altro
                            break;

                        int packetLength = (etxPos - soh) + 1;

                        // Estrai il pacchetto dal buffer
                        var packet = _buffer.Skip(soh).Take(packetLength).ToArray();
                        var crcCalculated = CalculateCrc8(packet, 2);
                        if(crcCalculated != packet[packet.Length-2])
                        {
                            var sCharsValidationError = string.Join(" ", packet);
                            var crcValueOnPacket = packet[packet.Length - 2];

                            Debug_WriteLine($"Wrong CRC: L:{packet.Length} D: {sCharsValidationError} crcW: {crcValueOnPacket} crc: {crcCalculated} ");

                            // rimuovo e continuo
                            _buffer.RemoveRange(0, (etxPos + 1));

                            continue;
                        }

                        // Estrai il payload dal pacchetto
                        var payload = packet.Skip(4).Take(packet.Length-4-3).ToArray();

                        var validAsciiHexStringBytes = AsciiHexToBytes(payload); // dal payload Ascii Hex converto a byte risposta

                        if (validAsciiHexStringBytes == null)
                        {
                            Debug_WriteLine("[BytesReceived] Invalid ASCII HEX payload, packet discarded");

                            // rimuovo e continuo
                            _buffer.RemoveRange(0, (etxPos + 1));
                            continue;
                        }
                        
                        bool isSpontaneous = true;
                        Debug_WriteLine("[BytesReceived] isSpontaneous?");

                        if (_commandCodeWaitingForResponse.HasValue && _response == null)
                        {
                            if (validAsciiHexStringBytes.Length > 2 && _commandCodeWaitingForResponse == validAsciiHexStringBytes[2])
                            {
                                Debug_WriteLine("[BytesReceived] Not spontaneous, match request-response command code");
                                isSpontaneous = false;
                            }
                            else
                            {
                                Debug_WriteLine("[BytesReceived] Spontaneous msg while waiting for cmd response");
                            }
                        }

                        if (isSpontaneous == false)
                        {
                            _logger.LogInformation("[CmdMng] RX: " + BitConverter.ToString(validAsciiHexStringBytes));

                            Debug_WriteLine("[BytesReceived] RX: " + BitConverter.ToString(validAsciiHexStringBytes));

                            Debug_WriteLine("[BytesReceived] Cmd " + _commandCodeWaitingForResponse.Value.ToString("X2") + ": Set _responseReady");

                            _response = validAsciiHexStringBytes;


                            _responseReady.Set();

                            _commandCodeWaitingForResponse = null;
                        }
                        else
                        {
                            _logger.LogInformation("[CmdMng] RX*: " + BitConverter.ToString(validAsciiHexStringBytes));

                            Debug_WriteLine("[BytesReceived] Raise SenderMessageReceivedEventArgs");

                            // Se caso di risposta spontanea (ad es. TAG ID), allora non fare il WaitAny di ExecuteCommand, ma emetti qui la risposta
                            OnSpontaneousMessageReceived(sender, new SenderMessageReceivedEventArgs(0, validAsciiHexStringBytes, SenderMessageType.Generic));                            
                        }
                        // rimuovo e continuo
                        _buffer.RemoveRange(0, (etxPos + 1));
                    }

                    Debug_WriteLine("[BytesReceived] Lock Stop");
                }
                else if (e.Transport == SenderType.CanJ1939)
                {
                    var raw = e.RawData; // payload CAN puro (senza CRC/CR)

                    // Cast safe dei metadati CAN (se il sender li fornisce)
                    CanJ1939Metadata? canMeta = e.MetaData as CanJ1939Metadata;

                    // Capture current TUS session
                    TusSession? ses = null;
                    lock (_tusLock) { ses = _tusCurrent; }

                    // 1) Non in TUS → spontaneo/broadcast
                    if (ses == null)
                    {
                        OnSpontaneousMessageReceived(sender, new SenderMessageReceivedEventArgs(0, raw, SenderMessageType.ValidCanTusTp));
                        return;
                    }

                    // 2) Serve un'estensione valida (broadcast esclusa o binding sbagliato)
                    if (canMeta == null || canMeta.IsBroadcast || canMeta.PF != PF_ProprietaryA || canMeta.PGN != PGN_P2P)
                    {
                        OnSpontaneousMessageReceived(sender, new SenderMessageReceivedEventArgs(0, raw, SenderMessageType.ValidCanTusTp));
                        return;
                    }
                    if (!Tus_MatchesBinding(ses, canMeta))
                    {
                        OnSpontaneousMessageReceived(sender, new SenderMessageReceivedEventArgs(0, raw, SenderMessageType.ValidCanTusTp));
                        return;
                    }

                    // 3) Parsifica la chunk TUS: [len(2, LSB..MSB)][0x02][YY][II][II][dati...]
                    if (!Tus_TryParseChunk(raw, out byte chunkCmd, out bool isEOM, out ushort idx, out int dataOffset, out int dataLen))
                    {
                        OnSpontaneousMessageReceived(sender, new SenderMessageReceivedEventArgs(0, raw, SenderMessageType.ValidCanTusTp));
                        return;
                    }

                    // 3.5) Verifica comando: la chunk deve avere il comando atteso dalla sessione corrente
                    if (chunkCmd != ses.CommandCode)
                    {
                        OnSpontaneousMessageReceived(sender, new SenderMessageReceivedEventArgs(0, raw, SenderMessageType.ValidCanTusTp));
                        return;
                    }


                    // 4) Applica sotto lock
                    lock (_tusLock)
                    {
                        // potrebbe essere cambiata nel frattempo
                        ses = _tusCurrent;
                        if (ses == null) return;

                        ses.LastActivityUtc = DateTime.UtcNow;

                        if (isEOM)
                        {
                            CompleteTusSession(TusCompletion.Ok);
                            // niente OnSpontaneous qui: TUS è concluso
                            return;
                        }

                        // Ordine chunk: la prossima dovrebbe essere NextExpectedIndex
                        if (idx != ses.NextExpectedIndex)
                        {
                            // Mismatch → abort (si riallinea al prossimo trigger burst)
                            CompleteTusSession(TusCompletion.Error);
                            return;
                        }

                        // Accumula dati (CAN-only: non includere idx nel payload finale)
                        if (dataLen > 0)
                        {
                            ses.Accumulator.AddRange(raw.AsSpan(dataOffset, dataLen).ToArray());
                            ses.BytesReceived += dataLen;
                        }

                        ses.ReceivedChunks++;
                        ses.NextExpectedIndex++;

                        // Eventuale chiusura "forte" se hai già atteso tutte le chunk P2P
                        if (ses.ExpectedChunks != null && ses.ReceivedChunks >= ses.ExpectedChunks.Value)
                        {
                            CompleteTusSession(TusCompletion.Ok);
                        }
                    }
                }
             }
        }

        private void Sender_Disconnected(object? sender, DisconnectedEventArgs e)
        {
            _isDisconnected = true;
            _disconnectedEvt.Set();
        }

        #endregion

        #region CanTransportLayer

        
        const byte TUS_TYPE_STREAM = 0x02;
        const ushort TUS_EOM = 0xFFFF;
        const byte PF_ProprietaryA = 0xEF;
        const uint PGN_P2P = 0x00EF00u;

        // Fields
        private TusSession? _tusCurrent;
        private readonly object _tusLock = new();
        private readonly TusOptions _tusOptions = new TusOptions
        {
            ReceiveTimeout = TimeSpan.FromSeconds(3.0), // << 3s as agreed
            OverallTimeout = TimeSpan.FromSeconds(30),
            StrictSourceBinding = true
        };

        // Observability counters
        private long _tusStarted;
        private long _tusCompleted;
        private long _tusTimeouts;
        private long _tusAborted;

        // Watchdog timer (checks Receive/Overall timeouts)
        private System.Threading.Timer? _tusWatchdog;


        // --- Begin/Get/Complete/Clear (con WatchDog) ---
        private TusSession BeginTusSession(
            byte commandCode, int? expectedChunks,
            byte? srcSa = null, byte? dstDa = null, uint? pgn = null, byte? pf = null)
        {
            lock (_tusLock)
            {
                if (_tusCurrent != null && !_tusCurrent.Closed)
                {
                    // safety: se una sessione sta ancora pendendo (non dovrebbe), chiudila
                    try
                    {
                        _tusCurrent.CompletionReason = TusCompletion.Abort;
                        _tusCurrent.Closed = true;
                        _tusCurrent.MreCompleted.Set();
                        Interlocked.Increment(ref _tusAborted);
                    }
                    catch { /* ignore */ }
                }

                var ses = new TusSession
                {
                    CommandCode = commandCode,
                    ExpectedChunks = expectedChunks,
                    SourceSA = srcSa,
                    DestinationDA = dstDa,
                    PGN = pgn,
                    PF = pf,
                    ReceiveTimeout = _tusOptions.ReceiveTimeout,
                    OverallTimeout = _tusOptions.OverallTimeout
                };

                _tusCurrent = ses;
                Interlocked.Increment(ref _tusStarted);

                // Watchdog: check ogni 1s
                _tusWatchdog?.Dispose();
                _tusWatchdog = new System.Threading.Timer(_ => Tus_WatchdogTick(), null,
                                                          TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                return ses;
            }
        }

        private void Tus_WatchdogTick()
        {
            TusSession? ses;
            lock (_tusLock) { ses = _tusCurrent; }
            if (ses == null || ses.Closed) return;

            var now = DateTime.UtcNow;
            if ((now - ses.LastActivityUtc) > ses.ReceiveTimeout ||
                (now - ses.StartedUtc) > ses.OverallTimeout)
            {
                Debug_WriteLine("[TUS] Timeout watchdog: closing session");
                CompleteTusSession(TusCompletion.Timeout);
            }
        }

        private TusSession? GetTusSession()
        {
            lock (_tusLock) { return _tusCurrent; }
        }

        private void CompleteTusSession(TusCompletion reason)
        {
            lock (_tusLock)
            {
                if (_tusCurrent == null) return;

                if (!_tusCurrent.Closed)
                {
                    _tusCurrent.CompletionReason = reason;
                    _tusCurrent.Closed = true;

                    try { _tusCurrent.MreCompleted.Set(); } catch { }

                    if (reason == TusCompletion.Ok) Interlocked.Increment(ref _tusCompleted);
                    else if (reason == TusCompletion.Timeout) Interlocked.Increment(ref _tusTimeouts);
                    else if (reason == TusCompletion.Abort) Interlocked.Increment(ref _tusAborted);
                }
                // NOTA: _tusCurrent NON viene azzerata qui; la rimuove ExecuteCommand al termine del consumo.
            }
        }

        private void ClearTusSession()
        {
            lock (_tusLock) { _tusCurrent = null; }
            _tusWatchdog?.Dispose(); _tusWatchdog = null;
        }

        // --- Helper TRIGGER ---
        private static bool TryParseTusTrigger(byte[] resp, out byte commandCode, out int? expectedChunks)
        {
            commandCode = 0; expectedChunks = null;
            if (resp == null || resp.Length < 4) return false;

            // Richiedi esito OK (0x01) e payload di almeno 4 byte (0x80 21 01 ..)
            if (resp[3] == 0x01)
            {
                commandCode = resp[2];
                if (resp.Length >= 6)
                    expectedChunks = (resp[4] << 8) | resp[5];
                return true;
            }
            return false;
        }

        private void ApplyTusTimeoutsFromOptions(TusSession ses, CommandExecutionOptions? options)
        {
            if (options == null) return;
            if (options.ReceiveTimeoutMs != null)
            {
                if (options.ReceiveTimeoutMs > 0)
                {
                    ses.GetType().GetProperty("OverallTimeout")!.SetValue(ses, TimeSpan.FromMilliseconds(options.ReceiveTimeoutMs.Value));
                }
                    
            }
        }

        // --- CHUNK Binding ---
        private bool Tus_MatchesBinding(TusSession ses, CanJ1939Metadata m)
        {
            if (m == null) return true;

            if (ses.SourceSA != null && ses.SourceSA != m.SourceAddress) return false;
            if (ses.DestinationDA != null && ses.DestinationDA != m.DestinationAddress) return false;
            if (ses.PGN != null && ses.PGN != m.PGN) return false;
            if (ses.PF != null && ses.PF != m.PF) return false;

            return true;
        }

        // --- Parser chunk Sender->PC ---
        private static bool Tus_TryParseChunk(byte[] raw, out byte cmd, out bool isEom,
                                              out ushort index, out int dataOffset, out int dataLength)
        {
            cmd = 0; isEom = false; index = 0; dataOffset = 0; dataLength = 0;
            if (raw == null || raw.Length < 6) return false; // 2+1+1+2 + 0 data

            int declaredLen = raw[0] | (raw[1] << 8);
            if (raw.Length != 2 + declaredLen) return false;
            if (raw[2] != TUS_TYPE_STREAM) return false;

            cmd = raw[3];
            index = (ushort)((raw[4] << 8) | raw[5]);
            isEom = (index == TUS_EOM);

            dataOffset = 6;
            dataLength = declaredLen - 4;
            if (dataLength < 0 || dataOffset + dataLength > raw.Length) return false;

            return true;
        }


        #endregion




        #region Helper

        private byte[]? AsciiHexToBytes(byte[] asciiHex)
        {
            try
            {
                if (asciiHex.Length % 2 != 0)
                {
                    // La lunghezza deve essere pari per avere coppie complete.
                    return null;
                }

                int byteCount = asciiHex.Length / 2;

                var bytes = asciiHex                
                    .Select(x => ((char)Convert.ToByte(x)).ToString())
                    .ToList();

                string[] chars = new string[byteCount];

                for (int i = 0; i < byteCount; i++)
                {
                    chars[i] = bytes[i * 2] + bytes[i * 2 + 1];
                }

                return chars
                    .Select(x => Convert.ToByte(x, 16))
                    .ToArray();
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Estrae i byte di risposta da un pacchetto SOH addr STX payload-ascii-hex ETX CRC CR (risposta RS232).
        /// Torna null se il pacchetto è incompleto, il CRC è errato o il payload non è ASCII HEX valido.
        /// </summary>
        private byte[]? UnwrapFrame(byte[]? frame)
        {
            int soh = frame == null ? -1 : Array.IndexOf(frame, (byte)0x01);
            if (soh < 0 || frame!.Length - soh < 7)
                return null;

            var packet = frame.Skip(soh).ToArray();
            if (packet[packet.Length - 3] != 0x03 || CalculateCrc8(packet, 2) != packet[packet.Length - 2])
                return null;

            return AsciiHexToBytes(packet.Skip(4).Take(packet.Length - 4 - 3).ToArray());
        }

        /// <summary>
        /// Converte tutti i byte dell'array originale in valori ASCII esadecimali,
        /// producendo un nuovo array di byte che include i caratteri ASCII 
        /// per ogni valore esadecimale. La lunghezza dell'output sarà il doppio 
        /// della lunghezza dell'array di input.
        /// </summary>
        /// <param name="originalBytes">L'array di byte da convertire.</param>
        /// <returns>Un array di byte contenente rappresentazioni ASCII esadecimali.</returns>
        public static byte[] BytesToHexAscii(byte[] originalBytes)
        {
            byte[] result = new byte[originalBytes.Length * 2];
            for (int i = 0; i < originalBytes.Length; i++)
            {
                byte b = originalBytes[i];
                // Converte il byte in due caratteri esadecimali maiuscoli ASCII                
                string hexChars = b.ToString("X2");
                result[i * 2] = (byte)hexChars[0];
                result[i * 2 + 1] = (byte)hexChars[1];
            }
            return result;
        }

        /// <summary>
        /// Prepara pacchetto per comunicazione seriale
        /// </summary>
        /// <param name="commandCode"></param>
        /// <param name="payloadData"></param>
        /// <returns></returns>
        protected override byte[] BuildCommandPacket(byte commandCode, byte[] payloadData)
        {
            ushort payloadLength = 0; // Length è 2 byte = COMNR + payload

            if (payloadData != null)
            {
                payloadLength = (ushort)(payloadData.Length + 1); //COMNR + payload
            }
            else
            {
                payloadLength = 0x0001;// Solo comando
            }

            var byteLowLength = (byte)(payloadLength & 0xFF);
            var byteHighLength = (byte)((payloadLength >> 8) & 0xFF);

            var commandData = new List<byte>() {
                byteLowLength,
                byteHighLength,
                commandCode
            };

            if (payloadData != null)
            {
                commandData.AddRange(payloadData);
            }

            return commandData.ToArray();
        }

        /// <summary>
        /// Tonrna una CommandResponse con successo e RawData
        /// Il parsing in ManagerResult lo fa il manager chiamante
        /// </summary>
        /// <param name="responseData"></param>
        /// <returns></returns>
        protected override CommandResponse GetCommandResponse(byte[] responseData)
        {
            if(responseData == null || responseData.Length == 0)
            {
                return new CommandResponse { Success = false, Message = "Empty response", MessageCode = (int)MelreTixErrorCodes.EmptyResponse, RawData = null };
            }

            Debug_WriteLine("[CommandResponse] => " + BitConverter.ToString(responseData));

            return new CommandResponse { Success = true, Message = "Success", RawData = responseData };
        }

       #endregion

        protected override ISenderCommandData BuildExecuteCommandData(byte[] commandData, CommandExecutionOptions? options)
        {
            // Wrap logico una volta sola
            var wrapped = Wrap(commandData);

            // Con opzioni CAN o timeout esplicito, usa la view CAN-specific
            if (options?.CanOptions != null || (options != null && options.ReceiveTimeoutMs.HasValue))
            {
                return new ExecuteCommandDataCanJ1939
                {
                    Data = wrapped,
                    CustomPriority = options.CanOptions?.CustomPriority,
                    Timeout = options.ReceiveTimeoutMs
                };
            }

            // Altrimenti passiamo i byte wrappati "grezzi"
            return new ExecuteCommandData { Data = wrapped };

        }

        protected override void OnSpontaneousMessageReceived(object? sender, SenderMessageReceivedEventArgs e)
        {
            base.OnSpontaneousMessageReceived(sender, e);
        }

        bool RequiresWrapping()
        {
            return
                SenderConfig.SenderType == SenderType.Rs232 ||
                SenderConfig.SenderType == SenderType.Tcp;
        }

        public byte[] Wrap(byte[] vendorCommand)
        {
            if (!RequiresWrapping())
            {
                // Nessun wrapping necessario per CAN
                return vendorCommand;
            }


            byte[] asciiHex = new byte[2];

            // Aggiungi l'indirizzo ASCII Hex
            if(SenderConfig.SenderType == SenderType.Tcp)
            {
                var partnerAddress = ((SenderConfigTcp)SenderConfig).DeviceId;

                asciiHex = System.Text.Encoding.ASCII.GetBytes(partnerAddress.ToString("X2"));
            }
            else if (SenderConfig.SenderType == SenderType.Rs232)
            {
                var partnerAddress = ((SenderConfigRs232)SenderConfig).Address;

                asciiHex = System.Text.Encoding.ASCII.GetBytes(partnerAddress.ToString("X2"));
            }

            var vendorToDevice = new List<byte>();
            vendorToDevice.Add(0x01); // SOH
            vendorToDevice.Add(asciiHex[0]);
            vendorToDevice.Add(asciiHex[1]);
            vendorToDevice.Add(0x02); // STX

            // Aggiungi il comando ASCII Hex
            var commandDataAsciiHex = BytesToHexAscii(vendorCommand);            
            vendorToDevice.AddRange(commandDataAsciiHex);

            vendorToDevice.Add(0x03); // ETX

            var crc8 = CalculateCrc8(vendorToDevice.ToArray());
            vendorToDevice.Add(crc8);

            vendorToDevice.Add(0x0D); // CR

            return vendorToDevice.ToArray();
        }

        public byte CalculateCrc8(byte[] data, int endOffset = 0) // 0 di default, 2 nel caso di risposta con CRC e CR da non considerare
        {
            // crc+1 se carattere di controllo -> 0x01, 0x04, 0x0D
            if (data == null || data.Length < 2 + endOffset) // minimo SOH CR, ma senza eccesso
            {
                throw new ArgumentException("Message must have at least SOH and CR.");
            }

            byte crc = 0;

            // SOH to 0x03 (ETX)
            for (int i = 0; i < data.Length - endOffset; i++) // -2 y se è la risposta che ha già al fondo CRC CR da rimuovere dal calcolo
            {
                crc = (byte)(crc ^ data[i]);
            }

            if (crc == 0x01 || crc == 0x04 || crc == 0x0D)
            {
                crc++;
            }

            return crc;
        }

        #region Utility per Debug

        public void Debug_WriteLine(string msg, int level = 0)
        {
#if true
            System.Diagnostics.Debug.WriteLine(msg);
#endif
            _logger.LogDebug(msg);
        }
        #endregion
    }
}
