/*
 * Receives files pushed from a controller over a WebSocket relay and writes them into a folder
 * named after the company and counter. RunAsync connects with a launch ticket, validates a
 * handshake, derives the destination folder and raises Ready. It then reads whole messages in a
 * loop, passing binary messages to Binary for chunks and text messages to Text for offers, cancels
 * and finishes. Offers are queued and accepted one at a time: `active` names the single transfer
 * allowed to receive chunks, and Next promotes the next queued offer whenever `active` clears.
 * When the loop ends, every open target is disposed and all transfer state is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport
{
    /// <summary>
    /// Each instance runs once: RunAsync throws if it was disposed or a socket already exists, and
    /// the socket is never reset.
    /// </summary>
    public sealed class ControllerReceiveClient : IDisposable
    {
        /// <summary>
        /// Raised with the company and counter names after the handshake is validated and the
        /// folder is prepared.
        /// </summary>
        public event Action<string, string> Ready;
        /// <summary>
        /// Raised with the offered file name after the file is committed and "complete" has been
        /// sent.
        /// </summary>
        public event Action<string> Completed;
        public string CompanyName { get; private set; }
        public string CounterName { get; private set; }
        public string ReceivedFolder { get; private set; }
        public bool IsReady { get { return ready; } }
        private readonly Uri origin;
        private readonly string baseRoot;
        /// <summary>
        /// Keyed by offer id; an entry stays until its transfer finishes, is canceled or fails.
        /// </summary>
        private readonly Dictionary<string, Work> works = new Dictionary<string, Work>();
        /// <summary>
        /// Offer ids in arrival order; it can still hold ids already removed from works, and Next
        /// skips those.
        /// </summary>
        private readonly Queue<string> queue = new Queue<string>();
        /// <summary>
        /// A single-slot semaphore handed to every send.
        /// </summary>
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private ClientWebSocket socket;
        private CancellationTokenSource lifetime;
        private FileStore store;
        /// <summary>
        /// Volatile so that IsReady read on another thread sees the latest value.
        /// </summary>
        private volatile bool ready;
        private bool disposed;
        /// <summary>
        /// Id of the one accepted transfer, or null when none is in progress.
        /// </summary>
        private string active;

        public ControllerReceiveClient()
            : this(new Uri("wss://www.support-relay.example:2443/"),
                ControllerFolders.Root)
        {
        }

        internal ControllerReceiveClient(Uri origin, string root)
        {
            // The origin must be a bare wss root with no credentials, query or fragment, so the
            // relative URI in RunAsync resolves against the relay host alone; for example, a path
            // of "/x" is rejected.
            if (origin == null || origin.Scheme != "wss" ||
                origin.AbsolutePath != "/" || origin.UserInfo != "" ||
                origin.Query != "" || origin.Fragment != "")
                throw new ArgumentException("Invalid controller relay");
            this.origin = origin;
            // Resolved once to a full path, so ReceivedFolder is always absolute.
            baseRoot = Path.GetFullPath(root);
        }

        public async Task RunAsync(ControllerLaunch launch,
            CancellationToken token)
        {
            if (disposed || socket != null)
                throw new InvalidOperationException(
                    "Controller receiver already started");
            // Linked so that the caller's token, the expiry set through CancelAfter or Dispose can
            // each end the session.
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
            try
            {
                await socket.ConnectAsync(new Uri(origin,
                    "/files/controller?ticket=" + launch.Ticket),
                    lifetime.Token).ConfigureAwait(false);
                // The first text message must be the handshake and is capped at ControlSize.
                string line = await SocketIO.ReadTextAsync(socket, FileProtocol.ControlSize, lifetime.Token)
                    .ConfigureAwait(false);
                Dictionary<string, object> hello =
                    Json.Read<Dictionary<string, object>>(line);
                // The Dictionary indexer throws if a key is missing, and the casts throw if a
                // value is not a string, so a malformed hello fails here.
                FileProtocol.Require(hello != null &&
                    (string)hello["type"] == "file_ready" &&
                    (string)hello["sessionId"] == launch.SessionId &&
                    FileProtocol.Number(hello["controllerReceiveVersion"], 1) == 1);
                CompanyName = (string)hello["companyName"];
                CounterName = (string)hello["counterName"];
                FileProtocol.Require(!string.IsNullOrWhiteSpace(CompanyName) &&
                    CompanyName.Length <= 512 &&
                    !string.IsNullOrWhiteSpace(CounterName) &&
                    CounterName.Length <= 80 &&
                    DateTimeOffset.TryParse((string)hello["expiresAt"],
                        out DateTimeOffset expiresAt));
                object idle;
                // The ceiling is MaxPortalAuthorization only when idleTimeoutVersion is a boxed
                // int equal to 1; a long or double 1 does not match object.Equals, so
                // MaxSessionDuration applies instead.
                TimeSpan maximum =
                    hello.TryGetValue("idleTimeoutVersion", out idle) &&
                    object.Equals(idle, 1)
                    ? SessionController.MaxPortalAuthorization
                    : SessionController.MaxSessionDuration;
                DateTimeOffset.TryParse((string)hello["expiresAt"], out expiresAt);
                // The expiry must lie in the future and no later than now plus the ceiling plus 5
                // seconds of grace; with an 8-hour ceiling, now+8h+3s passes and now+8h+6s fails.
                FileProtocol.Require(expiresAt > DateTimeOffset.UtcNow &&
                    expiresAt <= DateTimeOffset.UtcNow.Add(maximum)
                        .AddSeconds(5));
                // The delay is clamped at zero ticks; when it fires, lifetime cancels, which ends
                // any pending receive and the loop.
                lifetime.CancelAfter(TimeSpan.FromTicks(Math.Max(0, (expiresAt - DateTimeOffset.UtcNow).Ticks)));
                // Produces "<company> - <counter>\received" under the root, with each name passed
                // through SafeComponent with a limit of 80.
                ReceivedFolder = Path.Combine(baseRoot,
                    FileProtocol.SafeComponent(CompanyName, 80) + " - " +
                    FileProtocol.SafeComponent(CounterName, 80),
                    "received");
                using (FileDirectoryLease lease =
                    new FileDirectoryLease(ReceivedFolder))
                {
                }
                // The lambda reads ReceivedFolder each time it is called.
                store = new FileStore(() => ReceivedFolder);
                // Set before Ready is raised, so handlers already see IsReady as true.
                ready = true;
                // Copied to a local so that a handler unsubscribing between the null check and the
                // call cannot cause a null invocation.
                Action<string, string> available = Ready;
                if (available != null)
                    available(CompanyName, CounterName);
                // A binary message may total at most this many bytes; a text message may total at
                // most ControlSize.
                byte[] bytes = new byte[65560];
                // The loop ends on cancellation, on a Close message, or on any exception.
                while (!lifetime.IsCancellationRequested)
                {
                    using (MemoryStream frame = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(
                                new ArraySegment<byte>(bytes), lifetime.Token)
                                .ConfigureAwait(false);
                            // Returning here still runs the finally cleanup.
                            if (result.MessageType ==
                                WebSocketMessageType.Close)
                                return;
                            // The size is checked before each fragment is buffered, so a message
                            // built from many fragments fails as soon as it would pass the limit.
                            if (frame.Length + result.Count >
                                (result.MessageType ==
                                    WebSocketMessageType.Text
                                    ? FileProtocol.ControlSize
                                    : 65560))
                                throw new IOException(
                                    "Oversize controller file frame");
                            frame.Write(bytes, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                        // Each handler is awaited before the next receive, so works, queue and
                        // active are only changed by this single flow.
                        if (result.MessageType == WebSocketMessageType.Binary)
                            await Binary(frame.ToArray()).ConfigureAwait(false);
                        else
                            await Text(frame.ToArray()).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Cleanup runs on every exit path, including failures during the handshake.
                ready = false;
                foreach (Work work in works.Values)
                    if (work.target != null)
                        work.target.Dispose();
                works.Clear();
                queue.Clear();
                if (socket != null)
                    socket.Abort();
                lifetime.Dispose();
            }
        }

        private async Task Binary(byte[] bytes)
        {
            bool failed = false;
            // A chunk must belong to the accepted, active transfer; a chunk for any other id fails
            // the Require check instead of getting an error reply.
            FileChunk chunk = FileProtocol.DecodeChunk(bytes);
            Work work;
            FileProtocol.Require(works.TryGetValue(chunk.id, out work) &&
                work.accepted && active == chunk.id);
            try
            {
                // The chunk is recorded in progress before its bytes are written, and the ack
                // reports the next sequence that progress expects.
                work.progress.Chunk(chunk);
                work.target.Write(chunk.bytes);
                await Send(new
                {
                    type = "ack",
                    id = chunk.id,
                    nextSequence = work.progress.NextSequence
                }).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // An IOException from Chunk, Write or Send becomes WRITE_FAILED; Fail runs outside
                // the catch, so errors from its own send propagate.
                failed = true;
            }
            if (failed)
            {
                await Fail(chunk.id, "WRITE_FAILED").ConfigureAwait(false);
            }
        }

        private Task Send(object value)
        {
            return SocketIO.SendTextAsync(socket, sending, value,
                lifetime.Token);
        }

        private async Task Text(byte[] bytes)
        {
            Dictionary<string, object> message =
                FileProtocol.DecodeText(bytes);
            // Every text message must carry string type and id fields, or the casts throw.
            string type = (string)message["type"];
            string id = (string)message["id"];
            if (type == "offer")
            {
                // Duplicate ids are rejected, and so is any offer once works, which counts the
                // active transfer, reaches QueueLimit.
                FileProtocol.Require(!works.ContainsKey(id) && works.Count < FileProtocol.QueueLimit);
                works.Add(id, new Work
                {
                    offer = FileProtocol.Offer(new FileOffer
                    {
                        id = id,
                        name = (string)message["name"],
                        size = FileProtocol.Number(message["size"],
                            FileProtocol.MaxFile)
                    })
                });
                queue.Enqueue(id);
                // Accepts this offer at once if nothing is active; otherwise it waits in the
                // queue.
                await Next().ConfigureAwait(false);
                return;
            }
            if (type == "error" || type == "cancel")
            {
                Work canceled;
                // Unknown ids are ignored. Canceling an offer that is queued but not yet accepted
                // leaves its id in the queue, and Next later skips it.
                if (works.TryGetValue(id, out canceled))
                {
                    if (canceled.target != null)
                        canceled.target.Dispose();
                    works.Remove(id);
                    if (active == id)
                        active = null;
                    await Next().ConfigureAwait(false);
                }
                return;
            }
            // Any other message must be "finish" for the accepted, active transfer.
            FileProtocol.Require(type == "finish" && works.TryGetValue(id, out Work finishing)
                && finishing.accepted && active == id);
            bool failed = false;
            Work work = works[id];
            try
            {
                work.progress.Finish();
                work.target.Commit((string)message["sha256"]);
                // Cleared before removal so that a committed target is never disposed; if Commit
                // throws, the target is still set and Fail disposes it.
                work.target = null;
                works.Remove(id);
                active = null;
                await Send(new { type = "complete", id = id }).ConfigureAwait(false);
                Action<string> received = Completed;
                // Raised after "complete" is sent and before the next queued offer is accepted.
                if (received != null)
                    received(work.offer.name);
                await Next().ConfigureAwait(false);
            }
            catch (IOException)
            {
                failed = true;
            }
            if (failed)
            {
                await Fail(id, "WRITE_OR_DIGEST_FAILED").ConfigureAwait(false);
            }
        }

        private async Task Next()
        {
            // Dequeues until one offer is accepted or the queue is empty, skipping ids that were
            // canceled or failed.
            while (active == null && queue.Count > 0)
            {
                string id = queue.Dequeue();
                Work work;
                if (!works.TryGetValue(id, out work))
                    continue;
                bool failed = false;
                try
                {
                    work.target = store.BeginReceive(CompanyName,
                        CounterName, work.offer);
                    work.progress = new FileProgress(work.offer);
                    work.accepted = true;
                    // Set before "accept" is sent, so chunks that arrive in reply pass the active
                    // check in Binary.
                    active = id;
                    await Send(new
                    {
                        type = "accept",
                        id = id
                    }).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    failed = true;
                }
                catch (UnauthorizedAccessException)
                {
                    failed = true;
                }
                if (failed)
                {
                    await Fail(id, "DESTINATION_UNAVAILABLE")
                        .ConfigureAwait(false);
                    // Returns because Fail has already called Next, which carries on through the
                    // rest of the queue.
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the work and disposes its target, clears active only if it matches, reports the
        /// code to the peer, then moves to the next queued offer.
        /// </summary>
        private async Task Fail(string id, string code)
        {
            Work work;
            if (works.TryGetValue(id, out work))
            {
                if (work.target != null)
                    work.target.Dispose();
                works.Remove(id);
            }
            if (active == id)
                active = null;
            await Send(new { type = "error", id = id, code = code }).ConfigureAwait(false);
            await Next().ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (disposed)
                return;
            disposed = true;
            if (lifetime != null)
            {
                // RunAsync's finally may already have disposed lifetime, so
                // ObjectDisposedException is ignored here.
                try { lifetime.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            if (socket != null)
                socket.Abort();
        }

        /// <summary>
        /// Per-offer state: progress and target stay null, and accepted stays false, until Next
        /// accepts the offer.
        /// </summary>
        private sealed class Work
        {
            public FileOffer offer;
            public FileProgress progress;
            public FileReceive target;
            public bool accepted;
        }
    }
}
