/*
 * Keeps a TCP connection to a device and delivers its traffic through events rather than return
 * values. Connect opens the socket, enables keepalive and starts ReceiveLoopAsync on the thread
 * pool. That loop raises BytesReceived for every chunk it reads and Disconnected when the peer
 * closes, errors repeat or the loop is cancelled; on exit it closes the socket and clears the
 * alive flag. ExecuteCommand only writes under a lock, so replies arrive later through
 * BytesReceived. Disconnect cancels the loop and polls IsConnected until the loop's cleanup has
 * run.
 */
using Microsoft.Extensions.Logging;
using ZentaVan.Library.Senders;

using System.Net.Sockets;
using System.Runtime.InteropServices;


namespace ZentaVan.Library.Senders.TCP
{
    public class SenderTcp : ISender
    {
        private readonly ILogger _logger;
        private readonly string IpAddress;
        private readonly int PortNumber;
        /// <summary>
        /// Serialises writes from concurrent ExecuteCommand calls so their bytes do not interleave
        /// on the stream.
        /// </summary>
        private readonly object _lock = new();


        private TcpClient? _tcpClient;
        private NetworkStream? _stream;
        private CancellationTokenSource? _cts;
        private TaskCompletionSource<bool>? _receiveLoopCompleted;
        /// <summary>
        /// Written by Connect and by the receive loop's cleanup on another thread, and read through
        /// IsConnected; volatile keeps those reads current across threads.
        /// </summary>
        private volatile bool _isAlive;
        public int DeviceId { get; private set; }

        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        public event EventHandler<BytesReceivedEventArgs>? BytesReceived;

        public SenderTcp(int deviceId, string ipAddress, int portNumber, ILogger? logger = null)
        {
            DeviceId = deviceId;
            IpAddress = ipAddress;
            PortNumber = portNumber;
            // A null logger is replaced by a no-op one, so the rest of the class logs without null
            // checks.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

            _logger.LogInformation("[TCP] Started");
        }

        public bool IsConnected 
        { 
            get
            {
                return _isAlive;
            } 
        }

        public bool Connect()
        {
            try
            {
                Debug_WriteLine("[Connect] Start");
                // Each call builds a fresh client and cancellation source; earlier ones are not
                // reused.
                _tcpClient = new TcpClient();
                _cts = new CancellationTokenSource();
                _tcpClient.Connect(this.IpAddress, this.PortNumber);
                // Probes start after 5000 ms without traffic and repeat every 500 ms, so a
                // vanished peer can surface as a read error in the receive loop instead of an
                // endless wait.
                TrySetTcpKeepAlive(_tcpClient.Client, keepAliveTimeMs: 5000, keepAliveIntervalMs: 500);

                _stream = _tcpClient.GetStream();
                // https://learn.microsoft.com/en-us/dotnet/fundamentals/networking/sockets/socket-services#writing-data
                _stream.WriteTimeout = 2000;    

                // Set before the loop starts, so IsConnected is already true when Connect returns.
                _isAlive = true;
                _receiveLoopCompleted = new TaskCompletionSource<bool>();

                // The task is not awaited; failures inside it surface only as Disconnected events
                // and log entries.
                var _ = Task.Run(() => ReceiveLoopAsync(_cts.Token));

                Debug_WriteLine("[Connect] END");
                _logger.LogInformation("[TCP] Connected");
                return true;
            }
            catch (Exception ex)
            {
                Debug_WriteLine($"[Connect] Error - {ex.Message}");
                _logger.LogError(ex, "[Connect] ERROR");
                return false;
            }
        }
        public bool Disconnect()
        {
            try
            {
                Debug_WriteLine("[Disconnect] Start");
                // If Connect never ran, _cts is null here, and the resulting exception makes this
                // method return false.
                _cts.Cancel();
                // Attendi che ReceiveLoopAsync termini
                int iTentativi = 0;
                // Polls every 100 ms for at most 50 rounds, about 5 s in total; it returns true
                // even if the loop has not finished by then.
                while (IsConnected && iTentativi++ < 50) // max ~5s
                {
                    Thread.Sleep(100);
                    Debug_WriteLine("[Disconnect] Wait...");
                }
                Debug_WriteLine("[Disconnect] Done");
                _logger.LogInformation("[TCP] Disconnected");
                return true;
            }
            catch (Exception ex)
            {
                Debug_WriteLine($"[Disconnect] Errore: {ex.Message}");
                _logger.LogError(ex, "[Connect] ERROR");
                return false;
            }            
        }
        /// <summary>
        /// Fills the 12-byte keepalive structure with three 32-bit values at offsets 0, 4 and 8 (on
        /// flag, idle time, probe interval) and passes it to IOControl. Platforms that reject the
        /// call keep the socket's default settings.
        /// </summary>
        private static void TrySetTcpKeepAlive(Socket socket, uint keepAliveTimeMs, uint keepAliveIntervalMs)
        {
            try
            {
                // struct tcp_keepalive { unsigned long onoff; unsigned long keepalivetime; unsigned long keepaliveinterval; }
                byte[] inValues = new byte[12];
                BitConverter.GetBytes((uint)1).CopyTo(inValues, 0);           // onoff = 1
                BitConverter.GetBytes(keepAliveTimeMs).CopyTo(inValues, 4);   // idle-> first probe
                BitConverter.GetBytes(keepAliveIntervalMs).CopyTo(inValues, 8); // interval

                socket.IOControl(IOControlCode.KeepAliveValues, inValues, null);
            }
            catch
            {
                // Non tutte le piattaforme supportano il keepalive, ma l’aspetto SO_ERROR successivo è comunque l’indicazione che ci serve.
            }
        }        

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            // Reads in chunks of at most 1024 bytes, so a 3000-byte burst can arrive as several
            // BytesReceived events and listeners must reassemble messages themselves.
            byte[] buffer = new byte[1024];
            // Counts consecutive IOExceptions; any successful read resets it to zero.
            int errCount = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        int bytesRead;
                        bytesRead = await _stream!.ReadAsync(buffer, 0, buffer.Length, token);
                        // Exceptions thrown by Disconnected handlers on this path are swallowed,
                        // so the cleanup after the loop still runs.
                        if (bytesRead == 0)
                        {
                            Debug_WriteLine($"[TCP] Peer ha chiuso la connessione (read==0).");
                            // end-of-stream: il peer ha chiuso in modo pulito (FIN)
                            try { this.Disconnected?.Invoke(this, new DisconnectedEventArgs()); } catch { }
                            break; // esci dal loop
                        }

