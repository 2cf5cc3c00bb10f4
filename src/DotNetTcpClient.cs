/*
 * Keeps one TCP connection to a remote device, addressed by IPv4 address or by a hostname resolved
 * on demand. It retries failed connects with doubling delays, reads incoming bytes on a background
 * loop, and raises DataReceived for each chunk. Sends are serialized through a semaphore. The
 * Status and IsConnected setters raise their events only when the value actually changes. A shared
 * cancellation token, replaced at each connect start and cancelled by DisconnectAsync, stops the
 * connect loop, the retry wait, reads and writes. The _connectionInProgress flag blocks a second
 * connect loop, and changing the address, port or hostname while it is set restarts the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dorrorel_Core.Functions;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Global;
using Serilog;

namespace LanriTec {
    public class DotNetTcpClient : IDorrorelCommunication, IDorrorelLogger {
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
        private bool _isConnected;

        public bool IsConnected {
            get => _isConnected;
            private set {
                // The early return makes ConnectionChanged fire only on a real transition. Several
                // error paths may each set false, but subscribers see one event.
                if (value == _isConnected) return;
                _isConnected = value;

                ClassLogger.Verbose("[{Device}]: Changing Connection status to {Status}", this, value);

                ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs {IsConnected = _isConnected});
            }
        }

        /// <summary>
        /// This is replaced with a fresh source in ConnectAsync after validation, so an earlier
        /// Disconnect's cancellation cannot stop a new loop. Its token is passed to the timeout,
        /// retry delay, ReadAsync and WriteAsync.
        /// </summary>
        private CancellationTokenSource _cancelConnection = new();
        /// <summary>
        /// Serializes CycleConnectionIfActive so two property changes cannot interleave their
        /// disconnect and reconnect steps.
        /// </summary>
        private readonly object _reconnectLock = new();
        /// <summary>
        /// DataReceived handlers run one at a time under this lock.
        /// </summary>
        private readonly object _dataReceiveLock = new();
        /// <summary>
        /// Allows one write at a time on the stream, so the bytes of two messages do not mix.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        private const int CONNECTION_TIMEOUT_SECONDS = 10;

        /// <summary>
        /// Maximum number of times the wait between reconnection attempts is doubled.
        /// Essentially, if the MAX_RETRY_TIME_INCREMENTS is set to 5, then a maximum of
        /// 2 * 2^5 = 64s could pass between retries.  
        /// </summary>
        private const int MAX_RETRY_TIME_INCREMENTS = 5;

        /// <summary>
        /// Initial number of Seconds before acting to retry the connection.
        /// </summary>
        private const int BASE_RETRY_TIME_SECONDS = 2;

        /// <summary>
        /// This is the shift count for the retry delay and ranges from 0 to
        /// MAX_RETRY_TIME_INCREMENTS. It is reset at each ConnectAsync start.
        /// </summary>
        private int _currentTimerIndex;
        /// <summary>
        /// A new client is assigned for each connect attempt. Send, read-error and disconnect paths
        /// always act on the current one.
        /// </summary>
        private TcpClient _tcpClient = new();

        public string ErrorMessage { get; private set; } = "";

        /// <summary>
        /// Set when a connect loop starts. It is cleared by DisconnectAsync and by the read-failure
        /// paths, which clear it just before calling Connect so the guard lets a new loop begin.
        /// </summary>
        private bool _connectionInProgress;
        private StatusCodes _status;
        private ILogger _classLogger = Log.Logger.ForContext<DotNetTcpClient>();

        public StatusCodes Status {
            get => _status;
            private set {
                if (_status == value) return;
                _status = value;
                ClassLogger.Verbose("[{Device}]: Changing Status Code to {Status}", this, value);
                StatusChanged?.Invoke(this, new StatusChangedEventArgs {Status = _status});
            }
        }

        public string Hostname { get; private set; } = "";

        /// <summary>
        /// IPAddress.None serves as the "no address" marker. ConnectAsync resolves Hostname
        /// whenever this still holds None.
        /// </summary>
        private IPAddress _ipAddress = IPAddress.None;

        private ushort _port;

        /// <summary>
        /// The values go through the property setters. No loop is running yet, so no reconnect
        /// happens. An unparsable or IPv6 address leaves _ipAddress at None.
        /// </summary>
        public DotNetTcpClient(DorrorelRemoteDeviceConfiguration.NetworkConfiguration config) {
            Port = config.Port;
            IpAddress = config.IpAddress;
            Hostname = config.Hostname;
            ClassLogger.Verbose("[{Device}]: Constructing TCP Client to connect ", this);
        }

        public DotNetTcpClient() {
            ClassLogger.Verbose("Constructing TCP Client without configuration");
        }

        public override string ToString() {
            // Used as the {Device} value in log messages. It prefers the hostname and otherwise
            // shows the IP string.
            return $"{(Hostname == "" ? IpAddress : Hostname)}:{Port}";
        }

        public ILogger ClassLogger {
            get => _classLogger;
            // A null logger falls back to the global Serilog logger, so ClassLogger is never null.
            set => _classLogger = value?.ForContext<DotNetTcpClient>() ?? Log.Logger.ForContext<DotNetTcpClient>();
        }

        /// <summary>
        /// Resolves the address first, then restarts the connection if a loop is running, so the
        /// new address takes effect.
        /// </summary>
        public async Task ResolveHostname(string hostName) {
            await ResolveHostnamePrivate(hostName);
            CycleConnectionIfActive("Hostname");
        }

        /// <summary>
        /// While the resolver runs, its status events are mirrored into Status. Status is restored
        /// to its prior value afterwards, but an ErrorMessage from a failed resolve is kept.
        /// </summary>
        private async Task ResolveHostnamePrivate(string hostName) {
            ClassLogger.Debug("Resolving Hostname [{Hostname}]", hostName);
            Hostname = hostName;

            var previousStatus = Status;
            var resolver = new Dorrorel_ResolveHostnameDriver.ResolveHostnameDriver();
            resolver.StatusChanged += ResolverOnStatusChanged;

            var ipAddress = await resolver.ResolveHostname(hostName);

            // A failed resolve stores None, so the next connect attempt resolves again.
            _ipAddress = ipAddress ?? IPAddress.None;

            ClassLogger.Information("[{Hostname}] resolved to [{IpAddress}]", hostName, _ipAddress);

            // Unsubscribing stops this resolver instance from changing Status later.
            resolver.StatusChanged -= ResolverOnStatusChanged;


            Status = previousStatus;
        }

        /// <summary>
        /// Status codes not listed here are ignored.
        /// </summary>
        private void ResolverOnStatusChanged(object sender, Dorrorel_ResolveHostnameDriver.StatusEventArgs args) {
            switch (args.Status) {
                case Dorrorel_ResolveHostnameDriver.StatusCodes.ResolvingHostName:
                    ErrorMessage = "";
                    Status = StatusCodes.ResolvingHostName;
                    break;

                case Dorrorel_ResolveHostnameDriver.StatusCodes.ResolveError:
                    ErrorMessage = args.ErrorMessage;
                    Status = StatusCodes.ResolveError;
                    break;

                case Dorrorel_ResolveHostnameDriver.StatusCodes.ResolveComplete:
                    ErrorMessage = "";
                    Status = StatusCodes.ResolveComplete;
                    break;
            }
        }


        public string IpAddress {
            get => _ipAddress.ToString();
            set {
                ClassLogger.Debug("Setting IP Address to {IPAddress}", value);
                // An unparsable string becomes None. None is an InterNetwork address, so it passes
                // the IPv4 check and clears the stored address. A valid IPv6 string such as "::1"
                // is instead rejected, keeping the old address with no reconnect.
                if (!IPAddress.TryParse(value, out var parsedIpAddress)) {
                    ClassLogger.Warning("[{IPAddress}] in configuration is not a Valid IP Address", value);
                    parsedIpAddress = IPAddress.None;
                }

                if (!IsIpv4(parsedIpAddress)) {
                    ClassLogger.Warning("[{IPAddress}] is not a Valid IPv4 Address", value);
                    return;
                }

                _ipAddress = parsedIpAddress;
                CycleConnectionIfActive("IpAddress");
            }
        }

        private static bool IsIpv4(IPAddress ipaddress) => ipaddress.AddressFamily == AddressFamily.InterNetwork;

        /// <summary>
        /// The setter restarts an active connection even when the value is unchanged.
        /// </summary>
        public ushort Port {
            get => _port;
            set {
                _port = value;
                ClassLogger.Debug("Setting Port to to {Port}", _port);
                CycleConnectionIfActive("Port");
            }
        }

        /// <summary>
        /// Fire-and-forget: the caller does not wait for the connect loop and gets no exceptions
        /// from it.
        /// </summary>
        public void Connect() {
            _ = ConnectAsync();
        }


        /// <summary>
        /// Each loop pass makes one connect attempt, then waits the backoff delay. The loop ends on
        /// success, on cancellation, or once _connectionInProgress is cleared.
        /// </summary>
        public async Task ConnectAsync() {
            ClassLogger.Debug("[{Device}]: Initiating Connection", this);
            // A second call while a loop runs only logs and returns.
            if (_connectionInProgress) {
                ClassLogger.Warning("[{Device}]: Connection In progress already", this);
                return;
            }

            _connectionInProgress = true;

            // Resets the backoff so the first retry of this loop waits 2 s.
            ResetRetryTime();

            // The checks below return with ConnectionError before any socket is created.
            if (_ipAddress.Equals(IPAddress.None) && Hostname == "") {
                var msg = "---> No IP Address or Hostname set. Connection attempt aborted";
                ClassLogger.Error("[{Device}]: {Message}", this, msg);
                ErrorMessage = msg;
                Status = StatusCodes.ConnectionError;
                return;
            }

            if (Port == 0) {
                var msg = "---> Port Set To 0. Connection attempt aborted";
                ClassLogger.Error("[{Device}]: {Message}", this, msg);
                ErrorMessage = msg;
                Status = StatusCodes.ConnectionError;
                return;
            }

            _cancelConnection = new CancellationTokenSource();

            do {
                if (_ipAddress.Equals(IPAddress.None) && !string.IsNullOrEmpty(Hostname)) {
                    await ResolveHostnamePrivate(Hostname);
                }

                ErrorMessage = "";
                Status = StatusCodes.Connecting;
                // The local copy lets finally close exactly this attempt's socket, even if
                // _tcpClient has been replaced meanwhile.
                var tcpClient = new TcpClient();
                try {
                    // The timeout shares the cancellation token, so Disconnect cancels this delay
                    // and WhenAny returns a cancelled task.
                    var connectionTimeout = Task.Delay(TimeSpan.FromSeconds(CONNECTION_TIMEOUT_SECONDS), _cancelConnection.Token);
                    _tcpClient = tcpClient;
                    var tcpConnectTask = _tcpClient.ConnectAsync(_ipAddress, Port);
                    
                    //Always check if Token was cancelled
                    if (_cancelConnection.IsCancellationRequested) break;
                    
                    ClassLogger.Debug("[{Device}]: Connecting", this);
                    // WhenAny does not throw; the finished task is inspected below instead.
                    var resultTask = await Task.WhenAny(tcpConnectTask, connectionTimeout);
                    
                    // A cancelled timeout means Disconnect was called, so the loop ends without a
                    // retry.
                    if (resultTask.IsCanceled) break;
                    // A faulted connect is rethrown with its inner message and handled by the
                    // general catch, which records ConnectionError before the retry.
                    if (resultTask.Exception != null)
                        throw new Exception(resultTask.Exception.InnerException?.Message ?? "Connection Error");
                    // Disconnect cleared the flag while the connect was pending.
                    if (!_connectionInProgress) break;

                    // On success the read loop starts. Because finally runs first and then the
                    // loop condition sees IsConnected true, continue ends the loop without closing
                    // the socket.
                    if (_tcpClient.Connected) {
                        ProcessSuccessfulConnection();
                        StartWaitingForData(_tcpClient.GetStream());
                        continue;
                    }

                    // WhenAny returned without a fault and the socket is not connected, so the
                    // timeout fired first.
                    ProcessConnectionError(); //if Task.WhenAny doesn't throw an exception, but the TCP client isn't connected, it was just a timeout...
                }
                catch (OperationCanceledException) {
                    ClassLogger.Verbose("[{Device}]: Connection Cancelled", this);
                    break;
                }
                catch (Exception e) {
                    ProcessConnectionError(e);
                }
                finally {
                    // A failed, timed-out or cancelled attempt closes its socket, so a connect
                    // that completes late leaves no open connection behind.
                    if (!IsConnected || _tcpClient != tcpClient) tcpClient.Close();
                }

                // The delays run 2, 4, 8, 16, 32, 64 s, then stay at 64 s for each later retry.
                var retryTimeInSeconds = GetRetryTimeInSeconds();
                ClassLogger.Debug("[{Device}]: Retrying connection in {Seconds}s", this, retryTimeInSeconds);

                ErrorMessage = "";
                Status = StatusCodes.RetryingConnection;
                try {
                    // Disconnect interrupts this wait through the token.
                    await Task.Delay(retryTimeInSeconds * 1000, _cancelConnection.Token);
                }
                catch (OperationCanceledException) {
                    break;
                }
            } while (!IsConnected && _connectionInProgress && !_cancelConnection.IsCancellationRequested);
        }

        /// <summary>
        /// The check keeps a late success from reporting Connected after Disconnect. IsConnected
        /// then stays false, so finally closes the socket.
        /// </summary>
        private void ProcessSuccessfulConnection() {
            if (_cancelConnection.IsCancellationRequested) return;
            ClassLogger.Verbose("[{Device}]: Connection Successful", this);
            ErrorMessage = "";
            Status = StatusCodes.Connected;
            IsConnected = true;
        }

        /// <summary>
        /// After cancellation no error status is raised, so Disconnecting and Disconnected remain
        /// the last states.
        /// </summary>
        private void ProcessConnectionError(Exception e = null) {
            if (_cancelConnection.IsCancellationRequested) return;

            if (e == null)
                ClassLogger.Warning("[{Device}]: Connection Unsuccessful ", this);
            else
                ClassLogger.Warning("[{Device}]: Connection Error: {Error}", this, e.Message);

            ErrorMessage = e?.Message ?? "Connection Unsuccessful";
            Status = StatusCodes.ConnectionError;
            IsConnected = false;
        }

        private int GetRetryTimeInSeconds() {
            // Left shift doubles the base: index 0 gives 2 s and index 5 gives 2 << 5 = 64 s. The
            // increment stops at 5.
            var seconds = BASE_RETRY_TIME_SECONDS << _currentTimerIndex;
            if (_currentTimerIndex < MAX_RETRY_TIME_INCREMENTS) _currentTimerIndex++;
            return seconds;
        }

        private void ResetRetryTime() {
            _currentTimerIndex = 0;
        }

        /// <summary>
        /// DisconnectAsync does all its work synchronously, so the flag is already false when
        /// Connect runs. ConnectAsync then runs on this thread up to its first await. The caller
        /// blocks for at least the two 100 ms sleeps.
        /// </summary>
        private void CycleConnectionIfActive(string changedProperty) {
            if (!_connectionInProgress) return;
            lock (_reconnectLock) {
                ClassLogger.Warning("[{Device}]: Connection is active when {ChangedProperty} changed. Reconnecting Connection", this, changedProperty);

                Disconnect();
                Thread.Sleep(100);
                Connect();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Raised on the read-loop thread, inside _dataReceiveLock.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Starts a loop that will continuously wait for data while the TCP connection is active.
        /// </summary>
        private void StartWaitingForData(Stream stream) {
            // The loop runs on the thread pool. It calls ReadData once per chunk and stops when
            // ReadData returns false or IsConnected turns false.
            _ = Task.Run(async () => {
                do {
                    if (!IsConnected) return;
                } while (await ReadData(stream) && IsConnected);
            });
        }

        private async Task<bool> ReadData(Stream stream) {
            // A fresh 10240-byte buffer is allocated per call. Each path in the loop body returns,
            // so every call performs at most one read.
            var readBuffer = new byte[10240];
            var incomingBytes = 0;
            do {
                try {
                    if (!IsConnected) return false;
                    // Disconnect cancels this token, which ends the read through the
                    // OperationCanceledException branch.
                    incomingBytes = await stream.ReadAsync(readBuffer, 0, readBuffer.Length, _cancelConnection.Token);
                }
                catch (ObjectDisposedException) {
                    // The socket was closed locally, so reading stops without reconnecting.
                    return false;
                }
                catch (OperationCanceledException) {
                    return false;
                }
                catch (Exception e) {
                    // The socket error code comes from the exception's inner SocketException.
                    // Other exceptions give null, match no case, and take the same path as the
                    // long list below.
                    switch ((int?) (e.InnerException as SocketException)?.SocketErrorCode) {
                        case (int) SocketError.ConnectionAborted:
                        case (int) SocketError.ConnectionReset:
                            // The peer aborted or reset the connection, so a reconnect is started.
                            return BrokenRemotely();

                        case (int) SocketError.Interrupted:
                        case (int) SocketError.OperationAborted:
                        case (int) SocketError.Shutdown:
                            // Local interruption or shutdown only marks the connection down, with
                            // no reconnect.
                            return BrokenLocally();

                        case (int) SocketError.AccessDenied:
                        case (int) SocketError.AddressAlreadyInUse:
                        case (int) SocketError.AddressNotAvailable:
                        case (int) SocketError.AddressFamilyNotSupported:
                        case (int) SocketError.AlreadyInProgress:
                        case (int) SocketError.ConnectionRefused:
                        case (int) SocketError.Disconnecting:
                        case (int) SocketError.Fault:
                        case (int) SocketError.HostDown:
                        case (int) SocketError.HostUnreachable:
                        case (int) SocketError.HostNotFound:
                        case (int) SocketError.InProgress:
                        case (int) SocketError.InvalidArgument:
                        case (int) SocketError.IOPending:
                        case (int) SocketError.IsConnected:
                        case (int) SocketError.MessageSize:
                        case (int) SocketError.NetworkDown:
                        case (int) SocketError.NetworkReset:
                        case (int) SocketError.NetworkUnreachable:
                        case (int) SocketError.NoBufferSpaceAvailable:
                        case (int) SocketError.NoData:
                        case (int) SocketError.NoRecovery:
                        case (int) SocketError.NotConnected:
                        case (int) SocketError.NotInitialized:
                        case (int) SocketError.NotSocket:
                        case (int) SocketError.OperationNotSupported:
                        case (int) SocketError.ProcessLimit:
                        case (int) SocketError.ProtocolFamilyNotSupported:
                        case (int) SocketError.ProtocolNotSupported:
                        case (int) SocketError.ProtocolOption:
                        case (int) SocketError.ProtocolType:
                        case (int) SocketError.SocketNotSupported:
                        case (int) SocketError.SystemNotReady:
                        case (int) SocketError.TimedOut:
                        case (int) SocketError.TooManyOpenSockets:
                        case (int) SocketError.TryAgain:
                        case (int) SocketError.TypeNotFound:
                        case (int) SocketError.VersionNotSupported:
                        case (int) SocketError.WouldBlock:
                        case (int) SocketError.SocketError:
                            return ErrorWhileWaitingForData(e);
                    }

                    return ErrorWhileWaitingForData(e);
                }


                // A zero-byte read means the peer closed the connection gracefully.
                if (incomingBytes == 0) {
                    return BrokenRemotely();
                }

                // Returning true keeps the read loop going.
                return ProcessDataReceived(readBuffer, incomingBytes);
            } while (true);
        }

        /// <summary>
        /// Only the bytes actually read are copied: a 5-byte read yields a 5-byte array, whatever
        /// the buffer size.
        /// </summary>
        private bool ProcessDataReceived(IEnumerable<byte> readBuffer, int incomingBytes) {
            lock (_dataReceiveLock) {
                var inData = new DataReceivedEventArgs(readBuffer.Take(incomingBytes).ToArray());
                ClassLogger.Debug("[{Device}]: Received [{Bytes}] Bytes ", this, inData.ByteArray.Length);
                ClassLogger.Verbose("[{Device}]: -->[{Msg}]", this, TextFunctions.ByteArrayToMixAscii(inData.ByteArray));
                DataReceived?.Invoke(this, inData);
                return true;
            }
        }

        /// <summary>
        /// Returning false ends the read loop. Status is left unchanged.
        /// </summary>
        private bool BrokenLocally() {
            ErrorMessage = "";
            IsConnected = false;
            return false;
        }

        /// <summary>
        /// The flag is cleared before Connect so the guard lets a new loop start. Either return
        /// value ends the read loop, because IsConnected is already false.
        /// </summary>
        private bool BrokenRemotely() {
            ClassLogger.Warning("[{Device}]: Remote Connection Broken", this);
            ErrorMessage = "";

            Status = StatusCodes.RemoteConnectionBroken;
            _connectionInProgress = false;
            IsConnected = false;
            _tcpClient.Close();

            // This 500 ms wait runs on the read-loop thread.
            Thread.Sleep(500);

            // If Disconnect was called, no reconnect is started.
            if (_cancelConnection.IsCancellationRequested) {
                return true;
            }

            //retry connection
            Status = StatusCodes.RetryingConnection;
            Connect();

            return false;
        }

        /// <summary>
        /// After Disconnect the flag is false, so errors caused by closing the socket are ignored
        /// here.
        /// </summary>
        private bool ErrorWhileWaitingForData(Exception e) {
            if (!_connectionInProgress) return false;
            ClassLogger.Error("[{Device}]: Error while waiting for data: {Message}", this, e.Message);

            ErrorMessage = e.Message;
            IsConnected = false;
            _tcpClient.Close();
            Status = StatusCodes.Error;
            if (!_connectionInProgress) return false;

            // Cleared so Connect's guard accepts the new loop.
            _connectionInProgress = false;
            Connect();

            return false;
        }

        /// <summary>
        /// ISO-8859-1 encodes each character as one byte.
        /// </summary>
        public void Send(string msg) { Send(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(msg)); }

        public void Send(byte[] msg) {
            // Not awaited, so the caller learns neither when the send finishes nor whether it
            // failed.
            Task.Run(() => SendAsync(msg));
        }

        public Task SendAsync(string msg) { return SendAsync(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(msg)); }

        public async Task SendAsync(byte[] msg) {
            // While disconnected the message is dropped without any status change.
            if (!_tcpClient.Connected) {
                return;
            }

            await _sendLock.WaitAsync();
            try {
                var stream = _tcpClient.GetStream();
                await stream.WriteAsync(msg, 0, msg.Length, _cancelConnection.Token);
                // The send is logged as sent only after the flush completes.
                await stream.FlushAsync();
                ClassLogger.Debug("[{Device}]: Sent [{Bytes}] Bytes", this, msg.Length);
                ClassLogger.Verbose("[{Device}]: -->[{Msg}]", this, TextFunctions.ByteArrayToMixAscii(msg));
            }
            catch (InvalidOperationException) {
                //Stream no longer available -> ignore and allow retry mechanism to resolve underlying problem
                return;
            }
            catch (Exception e) {
                // Reset and aborted errors are only logged; the read loop's error handling starts
                // any reconnect.
                switch ((int?) (e.InnerException as SocketException)?.SocketErrorCode) {
                    case (int) SocketError.ConnectionAborted:
                    case (int) SocketError.ConnectionReset:
                        //Connection was closed as this task completes... occasionally this happens - ignore and allow retry mechanism to resolve underlying problem
                        ClassLogger.Warning("[{Device}]: Connection was closed while sending data", this);
                        return;
                }

                // Other send errors set Status to Error but do not reconnect.
                ClassLogger.Warning("[{Device}]: Error while Sending data: {Message}", this, e.Message);
                ErrorMessage = e.Message;
                Status = StatusCodes.Error;
            }
            finally {
                // Released in finally so one failed send cannot block all later sends.
                _sendLock.Release();
            }
        }

        public void Disconnect() {
            _ = DisconnectAsync();
        }

        /// <summary>
        /// The body runs synchronously and returns a completed task. Cancelling stops the connect
        /// loop, retry wait, pending read and write. When not connected it only cancels, leaving
        /// Status unchanged.
        /// </summary>
        public Task DisconnectAsync() {
            ClassLogger.Debug("[{Device}]: Disconnecting", this);

            _connectionInProgress = false;
            _cancelConnection.Cancel();

            if (!IsConnected) {
                return Task.CompletedTask;
            }

            // IsConnected is cleared before Close, so the read loop stops without treating the
            // closed socket as a remote break.
            IsConnected = false;


            try {
                ErrorMessage = "";
                Status = StatusCodes.Disconnecting;
                _tcpClient.Close();
                Status = StatusCodes.Disconnected;
            }
            catch (Exception e) {
                ClassLogger.Error("[{Device}]: Error Disconnecting", this);
                ErrorMessage = "Error Disconnecting " + e.Message;
                Status = StatusCodes.Error;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the Type of Communication used by the API. Required by IDorrorelCommunication Interface
        /// </summary>
        public CommunicationsType CommunicationsType => CommunicationsType.Tcp;
    }
}
