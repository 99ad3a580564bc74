using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelteLin.UacSupport;

namespace TelteLin.WindowsSupport
{
    // Bridges the bundled VNC engine to the relay for one approved session at a time.
    public sealed class VncSession
    {
        readonly Enrollment enrollment;
        readonly string engine;
        readonly string root;
        readonly object gate = new object();
        readonly Dictionary<string, CancellationTokenSource> captures = new Dictionary<string, CancellationTokenSource>();

        public Func<string, long, Task> ControlReset;

        public VncSession(Enrollment enrollment, string engine, string root)
        {
            this.enrollment = enrollment;
            this.engine = engine;
            this.root = root;
        }

        public static bool ValidateEngine(string engine)
        {
            try
            {
                foreach (var file in ReleaseHashes.Files)
                {
                    if (!file.Key.StartsWith("engine/", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var path = Path.Combine(engine, file.Key.Substring("engine/".Length).Replace('/', Path.DirectorySeparatorChar));
                    if (UacInstallation.Hash(path) != file.Value)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Stop(string id)
        {
            lock (gate)
            {
                foreach (var capture in captures)
                {
                    if (id == null || capture.Key == id)
                    {
                        capture.Value.Cancel();
                    }
                }
            }
        }

        public Task StartAsync(ApprovedSession permission, CancellationToken token)
        {
            return RunAsync(permission, null, null, null, token, false);
        }

        public Task StartPrivilegedAsync(ApprovedSession permission, string ownerSid, Action<DateTimeOffset> ready,
            Func<CancellationToken, Task> desktopGuard, CancellationToken token, bool signIn = false)
        {
            return RunAsync(permission, ownerSid, ready, desktopGuard, token, signIn);
        }

        async Task RunAsync(ApprovedSession permission, string ownerSid, Action<DateTimeOffset> ready,
            Func<CancellationToken, Task> desktopGuard, CancellationToken token, bool signIn)
        {
            using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, permission.cancellation))
            {
                lock (gate)
                {
                    if (captures.ContainsKey(permission.sessionId))
                    {
                        throw new InvalidOperationException("Screen sharing already runs for this session");
                    }
                    captures.Add(permission.sessionId, lifetime);
                }
                var listener = new TcpListener(IPAddress.Loopback, 0);
                OwnedProcess capture = null;
                TcpClient peer = null;
                var socket = new ClientWebSocket();
                try
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    listener.Start(1);
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    string settings = WriteSettings(permission.controlAllowed);
                    capture = OwnedProcess.Start(Path.Combine(engine, "winvnc.exe"),
                        "-config \"" + settings + "\" -connect 127.0.0.1::" + port + " -run", engine);
                    using (var accept = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                    using (accept.Token.Register(listener.Stop))
                    {
                        // The engine gets fifteen seconds to make its one reverse connection.
                        accept.CancelAfter(15000);
                        try
                        {
                            peer = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                        }
                        catch (Exception) when (accept.IsCancellationRequested)
                        {
                            throw new OperationCanceledException(accept.Token);
                        }
                    }
                    listener.Stop();
                    // Any local process could reach the port; only the engine we started is served.
                    if (!capture.OwnsLoopbackPeer(((IPEndPoint)peer.Client.RemoteEndPoint).Port, port))
                    {
                        throw new InvalidOperationException("Unknown local screen sharing connection");
                    }
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                    await socket.ConnectAsync(new Uri(new Uri(enrollment.relayUrl),
                        "/vnc/device?session=" + permission.sessionId + "&token=" + permission.dataToken),
                        lifetime.Token).ConfigureAwait(false);
                    if (ready != null)
                    {
                        ready(DateTimeOffset.UtcNow.Add(SessionController.MaxPortalAuthorization));
                    }
                    var local = peer.GetStream();
                    var relayed = RfbPolicy.ServerAsync(local, (bytes, count) =>
                        socket.SendAsync(new ArraySegment<byte>(bytes, 0, count), WebSocketMessageType.Binary, true, lifetime.Token),
                        lifetime.Token);
                    var clipboard = permission.controlAllowed && !signIn;
                    var controlled = RfbPolicy.ClientAsync(new RfbSocketStream(socket), async (bytes, count) =>
                        {
                            // The desktop is rechecked before every write, so input never reaches a
                            // desktop that is no longer allowed.
                            if (desktopGuard != null)
                            {
                                await desktopGuard(lifetime.Token).ConfigureAwait(false);
                            }
                            await local.WriteAsync(bytes, 0, count, lifetime.Token).ConfigureAwait(false);
                        },
                        lifetime.Token,
                        clipboard ? (id, text) => RemoteClipboard.PasteAsync(text, lifetime.Token, ownerSid) : (Func<string, string, Task>)null,
                        clipboard ? (id, text) => RemoteClipboard.StoreAsync(text, lifetime.Token, ownerSid) : (Func<string, string, Task>)null,
                        ControlReset == null ? (Func<long, Task>)null : version => ControlReset(permission.sessionId, version),
                        clipboard ? (id, data) => RemoteClipboard.StoreImageAsync(data, lifetime.Token, ownerSid) : (Func<string, byte[], Task>)null);
                    var ended = await Task.WhenAny(relayed, controlled).ConfigureAwait(false);
                    // A stop, a cancelled approval or the relay closing the stream is a normal end;
                    // anything else reports the pump's failure.
                    if (!lifetime.IsCancellationRequested && socket.State == WebSocketState.Open)
                    {
                        lifetime.Cancel();
                        await ended.ConfigureAwait(false);
                    }
                    lifetime.Cancel();
                    socket.Abort();
                    peer.Close();
                    try
                    {
                        await Task.WhenAll(relayed, controlled).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        captures.Remove(permission.sessionId);
                    }
                    socket.Abort();
                    socket.Dispose();
                    if (peer != null) peer.Close();
                    listener.Stop();
                    if (capture != null) capture.Dispose();
                }
            }
        }

        /// <summary>
        /// The engine runs with no password and no listening port: it only makes the reverse
        /// connection to the loopback port, and takes input only when control was approved.
        /// </summary>
        string WriteSettings(bool inputs)
        {
            var folder = Path.Combine(root, "engine");
            Directory.CreateDirectory(folder);
            UacInstallation.NoReparse(folder);
            var path = Path.Combine(folder, "ultravnc.ini");
            var text = new StringBuilder()
                .AppendLine("[admin]")
                .AppendLine("UseRegistry=0")
                .AppendLine("LoopbackOnly=1")
                .AppendLine("AllowLoopback=1")
                .AppendLine("AuthRequired=0")
                .AppendLine("SocketConnect=0")
                .AppendLine("HTTPConnect=0")
                .AppendLine("DisableTrayIcon=1")
                .AppendLine("AllowShutdown=0")
                .AppendLine("AllowProperties=0")
                .AppendLine("AllowEditClients=0")
                .AppendLine("FileTransferEnabled=0")
                .AppendLine("QuerySetting=0")
                .AppendLine("InputsEnabled=" + (inputs ? "1" : "0"))
                .AppendLine("[ultravnc]")
                .AppendLine("passwd=")
                .ToString();
            File.WriteAllText(path, text, Encoding.ASCII);
            return path;
        }
    }
}