                        if (bytesRead > 0)
                        {
                            // Copies just the bytes read, because the next ReadAsync reuses the
                            // buffer and would otherwise overwrite data a listener still holds.
                            var received = buffer.Take(bytesRead).ToArray();
                            _logger.LogDebug("[TCP] RX: " + BitConverter.ToString(received));
                            BytesReceivedEventArgs e = new(received,SenderType.Tcp,null);
                            BytesReceived?.Invoke(this, e); // Trigger event
                            errCount = 0;                           
                        }
                    }
                    catch (IOException ex)
                    {
                        errCount += 1;
                        Debug_WriteLine($"[ReceiveLoopAsync] IOException - {ex.Message} - {ex.StackTrace}");
                        // Tolerates short bursts of I/O errors: the first three in a row retry the
                        // read, and the fourth raises Disconnected with the error and ends the
                        // loop.
                        if (errCount > 3)
                        {
                            Disconnected?.Invoke(this, new DisconnectedEventArgs(true, ex));
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cancellation from Disconnect lands in this catch, since it precedes the
                        // outer one. With the token cancelled, a plain Disconnected is raised and
                        // the while condition then ends the loop. Any other exception raises
                        // Disconnected with the error, but the loop keeps reading.
                        if (token.IsCancellationRequested)
                        {
                            //Per poter chiudere pulito devo comunque avvisare con il messagio disconnect
                            Debug_WriteLine($"[Disconnect] Genero Disconnected B");
                            Disconnected?.Invoke(this, new DisconnectedEventArgs());
                        }
                        else
                        {
                            Disconnected?.Invoke(this, new DisconnectedEventArgs(true, ex));
                        }
                        Debug_WriteLine($"[ReceiveLoopAsync] Exception - {ex.Message}");
                        _logger.LogError(ex, "[Connect] ERROR");
                    }

                }
            }
            catch (OperationCanceledException)
            {
                Debug_WriteLine($"[ReceiveLoopAsync] Ricezione annullata.");
            }
            // Cleanup runs however the loop ended; each close and dispose has its own guard, so
            // one failure does not skip the rest.
            Debug_WriteLine("[ReceiveLoopAsync] Chiusura risorse");
            try { _stream?.Close(); } catch {}
            try { _tcpClient?.Close(); } catch {}
            try { _stream?.Dispose(); } catch {}
            try { _tcpClient?.Dispose(); } catch {}
            // Cleared only after the socket is closed, so Disconnect's wait ends once the
            // resources are released.
            _isAlive = false;
            _receiveLoopCompleted!.TrySetResult(true);
            Debug_WriteLine("[ReceiveLoopAsync] END");
        }               
        /// <summary>
        /// Returns right after writing, with Data set to null; any reply comes later through
        /// BytesReceived. Before Connect, _stream is null and the resulting exception yields the
        /// -99 result.
        /// </summary>
        public ExecuteCommandResult ExecuteCommand(ISenderCommandData data)
        {
            try
            {
                lock(this._lock)
                {
                    _stream!.Write(data.Data, 0, data.Data.Length);
                    Debug_WriteLine($"[TCP] TX: " + BitConverter.ToString(data.Data));
                    _logger.LogDebug($"[TCP] TX: " + BitConverter.ToString(data.Data));
                    return
                    new()
                    {
                        Success = true,
                        Message = "Sent",
                        MessageCode = 0,
                        Data = null,
                    };
                }
            }
            catch (Exception ex)
            {
                return new ExecuteCommandResult
                {
                    Success = false,
                    MessageCode = -99,
                    Message = $"Error: {ex.Message}"
                };
            }
        }


        public void Debug_WriteLine(string msg)
        {
            _logger.LogDebug(msg);
        }

    }
}
