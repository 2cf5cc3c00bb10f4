/*
 * Exercises DotNetTcpClient against loopback TcpListeners, checking the order of status and
 * connection events, received and sent bytes, hostname resolution, retries, disconnects and
 * logging. Each test gets a fresh listener on a port the system picks. Clients and accepted peers
 * created through the helpers are kept in lists so Dispose can disconnect and close them. A
 * Recorder subscribes to the client's events and also acts as a Serilog sink. Tests block on the
 * Recorder until a condition holds or the shared 15-second timeout fails them, and socket waits
 * use the same timeout through WaitAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Communications;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;
using static Dorrorel_Core.Interfaces.Communications.StatusCodes;

namespace LanriTec.Tests {
    public class DotNetTcpClientTests : IDisposable {
        /// <summary>
        /// Bounds accepts, reads and Recorder waits, so a stuck test fails instead of hanging.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Port 0 lets the system choose a free port, and PortOf reads back the one it chose.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Clients created by NewClient are kept here so Dispose disconnects them even when an
        /// assertion fails first.
        /// </summary>
        private readonly List<DotNetTcpClient> _clients = new();
        private readonly List<TcpClient> _peers = new();

        public DotNetTcpClientTests() {
            // xUnit builds a new instance for each test, so every test starts with its own
            // listener.
            _listener.Start();
        }

        public void Dispose() {
            foreach (var client in _clients) client.Disconnect();
            foreach (var peer in _peers) peer.Dispose();
            _listener.Stop();
        }

        /// <summary>
        /// After Start, LocalEndpoint carries the port the system assigned to this port-0 listener.
        /// </summary>
        private static ushort PortOf(TcpListener listener) => (ushort) ((IPEndPoint) listener.LocalEndpoint).Port;

        /// <summary>
        /// The Recorder is attached before any connect, so no early event is missed.
        /// </summary>
        private (DotNetTcpClient, Recorder) NewClient(string ipAddress, string hostname, ushort port) {
            var client = new DotNetTcpClient(new DorrorelRemoteDeviceConfiguration.NetworkConfiguration {
                IpAddress = ipAddress, Hostname = hostname, Port = port
            });
            _clients.Add(client);
            return (client, new Recorder(client));
        }

        /// <summary>
        /// A client connected to the test listener, with its recorded events and the accepted peer.
        /// </summary>
        private async Task<(DotNetTcpClient, Recorder, TcpClient)> ConnectedClient(string ipAddress, string hostname = "") {
            var (client, events) = NewClient(ipAddress, hostname, PortOf(_listener));
            client.Connect();
            var peer = await Accept(_listener);
            _peers.Add(peer);
            // The peer can be accepted before the client raises its connected event, so the helper
            // also waits for that event.
            events.WaitForConnections(1);
            return (client, events, peer);
        }

        /// <summary>
        /// WaitAsync throws a TimeoutException if no client connects within Timeout.
        /// </summary>
        private static Task<TcpClient> Accept(TcpListener listener) => listener.AcceptTcpClientAsync().WaitAsync(Timeout);

        private static async Task<byte[]> Read(TcpClient peer, int count) {
            var bytes = new byte[count];
            // ReadExactlyAsync keeps reading until count bytes have arrived, and throws if the
            // stream ends first.
            await peer.GetStream().ReadExactlyAsync(bytes).AsTask().WaitAsync(Timeout);
            return bytes;
        }

        [Fact]
        public async Task ConnectsByIpAddressAndReceivesData() {
            var (client, events, peer) = await ConnectedClient("127.0.0.1");

            // A control byte, a newline and 0xFF show that bytes reach DataReceived unchanged.
            var sent = new byte[] {0x01, 0x41, 0x0A, 0xFF};
            await peer.GetStream().WriteAsync(sent);
            // Data may arrive spread over several DataReceived events, so the wait checks the
            // total byte count rather than a single event.
            events.WaitFor(() => events.Data.Count >= sent.Length);

            // With a literal IP address, no resolve status is expected between Connecting and
            // Connected.
            Assert.Equal(new[] {Connecting, Connected}, events.Statuses);
            Assert.Equal(new[] {true}, events.Connections);
            Assert.Equal(sent, events.Data);
        }

        [Fact]
        public async Task SendsTextAsLatin1AndBytesExactlyAndDropsWhatIsSentBeforeConnecting() {
            var (idle, idleEvents) = NewClient("127.0.0.1", "", PortOf(_listener));
            // The client is not connected, so the send must raise no status and leave ErrorMessage
            // empty.
            await idle.SendAsync(new byte[] {0x01});
            Assert.Empty(idleEvents.Statuses);
            Assert.Equal("", idle.ErrorMessage);

            var (client, _, peer) = await ConnectedClient("127.0.0.1");
            client.Send("h\u00e9!");
            // é is U+00E9, so Latin1 encodes it as the single byte 0xE9. UTF-8 would give two
            // bytes, and the three-byte read would not match.
            Assert.Equal(new byte[] {0x68, 0xE9, 0x21}, await Read(peer, 3));
            await client.SendAsync(new byte[] {0x00, 0x0D, 0x80});
            Assert.Equal(new byte[] {0x00, 0x0D, 0x80}, await Read(peer, 3));
        }

        [Fact]
        public async Task ConnectsByHostname() {
            // With IpAddress empty and a hostname set, the client resolves first, and localhost is
            // expected to yield the IPv4 loopback address.
            var (client, events, _) = await ConnectedClient("", "localhost");

            Assert.Contains(ResolvingHostName, events.Statuses);
            Assert.Contains(ResolveComplete, events.Statuses);
            Assert.Equal("127.0.0.1", client.IpAddress);
        }

        [Fact]
        public async Task ResolveErrorReportsTheReasonAndLeavesNoAddress() {
            // Only ResolveHostname is called here, so a parameterless client suffices and no
            // connection is made.
            var client = new DotNetTcpClient();
            var events = new Recorder(client);

            await client.ResolveHostname("no-such-host.invalid");

            Assert.Contains(ResolveError, events.Statuses);
            Assert.NotEqual("", client.ErrorMessage);
            // After the failed lookup, IpAddress is expected to read 255.255.255.255.
            Assert.Equal("255.255.255.255", client.IpAddress);
        }

        /// <summary>
        /// Each case is a configuration that cannot connect: no address or hostname, or port 0. It
        /// must end in one ConnectionError, with no Connecting status first.
        /// </summary>
        [Theory]
        [InlineData("", 7000, "No IP Address or Hostname set")]
        [InlineData("127.0.0.1", 0, "Port Set To 0")]
        public async Task BadConfigurationEndsInConnectionError(string ipAddress, int port, string message) {
            var (client, events) = NewClient(ipAddress, "", (ushort) port);

            await client.ConnectAsync();

            Assert.Equal(new[] {ConnectionError}, events.Statuses);
            Assert.Contains(message, client.ErrorMessage);
            Assert.Empty(events.Connections);
        }

        [Fact]
        public async Task RetriesUntilThePeerListens() {
            var port = PortOf(_listener);
            // The listener is stopped but its port number kept, so connect attempts fail until a
            // new listener binds that port.
            _listener.Stop();
            var (client, events) = NewClient("127.0.0.1", "", port);
            client.Connect();
            events.WaitFor(() => events.Statuses.Contains(RetryingConnection));
            // The first attempt is expected to fail, report ConnectionError, and then announce a
            // retry.
            Assert.Equal(new[] {Connecting, ConnectionError, RetryingConnection}, events.Statuses);

            // Rebinding the same port lets a later retry succeed, and the test passes once the
            // connection event arrives.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try {
                using var peer = await Accept(listener);
                events.WaitForConnections(1);
            }
            finally {
                // Stopped in finally so the port is freed even when the wait times out.
                listener.Stop();
            }
        }

        [Fact]
        public async Task DisconnectClosesTheConnectionWithoutReconnecting() {
            var (client, events, peer) = await ConnectedClient("127.0.0.1");

            await client.DisconnectAsync();

            Assert.Equal(new[] {Connecting, Connected, Disconnecting, Disconnected}, events.Statuses);
            Assert.False(client.IsConnected);
            // A read that returns 0 bytes means the peer saw the client close the connection in an
            // orderly way.
            Assert.Equal(0, await peer.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(Timeout));
            var reconnect = _listener.AcceptTcpClientAsync();
            // If WhenAny returns the 3-second delay rather than the accept, the client did not
            // reconnect.
            Assert.NotSame(reconnect, await Task.WhenAny(reconnect, Task.Delay(3000)));
        }

        [Fact]
        public async Task DisconnectWhileConnectingLeavesNoLateConnection() {
            // A full accept queue holds connects back until it is drained. Then only the fillers
            // may arrive, not the client's attempt that Disconnect cancelled.
            var full = new TcpListener(IPAddress.Loopback, 0);
            // A backlog of 1 keeps the queue short, so only a few fillers are needed before
            // connects stall.
            full.Start(1);
            try {
                var fillers = 0;
                Task filled;
                do {
                    var filler = new TcpClient();
                    _peers.Add(filler);
                    fillers++;
                    filled = filler.ConnectAsync(IPAddress.Loopback, PortOf(full));
                } while (await Task.WhenAny(filled, Task.Delay(500)) == filled);
                var (client, events) = NewClient("127.0.0.1", "", PortOf(full));
                client.Connect();
                // Waiting for Connecting puts the client's attempt in flight behind the fillers
                // before Disconnect cancels it.
                events.WaitFor(() => events.Statuses.Contains(Connecting));
                await client.DisconnectAsync();

                var accepted = 0;
                // WhenAny returns the accept task, a Task<TcpClient>, only when it finishes first.
                // The delay is a plain Task, so 4 seconds without a connection ends the loop.
                while (await Task.WhenAny(full.AcceptTcpClientAsync(), Task.Delay(4000)) is Task<TcpClient> peer) {
                    _peers.Add(await peer);
                    accepted++;
                }
                // Equal counts show that only the fillers got through and the cancelled attempt
                // never arrived.
                Assert.Equal(fillers, accepted);
                Assert.Empty(events.Connections);
            }
            finally {
                full.Stop();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task RemoteDropReconnects(bool reset) {
            var (client, events) = NewClient("127.0.0.1", "", PortOf(_listener));
            client.Connect();
            var socket = await _listener.AcceptSocketAsync().WaitAsync(Timeout);
            events.WaitForConnections(1);

            if (reset) {
                // Close(0) sets a zero linger time, so the client sees a reset. The other branch
                // shuts down first, an orderly close. Both are expected to give the same statuses.
                socket.Close(0);
            }
            else {
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }

            // The client reconnects by itself to the same listener, which lets this second accept
            // complete.
            using var peer = await Accept(_listener);
            events.WaitForConnections(2);
            Assert.Equal(new[] {Connecting, Connected, RemoteConnectionBroken, RetryingConnection, Connecting, Connected},
                events.Statuses);
        }

        [Fact]
        public async Task ChangesWhileConnected() {
            var second = new TcpListener(IPAddress.Loopback, 0);
            second.Start();
            try {
                var (client, events, _) = await ConnectedClient("127.0.0.1");

                // Changing Port on a connected client is expected to reconnect it to the new port,
                // producing a second connection event.
                client.Port = PortOf(second);
                using var peer = await Accept(second);
                events.WaitForConnections(2);

                // An IPv6 address is expected to be rejected, keeping the previous value, while
                // unparseable text is expected to set 255.255.255.255.
                client.IpAddress = "::1";
                Assert.Equal("127.0.0.1", client.IpAddress);
                client.IpAddress = "not an address";
                Assert.Equal("255.255.255.255", client.IpAddress);
            }
            finally {
                second.Stop();
            }
        }

        [Fact]
        public async Task LogsThroughTheClassLogger() {
            var (client, events) = NewClient("127.0.0.1", "", PortOf(_listener));
            // Sending the logger's output to the Recorder lets the test read the rendered log
            // messages.
            client.ClassLogger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(events).CreateLogger();
            client.Connect();
            using var peer = await Accept(_listener);
            events.WaitForConnections(1);

            await client.SendAsync(new byte[] {0x41, 0x42, 0x0D, 0x0A, 0xE9});

            Assert.Contains(events.Logs, log => log.Contains("Changing Status Code to Connected"));
            // Bytes are expected to be logged in mixed form: 0x41 and 0x42 print as AB, and 0x0D,
            // 0x0A and 0xE9 become <0D><0A><E9>.
            Assert.Contains(events.Logs, log => log.Contains("AB<0D><0A><E9>"));
        }

        /// <summary>
        /// Records a client's events and log lines, and lets a test wait for them.
        /// </summary>
        private sealed class Recorder : ILogEventSink {
            /// <summary>
            /// Client callbacks fill these lists inside the lock in Add.
            /// </summary>
            public readonly List<StatusCodes> Statuses = new();
            public readonly List<bool> Connections = new();
            public readonly List<byte> Data = new();
            public readonly List<string> Logs = new();

            public Recorder(DotNetTcpClient client) {
                client.StatusChanged += (_, e) => Add(() => Statuses.Add(e.Status));
                client.ConnectionChanged += (_, e) => Add(() => Connections.Add(e.IsConnected));
                client.DataReceived += (_, e) => Add(() => Data.AddRange(e.ByteArray));
            }

            public void Emit(LogEvent logEvent) => Add(() => Logs.Add(logEvent.RenderMessage()));

            private void Add(Action add) {
                lock (this) {
                    add();
                    // PulseAll wakes any waiting WaitFor so it checks its condition again after
                    // each change.
                    Monitor.PulseAll(this);
                }
            }

            /// <summary>
            /// Only true entries are counted, so disconnect events do not satisfy the wait.
            /// </summary>
            public void WaitForConnections(int count) => WaitFor(() => Connections.Count(c => c) >= count);

            public void WaitFor(Func<bool> condition) {
                var end = DateTime.UtcNow + Timeout;
                lock (this) {
                    while (!condition()) {
                        // The remaining time shrinks on each pass, so repeated wakeups still
                        // finish within one Timeout overall.
                        var left = end - DateTime.UtcNow;
                        // On timeout, the failure message lists the statuses seen so far.
                        Assert.True(left > TimeSpan.Zero, $"Timed out; statuses: {string.Join(", ", Statuses)}");
                        // Monitor.Wait releases the lock while it sleeps, which lets Add record
                        // events, and takes the lock back before the condition is checked again.
                        Monitor.Wait(this, left);
                    }
                }
            }
        }
    }
}
