/*
 * Runs one file-transfer session over a relay WebSocket, sending local files to the peer and
 * receiving the peer's files into a folder keyed by company and counter name. OpenAsync checks the
 * session context, connects, waits for a matching file_ready reply, then loops reading frames and
 * passing each to Handle, which drives every transfer's state kept as Work entries in one
 * dictionary under the gate lock. Outgoing files go offer, accept, SendFile streaming chunks under
 * an ack window, finish with a SHA-256, then complete. Incoming offers are accepted one at a time
 * by NextReceive. Sweep fails idle transfers, and Changed gets a fresh snapshot after each state
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport {
  public sealed class FileTransferClient : IDisposable {
    private readonly object gate = new object();
    private readonly FileStore store;
    private readonly Dictionary<string, Work> works = new Dictionary<string, Work>();
    /// <summary>
    /// Shared by Send and Binary so text and binary frames never interleave on the socket.
    /// </summary>
    private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Linked to the caller's token and set to cancel at the session expiry; a non-null value marks
    /// the client as started.
    /// </summary>
    private CancellationTokenSource lifetime;
    private ClientWebSocket socket;
    private FileSession session;
    private bool ready, disposed;
    private string error;
    public event Action<FileTransferSnapshot> Changed;
    public event Action ShowRequested;
    /// <summary>
    /// Without an injected store, files go under SavedFileFolder.DefaultRoot.
    /// </summary>
    public FileTransferClient(FileStore store = null) { this.store = store ?? new FileStore(() => SavedFileFolder.DefaultRoot); }
    /// <summary>
    /// Returns null until OpenAsync has stored a session.
    /// </summary>
    public string ReceivedFolder { get { return session == null ? null : store.Folder(session.companyName, session.counterName, "received"); } }
    public FileTransferSnapshot Snapshot() {
      // Rows are copied under the lock, so handlers get a stable list even while transfers keep
      // changing.
      lock(gate) return new FileTransferSnapshot(works.Values.Select(w => new FileTransferRow(w.offer.id, w.offer.name, w.outgoing ? "Sent" : "Received", w.bytes, w.offer.size, w.state, w.error)).ToList(), ready, error);
    }
    /// <summary>
    /// Runs handlers on whichever thread changed state, after callers have left the lock.
    /// </summary>
    private void Publish() { Action<FileTransferSnapshot> h = Changed; if (h != null) h(Snapshot()); }
    private async Task Send(object value) { await SocketIO.SendTextAsync(socket, sending, value, lifetime.Token).ConfigureAwait(false); }
    private async Task Binary(byte[] value, CancellationToken token) {
      await sending.WaitAsync(token).ConfigureAwait(false);
      try { await socket.SendAsync(new ArraySegment<byte>(value), WebSocketMessageType.Binary, true, token).ConfigureAwait(false); }
      finally { sending.Release(); }
    }
    public async Task OpenAsync(Enrollment enrollment, FileSession context, CancellationToken token) {
      // Rejects the session unless both ids pass Enrollment.Token and both names are non-blank.
      FileProtocol.Require(Enrollment.Token(context.sessionId) && Enrollment.Token(context.token) && !string.IsNullOrWhiteSpace(context.companyName) && !string.IsNullOrWhiteSpace(context.counterName));
      // Sessions with idleTimeoutVersion 1 may last up to MaxPortalAuthorization; others up to
      // MaxSessionDuration.
      DateTimeOffset now = DateTimeOffset.UtcNow, expires; TimeSpan limit = context.idleTimeoutVersion == 1 ? SessionController.MaxPortalAuthorization : SessionController.MaxSessionDuration;
      // The expiry must be in the future and no later than now plus the limit plus one minute of
      // slack.
      FileProtocol.Require(DateTimeOffset.TryParse(context.expiresAt, out expires) && expires > now && expires < now.Add(limit).AddMinutes(1));
      // The relay must be a bare wss root URL; any path, user info, query or fragment is refused.
      Uri relay = new Uri(enrollment.relayUrl); FileProtocol.Require(relay.Scheme == "wss" && relay.AbsolutePath == "/" && relay.UserInfo == "" && relay.Query == "" && relay.Fragment == "");
      // Only one OpenAsync per instance and none after Dispose.
      lock(gate) { if (disposed || lifetime != null) throw new InvalidOperationException("File worker already started"); session = context; lifetime = CancellationTokenSource.CreateLinkedTokenSource(token); lifetime.CancelAfter(expires - DateTimeOffset.UtcNow); socket = new ClientWebSocket(); socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10); }
      Task timeout = null;
      try {
        await socket.ConnectAsync(new Uri(relay, "/files/device"), lifetime.Token).ConfigureAwait(false);
        await Send(new { type = "files", version = 1, deviceCredential = enrollment.deviceCredential, sessionId = context.sessionId, token = context.token }).ConfigureAwait(false);
        string line = await SocketIO.ReadTextAsync(socket, FileProtocol.ControlSize, lifetime.Token).ConfigureAwait(false);
        // This local ready shadows the field, hence this.ready below.
        Dictionary<string, object> ready = Json.Read<Dictionary<string, object>>(line);
        FileProtocol.Require((string)ready["type"] == "file_ready" && (string)ready["sessionId"] == context.sessionId && (string)ready["companyName"] == context.companyName && (string)ready["counterName"] == context.counterName);
        // Sweep starts only once the channel is confirmed, and its task is awaited in the finally
        // block.
        lock(gate) this.ready = true; Publish(); timeout = Sweep();
        byte[] buffer = new byte[65560];
        while (!lifetime.IsCancellationRequested) {
          // Joins fragments into one message, capping text at ControlSize and binary at 65560
          // bytes; a Close frame throws so the catch records a disconnect error.
          using (MemoryStream frame = new MemoryStream()) { WebSocketReceiveResult result; while (true) { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token).ConfigureAwait(false); if (result.MessageType == WebSocketMessageType.Close) throw new IOException("File channel closed"); if (frame.Length + result.Count > (result.MessageType == WebSocketMessageType.Text ? FileProtocol.ControlSize : 65560)) throw new IOException("Oversize file frame"); frame.Write(buffer, 0, result.Count); if (result.EndOfMessage) break; } await Handle(result.MessageType, frame.ToArray()).ConfigureAwait(false); }
        }
      } catch (OperationCanceledException) {}
      catch { error = "File transfer disconnected. Reconnect the remote session to retry."; }
      finally { lock(gate) { this.ready = false; foreach(Work w in works.Values) if (!Terminal(w)) { w.state = "Cancelled"; w.error = "Session ended"; w.Dispose(); } } if (lifetime != null) lifetime.Cancel(); if (socket != null) socket.Abort(); Publish(); if (timeout != null) try { await timeout.ConfigureAwait(false); } catch { } }
    }
    private static bool Terminal(Work w) { return w.state == "Complete" || w.state == "Cancelled" || w.state == "Failed"; }
    sealed class Work : IDisposable {
      /// <summary>
      /// sequence is the next chunk number to send and ack the next number the peer expects, so
      /// their difference is the count of chunks in flight.
      /// </summary>
      public FileOffer offer; public bool outgoing, accepted, finished, complete, cancelled; public string error, state = "Queued"; public long bytes; public uint sequence, ack;
      /// <summary>
      /// last holds the ticks of the latest activity and feeds the idle checks in Wait and Sweep.
      /// </summary>
      public FileSend source; public FileReceive target; public FileProgress progress; public long last = DateTime.UtcNow.Ticks; public CancellationTokenSource cancel = new CancellationTokenSource();
      public void Dispose() { cancel.Cancel(); if (source != null) source.Dispose(); if (target != null) target.Dispose(); }
    }
    public void QueueFiles(string[] paths) {
      lock(gate) {
        if (!ready || disposed) throw new IOException("File transfer is not connected");
        foreach (string path in paths) {
          // Checked per file, so files before the one that hits the limit stay queued.
          if (works.Values.Count(item => item.outgoing && !Terminal(item)) >= FileProtocol.QueueLimit) throw new IOException("Queue limit is 20 files");
          FileSend source = store.OpenSend(path); Work w = new Work { outgoing = true, source = source, offer = new FileOffer{id=Guid.NewGuid().ToString("N"), name=source.Name, size=source.Stream.Length}, state="Queued" };
          Prune(); works.Add(w.offer.id, w); Offer(w);
        }
      }
      Publish();
    }
    /// <summary>
    /// At 100 entries one terminal entry is dropped; if none is terminal, nothing is removed.
    /// </summary>
    private void Prune() { if (works.Count >= 100) { var old = works.FirstOrDefault(p => Terminal(p.Value)); if (old.Value != null) works.Remove(old.Key); } }
    /// <summary>
    /// Fire-and-forget; a send failure is turned into a failed transfer.
    /// </summary>
    private async void Offer(Work w) { try { await Send(new { type="offer", id=w.offer.id, name=w.offer.name, size=w.offer.size }).ConfigureAwait(false); } catch { Fail(w, "SEND_FAILED", true); } }
    private async Task Handle(WebSocketMessageType kind, byte[] data) {
      Work w;
      if (kind == WebSocketMessageType.Binary) {
        FileChunk chunk = FileProtocol.DecodeChunk(data);
        // Chunks for a cancelled transfer are dropped; otherwise the transfer must be an accepted,
        // unfinished incoming one.
        lock(gate) { FileProtocol.Require(works.TryGetValue(chunk.id, out w)); if (w.cancelled) return; FileProtocol.Require(!w.outgoing && w.accepted && !w.complete && !Terminal(w)); w.progress.Chunk(chunk); w.last = DateTime.UtcNow.Ticks; }
        // Acks report the progress tracker's next sequence, which is what the sender's window
        // check compares against.
        try { w.target.Write(chunk.bytes); w.bytes = w.progress.Bytes; await Send(new { type="ack", id=chunk.id, nextSequence=w.progress.NextSequence }).ConfigureAwait(false); Publish(); } catch (IOException) { Fail(w, "WRITE_FAILED", true); }
        return;
      }
      Dictionary<string, object> meta = FileProtocol.DecodeText(data); string type = (string)meta["type"];
      // Raised only while the channel is open and not being torn down.
      if (type == "show_panel") { lock(gate) { if (!ready || disposed || lifetime == null || lifetime.IsCancellationRequested) return; } Action h = ShowRequested; if (h != null) h(); return; }
      // Frames for finished transfers are ignored if the transfer was cancelled or the frame is
      // cancel or error; any other late frame throws and ends the session.
      string id = (string)meta["id"]; lock(gate) { if (type=="offer") { FileProtocol.Require(!works.ContainsKey(id) && works.Values.Count(x=>!x.outgoing && !Terminal(x))<FileProtocol.QueueLimit); w = new Work { offer = FileProtocol.Offer(new FileOffer { id=id, name=(string)meta["name"], size=FileProtocol.Number(meta["size"], FileProtocol.MaxFile) }) }; Prune(); works.Add(id, w); } else { FileProtocol.Require(works.TryGetValue(id, out w)); if (Terminal(w)) { if (w.cancelled || type=="cancel" || type=="error") return; throw new IOException("Stale file frame"); } } w.last = DateTime.UtcNow.Ticks; }
      if (type == "offer") { await NextReceive().ConfigureAwait(false); Publish(); return; }
      // The peer's own cancel or error is not echoed back, then the receive slot is handed to the
      // next offer.
      if (type == "cancel" || type == "error") { Fail(w, type=="cancel" ? "CANCELLED" : (string)meta["code"], false); await NextReceive().ConfigureAwait(false); return; }
      if (type == "accept") {
        // Only one outgoing file may be accepted and in flight at a time.
        lock(gate) { FileProtocol.Require(w.outgoing && !w.accepted && !works.Values.Any(x=>x!=w&&x.outgoing&&x.accepted&&!x.complete&&!Terminal(x))); w.accepted = true; w.state = "Sending"; }
        // Runs on the thread pool so this loop keeps reading the acks SendFile waits for.
        Task.Run(() => SendFile(w)); return;
      }
      // An ack must move forward and not pass the chunks sent: after chunks 0 to 2, sequence is 3,
      // so 3 is accepted and 4 throws.
      if (type == "ack") { lock(gate) { uint seq = (uint)FileProtocol.Number(meta["nextSequence"], uint.MaxValue); FileProtocol.Require(w.outgoing && w.accepted && seq > w.ack && !(seq > w.sequence)); w.ack = seq; } return; }
      if (type == "finish") {
        FileProtocol.Require(!w.outgoing && w.accepted);
        // Any IOException from finishing, committing with the sender's digest or sending complete
        // fails the transfer.
        try { w.progress.Finish(); w.target.Commit((string)meta["sha256"]); w.target=null; w.state="Complete"; w.Dispose(); await Send(new{type="complete", id=id}).ConfigureAwait(false); } catch (IOException) { Fail(w, "WRITE_OR_DIGEST_FAILED", true); }
        Publish(); await NextReceive().ConfigureAwait(false); return;
      }
      // Valid only after SendFile has sent finish; SendFile's Wait then sees complete and commits.
      if (type == "complete") { lock(gate) { FileProtocol.Require(w.outgoing && w.finished); w.complete=true; } }
    }
    private async Task NextReceive() {
      Work w; lock(gate) {
        // Returns while an incoming transfer is still accepted, so receives run one at a time.
        if (works.Values.Any(x=>!x.outgoing&&x.accepted&&!Terminal(x))) return;
        w=works.Values.FirstOrDefault(x=>!x.outgoing&&!Terminal(x)); if (w==null) return; w.accepted=true; w.state="Receiving";
      }
      try { w.target = store.BeginReceive(session.companyName, session.counterName, w.offer); w.progress = new FileProgress(w.offer); await Send(new{type="accept", id=w.offer.id}).ConfigureAwait(false); } catch { Fail(w, "DESTINATION_UNAVAILABLE", true); }
      // If opening the destination failed, moves on to the next waiting offer.
      if (Terminal(w)) await NextReceive().ConfigureAwait(false);
    }
    private async Task Wait(Work w, Func<bool> condition) {
      // Polls every 10 ms and throws when the session or the transfer is cancelled or no activity
      // has happened for IdleMs.
      while (true) { lifetime.Token.ThrowIfCancellationRequested(); w.cancel.Token.ThrowIfCancellationRequested(); lock(gate) { if (condition()) return; if (DateTime.UtcNow.Ticks - w.last > TimeSpan.FromMilliseconds(FileProtocol.IdleMs).Ticks) throw new IOException("Transfer timed out"); } await Task.Delay(10, w.cancel.Token).ConfigureAwait(false); }
    }
    private async Task SendFile(Work w) {
      try {
        using (SHA256 digest = SHA256.Create()) {
          // The sent bytes are also written to a local archive copy, committed only after the peer
          // confirms.
          w.target = store.BeginArchive(session.companyName, session.counterName, w.offer);
          byte[] buffer = new byte[FileProtocol.ChunkSize]; long remaining = w.offer.size;
          while (remaining > 0) {
            await Wait(w, () => w.sequence - w.ack < FileProtocol.Window).ConfigureAwait(false);
            // A read ending before the offered size means the file shrank after being offered.
            int amount = w.source.Stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining)); if (amount <= 0) throw new IOException("Source changed");
            // Each chunk gets its own array because buffer is reused on the next pass.
            byte[] bytes = new byte[amount]; Buffer.BlockCopy(buffer, 0, bytes, 0, amount); w.target.Write(bytes); digest.TransformBlock(bytes, 0, amount, null, 0);
            // Updated under the lock because the ack handler and Wait read these fields.
            uint sequence; lock(gate) { sequence = w.sequence++; w.bytes += amount; w.last = DateTime.UtcNow.Ticks; }
            await Binary(FileProtocol.EncodeChunk(w.offer.id, sequence, bytes), w.cancel.Token).ConfigureAwait(false); remaining -= amount; Publish();
          }
          // The digest is sent as lowercase hex; finished is set before finish goes out so the
          // peer's complete passes its check.
          digest.TransformFinalBlock(new byte[0], 0, 0); string sum = BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant(); lock(gate) w.finished = true;
          await Send(new{type="finish", id=w.offer.id, sha256=sum}).ConfigureAwait(false);
          await Wait(w, () => w.complete).ConfigureAwait(false);
          w.target.Commit(sum); w.target=null; w.state="Complete"; w.Dispose(); Publish();
        }
      } catch { Fail(w, "TRANSFER_FAILED", true); }
    }
    /// <summary>
    /// Does nothing for transfers already terminal; CANCELLED maps to Cancelled, every other code
    /// to Failed, and cancelled makes later frames for this id ignored.
    /// </summary>
    private void Fail(Work w, string code, bool notify = true) { lock(gate) { if (Terminal(w)) return; w.state=code=="CANCELLED"?"Cancelled":"Failed"; w.error=code; w.cancelled=true; try{w.Dispose();}catch{} } if (notify) SendFailure(w.offer.id, code); Publish(); }
    /// <summary>
    /// Errors are swallowed because the socket may already be gone.
    /// </summary>
    private async void SendFailure(string id, string code) { try { await Send(new{type="error", id=id, code=code}).ConfigureAwait(false); } catch {} }
    private async Task Sweep() {
      // Each second, fails accepted transfers idle past IdleMs, then lets NextReceive take up any
      // waiting offer.
      while(!lifetime.IsCancellationRequested) { await Task.Delay(1000, lifetime.Token).ConfigureAwait(false); Work[] stale; lock(gate){ stale=(from w in works.Values where w.accepted && !w.complete && !Terminal(w) && DateTime.UtcNow.Ticks-w.last>TimeSpan.FromMilliseconds(FileProtocol.IdleMs).Ticks select w).ToArray(); } foreach(Work w in stale) Fail(w,"TIMED_OUT",true); await NextReceive().ConfigureAwait(false); }
    }
    /// <summary>
    /// Unknown ids are ignored; known ones are failed and the peer told.
    /// </summary>
    public void Cancel(string id) { Work w; lock(gate) if (!works.TryGetValue(id, out w)) return; Fail(w, "CANCELLED", true); }
    /// <summary>
    /// Repeat calls return early; cancelling lifetime ends OpenAsync's loop, whose finally marks
    /// the transfers.
    /// </summary>
    public void Dispose() { lock(gate) { if (disposed) return; disposed = true; ready = false; if (lifetime != null) lifetime.Cancel(); if (socket != null) socket.Abort(); foreach(Work w in works.Values) try { w.Dispose(); } catch { } } Publish(); }
  }
}
