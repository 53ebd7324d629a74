/*
 * Drives a PCAN adapter as a J1939 master. ExecuteCommand addresses the payload from MasterAddress
 * to ECUAddress and hands it to DoWork, which sends one frame or, above 8 bytes, an RTS/CTS/ACK
 * transfer, then waits up to 10 seconds for a single reply frame or a multi-packet reply it paces
 * with CTS and closes with ACK. Connect opens the channel and starts ReceiveLoop on a background
 * thread; Disconnect stops it before releasing the channel. With SpontaneousListenerEnabled,
 * ReceiveLoop reads the adapter, queuing frames for the master to DoWork during an exchange and
 * otherwise raising BytesReceived for unsolicited frames and reassembled BAM broadcasts.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Peak.Can.Basic.BackwardCompatibility;
using ZentaVan.Library.Senders.CanJ1939;
namespace ZentaVan.Library.Senders
{
#pragma warning disable CA1416 // Questa chiamata è valida solo su 'windows'.
    /// <summary>
    /// When CustomPriority is not null, it replaces DefaultPriority in the ID of a single-frame
    /// send.
    /// </summary>
    public class ExecuteCommandDataCanJ1939 : ExecuteCommandData
    {
        public byte? CustomPriority { get; set; }
        public int? Timeout { get; set; }
    }
    public class SenderCanJ1939 : ISender
    {
        /// <summary>
        /// Picks the tag that FormatMsg writes at the start of a log line.
        /// </summary>
        private enum MessageType { TX, RX, Error, Info, None }
        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        public event EventHandler<BytesReceivedEventArgs>? BytesReceived;

        public SenderCanJ1939Channel Channel { get; private set; } = SenderCanJ1939Channel.USBBUS1;
        public SenderCanJ1939Baudrate BaudRate { get; private set; } = SenderCanJ1939Baudrate.BAUD_250K;
        public bool IsConnected { get; private set; }
        public byte ECUAddress { get; private set; }
        public byte MasterAddress { get; private set; }
        /// <summary>
        /// Read on every pass of ReceiveLoop and every ReadWrapper call. When false, ReceiveLoop
        /// idles and DoWork reads the adapter itself; when true, ReceiveLoop reads and DoWork takes
        /// frames from _responseQueue.
        /// </summary>
        public bool SpontaneousListenerEnabled { get; set; } = false;

        /// <summary>
        /// A 3-bit J1939 priority that GetId29 places in ID bits 26 to 28.
        /// </summary>
        public byte DefaultPriority { get; private set; }
        private Thread? _receiveThread;
        private bool _listening;
        /// <summary>
        /// Written by the caller's thread in DoWork and read by the ReceiveLoop thread. While it is
        /// true, peer-to-peer frames for the master go to _responseQueue instead of being raised as
        /// events.
        /// </summary>
        private volatile bool _exchangeInProgress;
        /// <summary>
        /// Control bytes found in byte 0 of a connection-management (PF 0xEC) frame.
        /// </summary>
        public const byte CM_CTRL_RTS = 0x10, CM_CTRL_CTS = 0x11, CM_CTRL_ACK = 0x13, CM_CTRL_BAM = 0x20, CM_CTRL_ABORT = 0xFF;
        /// <summary>
        /// PF values: transport connection management, transport data, and the two PFs used for
        /// command and reply frames.
        /// </summary>
        public const byte PDU_TYPE_CM = 0xEC, PDU_TYPE_TP = 0xEB,
        PDU_TYPE_CUSTOM_1 = 0xEF, PDU_TYPE_CUSTOM_2 = 0xFF;

        /// <summary>
        /// ReceiveLoop adds to this queue and ReadWrapper takes from it, so it links the two
        /// threads.
        /// </summary>
        private BlockingCollection<TPCANMsg> _responseQueue = new BlockingCollection<TPCANMsg>();
        /// <summary>
        /// Holds one BAM being reassembled per source address. Only ReceiveLoop touches it.
        /// </summary>
        private readonly Dictionary<byte, IncomingBam> _bamBuffer = new Dictionary<byte, IncomingBam>();
        /// <summary>
        /// Only stores settings; the adapter is untouched until Connect.
        /// </summary>
        public SenderCanJ1939(byte masterAddress, byte ecuAddress, SenderCanJ1939Baudrate baudRate, SenderCanJ1939Channel channel, byte defaultPriority = 7)
        {
            ECUAddress = ecuAddress;
            MasterAddress = masterAddress;
            BaudRate = baudRate;
            Channel = channel;
            DefaultPriority = defaultPriority;
        }

        #region Interface implementation
        /// <summary>
        /// Wraps a generic command with a null CustomPriority, so DefaultPriority is used.
        /// </summary>
        public ExecuteCommandResult ExecuteCommand(ISenderCommandData commandData)
        {
            ExecuteCommandDataCanJ1939 x = new() { Data = commandData.Data, CustomPriority = null };
            return ExecuteCommand(x);
        }
        public ExecuteCommandResult ExecuteCommand(ExecuteCommandDataCanJ1939 commandData)
        {
            try
            {
                if (IsConnected == false)
                    return new ExecuteCommandResult { Success = false, MessageCode = -91, Message = "Unconnected" };

                var priority = commandData.CustomPriority ?? DefaultPriority;
                // With priority 7, ECU 0x80 and master 0xF9, this yields 0x1CEF80F9.
                uint id29 = GetId29(PDU_TYPE_CUSTOM_1, priority, ECUAddress, MasterAddress);
                CanTaskData taskData = new CanTaskData { Id29 = id29 };
                // Copies the payload into a new array detached from the caller's. A null Data
                // makes AddRange throw, which the catch turns into -99.
                List<byte> data = new List<byte>();
                data.AddRange(commandData.Data);
                taskData.Data = data.ToArray();
                CanTaskResult r = DoWork(taskData);
                return new ExecuteCommandResult
                {
                    Success = r.Success,
                    Message = r.Message,
                    MessageCode = r.MessageCode,
                    Data = r.Data
                };

            }
            catch (Exception ex)
            {
                return new ExecuteCommandResult { Success = false, MessageCode = -99, Message = "Error: " + ex.Message };
            }
        }

        /// <summary>
        /// Tries Initialize once more after a failure. Before the retry it stops any earlier
        /// receive thread, uninitializes the channel and waits 1 s.
        /// </summary>
        public bool Connect()
        {
            TPCANStatus result = PCANBasic.Initialize((ushort)Channel, BaudRate);
            bool hasWaited = false;
            if (result != TPCANStatus.PCAN_ERROR_OK)
            {
                LogProgress(FormatMsg(MessageType.Error, null, null, $"Errore inizializzazione: {result}", null));

                // Join returns once ReceiveLoop sees the cleared flag, so no old loop is reading
                // while the channel is reset.
                _listening = false;
                _receiveThread?.Join();
                result = PCANBasic.Uninitialize((ushort)Channel);
                Thread.Sleep(1000);
                result = PCANBasic.Initialize((ushort)Channel, BaudRate);
                if (result != TPCANStatus.PCAN_ERROR_OK)
                {
                    LogProgress(FormatMsg(MessageType.Error, null, null, $"Errore inizializzazione: {result}", null));
                }
                else
                {
                    // Only a successful retry adds the 1 s pauses before and after starting the
                    // thread. A first-try success starts the thread at once.
                    hasWaited = true;
                }
            }
            IsConnected = (result == TPCANStatus.PCAN_ERROR_OK);
            if (hasWaited) Thread.Sleep(1000);
            if (IsConnected)
            {
                // The flag must be set before Start, or ReceiveLoop would exit on its first check.
                _listening = true;
                _receiveThread = new Thread(ReceiveLoop) { IsBackground = true };
                _receiveThread.Start();
            }
            if (hasWaited) Thread.Sleep(1000);
            return IsConnected;
        }
        /// <summary>
        /// Joins the receive thread before Uninitialize, so the loop has stopped reading first.
        /// Returns true when not connected afterwards, including when never connected. A failed
        /// Uninitialize leaves IsConnected true and returns false.
        /// </summary>
        public bool Disconnect()
        {
            _listening = false;
            _receiveThread?.Join();
            if (IsConnected == true)
                if (PCANBasic.Uninitialize((ushort)Channel) == TPCANStatus.PCAN_ERROR_OK)
                    IsConnected = false;
            return !IsConnected;
        }
        #endregion

        #region Core
        /// <summary>
        /// With the listener on, waits up to 500 ms on the queue and reports a timeout as
        /// PCAN_ERROR_UNKNOWN, not QRCVEMPTY. DoWork then skips its 100 ms sleep, and the 500 ms
        /// wait paces its loops instead.
        /// </summary>
        private TPCANStatus ReadWrapper(ushort channel, out TPCANMsg msg)
        {
            if (SpontaneousListenerEnabled)
            {
                if (_responseQueue.TryTake(out msg, 500))
                {
                    return TPCANStatus.PCAN_ERROR_OK;
                }
                return TPCANStatus.PCAN_ERROR_UNKNOWN;
            }
            else
            {
                return PCANBasic.Read(channel, out msg, out _);
            }
        }
        private void ReceiveLoop()
        {

            LogProgress(FormatMsg(MessageType.Info, data: null, id: null, message: "ReceiveLoop Start", msgLength: 0));
            ushort channel = (ushort)Channel;
            TPCANMsg msg;
            TPCANTimestamp timestamp;
            while (_listening)
            {
                // With the listener off, the loop leaves the adapter to DoWork's direct reads.
                if (!SpontaneousListenerEnabled)
                {
                    Thread.Sleep(1);
                    continue;
                }

                var status = PCANBasic.Read(channel, out msg, out timestamp);
                if (status != TPCANStatus.PCAN_ERROR_OK)
                {
                    Thread.Sleep(1);
                    continue;
                }

                // Decode ID29
                byte pf = (byte)((msg.ID >> 16) & 0xFF);
                // ID layout: PF is bits 16 to 23, PS bits 8 to 15 and SA bits 0 to 7. For example,
                // 0x18EFF980 gives PF 0xEF, PS 0xF9 and SA 0x80.
                byte ps = (byte)((msg.ID >> 8) & 0xFF);
                byte sa = (byte)(msg.ID & 0xFF);

                // PDU1 frames (PF below 0xF0) whose destination is the master end here.
                if (pf < 0xF0 && ps == MasterAddress)
                {
                    // fuori da uno scambio DoWork, un messaggio peer-to-peer del dispositivo è spontaneo (es. chunk TUS)
                    if (!_exchangeInProgress && pf == PDU_TYPE_CUSTOM_1)
                    {
                        // An unsolicited command-PF frame outside an exchange goes straight to
                        // subscribers as a non-TP event.
                        RaiseBytesReceived(msg.DATA.Take(msg.LEN).ToArray(), msg.ID, pf, ps, false);
                        continue;
                    }
                    // Other frames for the master, such as CTS, RTS and TP data, are queued even
                    // between exchanges, and the next DoWork will read them.
                    _responseQueue.Add(msg);
                    continue;
                }

                // broadcast messages
                if (ps != 0xFF)
                {
                    // Only global-destination frames go on. PDU1 frames for other nodes and PDU2
                    // frames whose PS is not 0xFF are dropped here.
                    continue;
                }

                // Transport frames are consumed here and are never raised one by one.
                if (pf == PDU_TYPE_CM || pf == PDU_TYPE_TP)
                {
                    if (pf == PDU_TYPE_CM)
                    {
                        // A BAM announce carries the size in bytes 1 and 2 (little-endian) and the
                        // packet count in byte 3. Bytes 5 and 6 are stored as PS and PF. For
                        // example, 20 0E 00 02 FF 00 FE 00 means 14 bytes in 2 packets, PF 0xFE
                        // and PS 0x00.
                        if (msg.DATA[0] == CM_CTRL_BAM)
                        {
                            int totalBytes = msg.DATA[1] | (msg.DATA[2] << 8);
                            int totalPackets = msg.DATA[3];
                            var bamObj = new IncomingBam()
                            {
                                SourceAddress = sa,
                                PF = msg.DATA[6],
                                PS = msg.DATA[5],
                                ExpectedBytes = totalBytes,
                                ExpectedPackets = totalPackets,
                                Expiration = DateTime.Now.AddSeconds(2)
                            };

                            // A new announce from the same source replaces any unfinished one.
                            _bamBuffer[sa] = bamObj;
                        }
                    }
                    else if (pf == PDU_TYPE_TP && msg.LEN >= 2)
                    {
                        // TP data from a source with no announce is ignored. Byte 0, the sequence
                        // number, is not checked, so bytes are appended in arrival order.
                        if (_bamBuffer.TryGetValue(sa, out var bam))
                        {
                            int copyLen = msg.LEN - 1;
                            bam.Data.AddRange(msg.DATA.Skip(1).Take(copyLen));

                            // The last packet is padded, so the count can overshoot. With 10
                            // expected bytes, two packets give 14 and the first 10 are kept.
                            if (bam.Data.Count >= bam.ExpectedBytes)
                            {
                                var completeData = bam.Data.Take(bam.ExpectedBytes).ToArray();
                                _bamBuffer.Remove(sa);
                                // The event reports the PF and PS taken from the announce, not the
                                // transport frame's own.
                                RaiseBytesReceived(completeData, msg.ID, (byte)bam.PF, (byte)bam.PS, true);
                            }
                        }
                    }
                    continue;
                }
                // Any other global frame is raised with its own bytes.
                var data = msg.DATA.Take(msg.LEN).ToArray();
                RaiseBytesReceived(data, msg.ID, pf, ps, false);
            }

            LogProgress(FormatMsg(MessageType.Info, data: null, id: null, message: "ReceiveLoop END", msgLength: 0));

        }
        private CanTaskResult DoWork(CanTaskData taskData)
        {
            List<byte> responseData = null;
            ushort channel = (ushort)Channel;
            // Reset in the finally block on every exit, including exceptions.
            _exchangeInProgress = true;
            try
            {

                responseData = new List<byte>();
                TPCANStatus r;
                // Single-frame path: the status of this Write decides the rest.
                if (taskData.DataLength <= 8)
                {
                    TPCANMsg sendMsg = GetCanMsg(taskData.Id29, taskData.Data);
                    LogProgress(FormatMsg(MessageType.TX, id: taskData.Id29, data: taskData.Data, message: null, msgLength: sendMsg.LEN));
                    r = PCANBasic.Write(channel, ref sendMsg);
                }
                else
                {
                    byte srcAddr = 0x00;
                    byte pf = PDU_TYPE_CUSTOM_1;
                    byte ps = 0x00;
                    ushort totBytes = taskData.DataLength;
                    // Each data packet carries 7 payload bytes after its sequence byte, so 20
                    // bytes need ceil(20/7) = 3 packets.
                    byte totPacket = (byte)Math.Ceiling(totBytes / 7.0);
                    // FakeEcuData is read only here, and only for being null.
                    byte additionalInfo = taskData.FakeEcuData == null ? (byte)0xFF : (byte)0x4C;
                    // The multi-packet path builds its own IDs with priority 7. taskData.Id29, and
                    // so CustomPriority, apply only to single-frame sends.
                    uint id29RTS = GetId29(PDU_TYPE_CM, 0x07, ECUAddress, MasterAddress);
                    // RTS layout: control byte, size LSB and MSB, packet count, the byte chosen
                    // above, then srcAddr, pf and ps. For 20 bytes, the size and count bytes are
                    // 14 00 03.
                    byte[] rtsData = new byte[]
                    {
                        CM_CTRL_RTS, GetLSB(totBytes), GetMSB(totBytes), totPacket, additionalInfo, srcAddr, pf, ps
                    };
                    TPCANMsg sendMsgRTS = GetCanMsg(id29RTS, rtsData);
                    r = PCANBasic.Write(channel, ref sendMsgRTS);
                    LogProgress(FormatMsg(MessageType.TX, sendMsgRTS.ID, sendMsgRTS.DATA, $"RTS - Tot. byte: {totBytes} - Tot. packets: {totPacket}", sendMsgRTS.LEN));

                    Thread.Sleep(5);

                    byte packetsToSend = 0;
                    byte sentPackets = 0;

                    // The sender gives the ECU up to 10 s to grant packets with CTS and to confirm
                    // with ACK.
                    DateTime t2 = DateTime.Now.AddSeconds(10);
                    while (DateTime.Now < t2)
                    {
                        TPCANMsg rm;
                        r = ReadWrapper(channel, out rm);
                        if (r == TPCANStatus.PCAN_ERROR_QRCVEMPTY)
                        {
                            LogProgress(".");
                            Thread.Sleep(100);
                        }
                        else if (r == TPCANStatus.PCAN_ERROR_OK)
                        {
                            uint sa = rm.ID & 0xFF;
                            uint rxPf = (rm.ID >> 16) & 0xFF;
                            //Intercettazione pacchetto stream
                            if (packetsToSend == 0 && rxPf == PDU_TYPE_CM && sa == ECUAddress && rm.DATA[0] == CM_CTRL_CTS)
                            {
                                // Byte 1 of the CTS is the number of packets granted. A new CTS is
                                // taken only once the previous grant has been used up.
                                byte nPackets = rm.DATA[1];
                                packetsToSend = nPackets;
                            }
                            else if (sentPackets >= totPacket && rxPf == PDU_TYPE_CM && sa == ECUAddress && rm.DATA[0] == CM_CTRL_ACK)
                            {
                                // An ACK counts only after every packet is sent, and it ends the
                                // send phase with r OK.
                                break;
                            }

                            // Packets are sent only inside the OK branch, right after a frame is
                            // read. For 20 bytes they carry sequences 1, 2 and 3 with payload
                            // bytes 0-6, 7-13 and 14-19. The last has LEN 7 and 0xFF in its final
                            // byte.
                            while (packetsToSend > 0 && sentPackets < totPacket)
                            {
                                uint id29Stream = GetId29(PDU_TYPE_TP, 0x07, ECUAddress, MasterAddress);
                                int len = Math.Min(7, taskData.Data.Length - (sentPackets * 7));
                                byte[] streamData = new byte[len + 1];
                                streamData[0] = (byte)(sentPackets + 1);
                                Array.Copy(taskData.Data, sentPackets * 7, streamData, 1, len);
                                TPCANMsg sendMsgStream = GetCanMsg(id29Stream, streamData);
                                r = PCANBasic.Write(channel, ref sendMsgStream);
                                sentPackets++;
                                packetsToSend--;
                            }
                            Thread.Sleep(5);
                        }
                    }
                }

                // r holds the last status from either path. A multi-packet send that times out
                // usually leaves a read status here and ends as -92.
                if (r != TPCANStatus.PCAN_ERROR_OK)
                {
                    LogProgress(FormatMsg(MessageType.Error, null, null, $"Errore invio messaggio: {r}", null));
                    return new CanTaskResult() { Success = false, Message = "Send error", MessageCode = -92 };

                }
                if (r == TPCANStatus.PCAN_ERROR_OK)
                {
                    LogProgress("\r\nIn attesa di risposta...");
                    // Reply state for the case where the ECU answers with its own RTS/CTS
                    // transfer.
                    bool bamRtsOk = false;
                    byte tpPackets = 0;
                    int tpTotalLen = 0;
                    byte tpPgnLsb = 0;
                    byte tpPgnMid = 0;
                    byte tpPgnMsb = 0;
                    byte tpPackCounter = 1;
                    byte tpPackLastReceived = 0;
                    bool replied = false;

                    DateTime t2 = DateTime.Now.AddSeconds(10);
                    while (DateTime.Now < t2)
                    {
                        TPCANMsg msg;
                        r = ReadWrapper(channel, out msg);
                        if (r == TPCANStatus.PCAN_ERROR_QRCVEMPTY)
                        {
                            LogProgress(".");
                            Thread.Sleep(100);
                            continue;
                        }
                        if (r == TPCANStatus.PCAN_ERROR_OK)
                        {
                            uint sa = msg.ID & 0xFF;
                            uint pf = (msg.ID >> 16) & 0xFF;
                            // Before any RTS, the first command- or reply-PF frame from the ECU is
                            // the whole reply, up to 8 bytes.
                            if (!bamRtsOk)
                            {
                                if (pf == PDU_TYPE_CUSTOM_1 || pf == PDU_TYPE_CUSTOM_2)
                                {
                                    if (sa == ECUAddress)
                                    {
                                        responseData.AddRange(msg.DATA.Take(msg.LEN).ToList());
                                        LogProgress(FormatMsg(MessageType.RX, msg.ID, msg.DATA, null, msg.LEN));
                                        replied = true;
                                        break;
                                    }
                                }
                            }
                            if (!bamRtsOk && pf == PDU_TYPE_CM && sa == ECUAddress && msg.DATA[0] == CM_CTRL_RTS)
                            {
                                bamRtsOk = true;
                                // Size is little-endian, so bytes 0x2C 0x01 give 300. DATA[4] is
                                // kept only to be echoed in the CTS.
                                tpTotalLen = msg.DATA[1] + msg.DATA[2] * 256;
                                tpPackets = msg.DATA[3];
                                tpPackCounter = msg.DATA[4];
                                tpPgnLsb = msg.DATA[5];
                                tpPgnMid = msg.DATA[6];
                                tpPgnMsb = msg.DATA[7];

                                tpPackLastReceived = 0x00;

                                LogProgress(FormatMsg(MessageType.RX, msg.ID, msg.DATA, $"Tot bytes: {tpTotalLen} - Tot packets: {tpPackets} - PGN: {tpPgnLsb.ToString("X2") + tpPgnMid.ToString("X2") + tpPgnMsb.ToString("X2")}", msg.LEN));
                            }
                            else if (bamRtsOk && pf == PDU_TYPE_TP && sa == ECUAddress && msg.DATA[0] > 0)
                            {
                                // Any sequence number above 0 is accepted. Min trims the padding,
                                // so a 10-byte reply takes 7 bytes, then min(7, 3) = 3.
                                byte thisPackNumber = msg.DATA[0];
                                responseData.AddRange(msg.DATA.Skip(1).Take(Math.Min(msg.LEN - 1, tpTotalLen - responseData.Count)).ToList()); // l'ultimo pacchetto è riempito fino a 8 byte
                                tpPackLastReceived = thisPackNumber;
                                LogProgress(FormatMsg(MessageType.RX, msg.ID, msg.DATA, $"#{thisPackNumber}", msg.LEN));
                            }

                            if (bamRtsOk)
                            {
                                // A CTS for all tpPackets starting at sequence 1 is sent after the
                                // RTS. It is sent again for each later frame read before the first
                                // data packet arrives.
                                if (tpPackLastReceived < tpPackets && tpPackLastReceived == 0)
                                {
                                    byte tpBAMdataLSB = tpPackCounter;
                                    byte tpBAMSequence = (byte)(tpPackLastReceived + 1);
                                    uint id29CTS = GetId29(PDU_TYPE_CM, 0x07, ECUAddress, MasterAddress);

                                    byte[] ctsData = new byte[] { CM_CTRL_CTS, tpPackets, tpBAMSequence, tpBAMdataLSB, 0xFF, tpPgnLsb, tpPgnMid, tpPgnMsb };

                                    TPCANMsg sendMsgCTS = GetCanMsg(id29CTS, ctsData);

                                    r = PCANBasic.Write(channel, ref sendMsgCTS);
                                    LogProgress(FormatMsg(MessageType.TX, sendMsgCTS.ID, sendMsgCTS.DATA, "CTS", sendMsgCTS.LEN));
                                }
                                else if (tpPackLastReceived >= tpPackets)
                                {
                                    // A packet numbered at or above the announced count completes
                                    // the reply; the ACK repeats size, count and PGN bytes.
                                    uint id29ACK = GetId29(PDU_TYPE_CM, 0x07, ECUAddress, MasterAddress);
                                    byte[] ackData = new byte[] { CM_CTRL_ACK, GetLSB(tpTotalLen), GetMSB(tpTotalLen), tpPackets, 0xFF, tpPgnLsb, tpPgnMid, tpPgnMsb };

                                    TPCANMsg sendMsgACK = GetCanMsg(id29ACK, ackData);

                                    r = PCANBasic.Write(channel, ref sendMsgACK);
                                    LogProgress(FormatMsg(MessageType.TX, sendMsgACK.ID, sendMsgACK.DATA, "ACK", sendMsgACK.LEN));
                                    replied = true;
                                    break;
                                }
                            }
                            // Waits 50 ms between handled frames, on top of ReadWrapper's own
                            // wait.
                            Thread.Sleep(50);
                        }
                    }
                    // Neither a single reply frame nor a completed transfer arrived within 10 s.
                    if (!replied)
                        return new CanTaskResult() { Success = false, Message = "Timeout", MessageCode = -93 };
                }

                Console.Write("\r\nFine Comando.\r\n" + new string('-', 80));
                // MessageCode stays 0 on success.
                return new CanTaskResult() { Success = true, Data = responseData.ToArray() };
            }
            catch (Exception ex)
            {
                Console.Write("\r\nFine Comando.\r\n" + new string('-', 80));
                // After an exception the channel is released and marked disconnected, so later
                // calls return -91 until Connect runs again.
                PCANBasic.Uninitialize(channel);
                _listening = false; // canale chiuso: la ricezione si ferma e i comandi tornano "Unconnected"
                IsConnected = false;
                LogProgress(FormatMsg(MessageType.Error, null, null, "Eccezione invio messaggio: " + ex.Message, null));
                return new CanTaskResult() { Success = false, Message = "Generic exception", MessageCode = -99 };
            }
            finally
            {
                // Lets ReceiveLoop raise unsolicited command-PF frames as events again.
                _exchangeInProgress = false;
            }
        }
        private void RaiseBytesReceived(byte[] data, uint id29, byte pf, byte ps, bool isTp)
        {
            bool isBroadcast = isTp || ps == 0xFF; // qui i TP assemblati sono solo BAM, sempre broadcast
            // PGN leaves out PS when PF is below 0xF0, where PS is a destination: PF 0xEF gives
            // 0xEF00, while PF 0xFE with PS 0xCA gives 0xFECA. Priority is read from bits 26 to
            // 28.
            BytesReceived?.Invoke(this, new BytesReceivedEventArgs(data, SenderType.CanJ1939, new CanJ1939Metadata
            {
                SourceAddress = (byte)(id29 & 0xFF),
                DestinationAddress = isBroadcast ? null : ps,
                IsBroadcast = isBroadcast,
                Priority = (byte)((id29 >> 26) & 0x07),
                PGN = pf < 0xF0 ? (uint)(pf << 8) : (uint)((pf << 8) | ps),
                PF = pf,
                PS = ps,
                IsTp = isTp,
                TotalBytes = data.Length,
                Channel = Channel.ToString()
            }));
        }
        /// <summary>
        /// Builds the ID as hex text and parses it. Shifting priority left by 2 fills the top byte,
        /// so priority 6 with PDU 0xEF, ps 0x80 and sa 0xF9 gives 0x18EF80F9.
        /// </summary>
        private uint GetId29(byte pduType, byte priority, byte ps, byte sa)
        {
            int x = (priority << 2);
            string strId29 = x.ToString("X2") + pduType.ToString("X2") + ps.ToString("X2") + sa.ToString("X2");
            return StrToHex(strId29);
        }
        /// <summary>
        /// Always an extended frame with 8 data bytes pre-filled with 0xFF. A shorter payload is
        /// padded with 0xFF, and bytes beyond 8 are dropped.
        /// </summary>
        private TPCANMsg GetCanMsg(uint id29, byte[] payload)
        {
            TPCANMsg msg = new TPCANMsg
            {
                ID = id29,
                LEN = (byte)(payload.Length > 8 ? 8 : payload.Length),
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED,
                DATA = Enumerable.Repeat((byte)0xFF, 8).ToArray()
            };
            Array.Copy(payload, 0, msg.DATA, 0, msg.LEN);
            return msg;
        }

        private uint StrToHex(string sHex)
        {
            return UInt32.Parse(sHex, System.Globalization.NumberStyles.HexNumber);
        }
        /// <summary>
        /// For 300 this gives 0x2C, and GetMSB gives 0x01.
        /// </summary>
        private Byte GetLSB(int value)
        {
            return (byte)(value & 0xFF);
        }
        private Byte GetMSB(int value)
        {
            return (byte)((value >> 8) & 0xFF);
        }
        /// <summary>
        /// Used only for log text: 3 bytes become those 3 plus five 0xFF. Arrays of 8 or more bytes
        /// are returned as they are.
        /// </summary>
        private byte[] PadRight(byte[] arr)
        {
            if (arr.Length < 8)
            {
                byte[] data = new byte[8];
                Array.Copy(arr, data, arr.Length);
                for (int i = arr.Length; i < 8; i++)
                    data[i] = 0xFF;
                return data;
            }
            else
                return arr;
        }
        private void LogProgress(string msg)
        {
        }
        /// <summary>
        /// Builds one fixed-width log row: tag, ID as 8 hex digits, data as 8 hex pairs in 23
        /// characters, length, then the free text.
        /// </summary>
        private string FormatMsg(MessageType type, uint? id, byte[]? data, string? message, byte? msgLength)
        {
            string tx = "     ";
            if (type == MessageType.TX) tx = "\tTX =>";
            if (type == MessageType.RX) tx = "\tRX <=";
            if (type == MessageType.Error) tx = "ERROR";
            if (type == MessageType.Info) tx = "INFO ";

            string idText = id.HasValue ? id.Value.ToString("X8") : new string(' ', 8);
            string dataText = data == null ? new string(' ', 23) : string.Join(" ", PadRight(data).Select(x => x.ToString("X2")).ToList()).PadRight(23, ' ');
            string lengthText = msgLength.HasValue ? msgLength.Value.ToString() : " ";

            return string.Concat("\r\n", tx, " | ", idText, " | ", dataText, " | ", lengthText, " |", message ?? "");
        }
        /// <summary>
        /// Reassembly state for one BAM transfer in _bamBuffer.
        /// </summary>
        private class IncomingBam
        {
            public byte SourceAddress { get; set; }
            public ushort PS { get; set; }
            public ushort PF { get; set; }
            public int ExpectedBytes { get; set; }
            public int ExpectedPackets { get; set; }
            public List<byte> Data = new List<byte>();
            public DateTime Expiration = DateTime.Now.AddSeconds(2);
        }
        #endregion
    }
}
