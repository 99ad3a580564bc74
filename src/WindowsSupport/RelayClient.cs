/*
 * Keeps this device connected to a support relay over a secure WebSocket and reconnects after
 * every drop. It turns relay control messages into SessionController calls and sends the results
 * back. RunAsync owns the loop: it signs in with a hello exchange, publishes the live Connection
 * in a shared field, starts the heartbeat task and dispatches each incoming message by its type.
 * Controller events and PublishReadiness send only through whichever Connection is current. Each
 * Connection has a send semaphore that serializes writes from the read loop, heartbeat, clipboard
 * copies and event handlers. It also keeps a server clock estimate that is used to check system
 * action expiries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace TelteLin.WindowsSupport
{
    public sealed class RelayClient
    {
        /// <summary>
        /// One deadline covers the connect, the hello send and the hello reply together, because
        /// all three use the same sign-in token.
        /// </summary>
        private static readonly TimeSpan SignInTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Each relay heartbeat pushes the connection's cancellation back by this much, so 25 s
        /// without one cancels the lifetime and forces a reconnect.
        /// </summary>
        private static readonly TimeSpan HeartbeatReplyTimeout = TimeSpan.FromSeconds(25);
        /// <summary>
        /// Holds the state of one socket. ServerNow is the last accepted server timestamp plus the
        /// time elapsed since it was sampled, or local UTC before any sample. SampleServerTime
        /// accepts a timestamp only when it lies within SessionController.ClockTolerance of the
        /// local clock. copyBusy is a 0/1 flag for clipboard copies.
        /// </summary>
        private sealed class Connection { public ClientWebSocket socket; public CancellationToken token; public string sessionId; public readonly SemaphoreSlim send = new SemaphoreSlim(1, 1); public int copyBusy; public DateTimeOffset serverTime; private readonly Stopwatch serverSampleAge = new Stopwatch(); public DateTimeOffset ServerNow { get { return serverSampleAge.IsRunning ? serverTime + serverSampleAge.Elapsed : DateTimeOffset.UtcNow; } } public void SampleServerTime(Dictionary<string, object> message) { object value; DateTimeOffset sampled; if (message.TryGetValue("serverTime", out value) && DateTimeOffset.TryParse(value as string, out sampled) && (sampled - DateTimeOffset.UtcNow).Duration() <= SessionController.ClockTolerance) { serverTime = sampled; serverSampleAge.Restart(); } } }
        private readonly SessionController controller;
        private readonly Func<bool> ready;
        private readonly Action<bool, string> status;
        private readonly bool preLogon;
        /// <summary>
        /// Each handler reads the connection field once into a local, so a reconnect between the
        /// null check and the send cannot swap in null.
        /// </summary>
        public RelayClient(SessionController controller, Func<bool> ready, Action<bool, string> status, bool preLogon = false)
        {
            // Sets TLS 1.2 process-wide through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            this.controller = controller; this.ready = ready; this.status = status; this.preLogon = preLogon;
            controller.Decision += delegate(string id, bool allowed, bool control) { Connection current = connection; if (current != null) { Send(current, new { type = "approve", sessionId = id, allowed = allowed, controlAllowed = control }); } };
            controller.JoinDecision += delegate(string id, string capture, bool allowed, bool control) { Connection current = connection; if (current != null) { Send(current, new { type = "join_approve", sessionId = id, captureId = capture, allowed = allowed, controlAllowed = control }); } };
            controller.JoinStopped += delegate(string id, string capture) { Connection current = connection; if (current != null) { Send(current, new { type = "join_stop", sessionId = id, captureId = capture }); } };
            // sessionId is cleared before sending, so a later relay "stop" for the same id no
            // longer matches and does not stop the session a second time.
            controller.Ended += delegate(string id, string reason) { Connection current = connection; if (current != null && current.sessionId == id) { current.sessionId = null; Send(current, new { type = "stop", sessionId = id, reason = reason }); } };
        }
        private Connection connection;
        /// <summary>
        /// Fire-and-forget send. Any failure aborts the socket, which makes the read loop fail and
        /// reconnect.
        /// </summary>
        private static async void Send(Connection c, object value)
        {
            try { await SocketIO.SendTextAsync(c.socket, c.send, value, c.token).ConfigureAwait(false); } catch { c.socket.Abort(); }
        }
        public event Action<FileSession, CancellationToken> Files;
        public event Action<string, Func<bool>, Action<bool>> SystemAction;
        private object HeartbeatMessage()
        {
            // Pre-logon heartbeats carry fewer fields. In both forms only desktopReady is computed
            // from ready(); the other values are fixed.
            return preLogon ? (object)new { type = "heartbeat", agentReady = true, desktopReady = ready(), clipboardReady = true } : new { type = "heartbeat", agentReady = true, desktopReady = ready(), clipboardReady = 1, keyboardReady = 1, windowsReady = 1, fileTransferReady = 1, systemActionsReady = 1, lastInputMs = 1, rttMs = 1, clipboardBacklog = 1, sendQueueBytes = 1 };
        }
        /// <summary>
        /// Sends a heartbeat now instead of waiting for the 10 s cycle; does nothing while
        /// disconnected.
        /// </summary>
        public void PublishReadiness()
        {
            Connection current = connection;
            if (current != null) { Send(current, HeartbeatMessage()); }
        }
        public async Task RunAsync(Enrollment enrollment, CancellationToken token)
        {
            // The relay URL must be a bare wss origin with no user info, no path beyond "/", no
            // query and no fragment, or this throws before any attempt. The device endpoint is
            // then resolved as /device on that origin.
            Uri uri = new Uri(enrollment.relayUrl); if (uri.Scheme != "wss" || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "") { throw new InvalidOperationException("Invalid relay transport"); }
            while (!token.IsCancellationRequested)
            {
                // The lifetime source is linked to the caller's token and is also canceled by the
                // heartbeat watchdog and in finally. That stops the heartbeat task and any
                // clipboard copy tied to this connection.
                using (CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    using (ClientWebSocket socket = new ClientWebSocket())
                    {
                        // WebSocket-level keep-alives, separate from the JSON heartbeat messages.
                        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                        Connection c = new Connection { socket = socket, token = lifetime.Token };
                        Task heartbeat = null;
                        // On exit, finally unpublishes the connection only if it is still this
                        // one, cancels and aborts, and stops every session (null id). It then
                        // awaits the heartbeat task so it ends before the socket is disposed.
                        try
                        {
                            // A separate source keeps the 10 s sign-in deadline from carrying over
                            // into the session.
                            using (CancellationTokenSource signIn = CancellationTokenSource.CreateLinkedTokenSource(token))
                            {
                                signIn.CancelAfter(SignInTimeout);
                                await socket.ConnectAsync(new Uri(uri, "/device"), signIn.Token).ConfigureAwait(false);
                                await SocketIO.SendTextAsync(socket, c.send, new { type = "hello", deviceCredential = enrollment.deviceCredential, preLogon = preLogon }, signIn.Token).ConfigureAwait(false);
                                string helloText = await SocketIO.ReadTextAsync(socket, 8192, signIn.Token).ConfigureAwait(false);
                                Dictionary<string, object> hello = Json.Read<Dictionary<string, object>>(helloText);
                                // The reply must be a hello that echoes the enrolled deviceId. A
                                // null parse or any mismatch throws, which leads to a status
                                // update and a retry after the delay.
                                if (hello == null || !hello.ContainsKey("type") || (string)hello["type"] != "hello" || !hello.ContainsKey("deviceId") || (string)hello["deviceId"] != enrollment.deviceId) { throw new IOException("Relay rejected enrollment"); }
                                c.SampleServerTime(hello);
                            }
                            // The watchdog starts only once sign-in has succeeded.
                            lifetime.CancelAfter(HeartbeatReplyTimeout);
                            // The connection is published only after the hello check, so
                            // controller events never send on an unauthenticated socket.
                            this.connection = c; status(true, "Connected to support server");
                            heartbeat = Heartbeat(c, lifetime.Token);
                            while (!lifetime.IsCancellationRequested)
                            {
                                string text = await SocketIO.ReadTextAsync(socket, 8192, lifetime.Token).ConfigureAwait(false);
                                // A null read ends the loop, and finally then cleans up before the
                                // reconnect.
                                if (text == null) { break; }
                                Dictionary<string, object> o = Json.Read<Dictionary<string, object>>(text);
                                string type = o.ContainsKey("type") ? o["type"] as string : null;
                                // A relay heartbeat refreshes the server clock estimate and moves
                                // the watchdog deadline 25 s further out.
                                if (type == "heartbeat") { c.SampleServerTime(o); lifetime.CancelAfter(HeartbeatReplyTimeout); continue; }
                                if (type == "request")
                                {
                                    // refusal starts as desktop_unavailable. When ready() is
                                    // false, OnRequest is skipped by short-circuiting and that
                                    // default is reported.
                                    SessionRequest request = Json.Read<SessionRequest>(text); string refusal="desktop_unavailable";
                                    // Records the accepted session on the connection so a later
                                    // relay stop can match it.
                                    if (ready() && controller.OnRequest(request, out refusal)) { c.sessionId = request.sessionId; continue; }
                                    // A denial is sent only for ids that pass Enrollment.Token.
                                    // Other requests are dropped with no reply.
                                    if (request != null && Enrollment.Token(request.sessionId)) { status(true, RequestRejectionMessage(refusal)); await SocketIO.SendTextAsync(socket, c.send, new { type = "approve", sessionId = request.sessionId, allowed = false, controlAllowed = false, reason = refusal }, lifetime.Token).ConfigureAwait(false); }
                                    continue;
                                }
                                // Refusals are answered here at once. Accepted joins are answered
                                // later through the JoinDecision event.
                                if (type=="join_request") { SessionRequest invite=Json.Read<SessionRequest>(text); if (!ready() || !controller.OnJoinRequest(invite)) { Send(c,new {type="join_approve",sessionId=invite.sessionId,captureId=invite.captureId,allowed=false,controlAllowed=false}); } continue; }
                                // A joined capture that the controller does not accept is stopped
                                // on the relay.
                                if (type=="joined") { string id=o["sessionId"] as string, capture=o["captureId"] as string; if(!controller.OnJoined(id,capture)) { Send(c,new {type="join_stop",sessionId=id,captureId=capture}); } continue; }
                                if (type=="join_stop") { controller.StopJoin(o["sessionId"] as string,o["captureId"] as string,false); continue; }
                                if (type == "approved")
                                {
                                    // controlAllowed counts only when it is present and an actual
                                    // boolean; missing or other types mean false.
                                    string id = o["sessionId"] as string,dataToken = o["dataToken"] as string; bool control=o.ContainsKey("controlAllowed")&&o["controlAllowed"] is bool&&(bool)o["controlAllowed"];
                                    // If the desktop is not ready or the controller rejects the
                                    // approval, the session is stopped locally and on the relay.
                                    // Ids failing Enrollment.Token are ignored.
                                    if (Enrollment.Token(id) && (!ready() || !controller.OnApproved(id, dataToken,control))) { controller.Stop(id, "customer_stopped"); Send(c, new { type = "stop", sessionId = id }); }
                                    continue;
                                }
                                if (type == "system_action") { RunSystemAction(c, o); continue; }
                                // Copies run only for a 32-character lowercase hex id.
                                // participantId falls back to sessionId, and mode "sync" selects
                                // the snapshot path.
                                if (type == "clipboard_copy") { string id=o["id"] as string,sid=o["sessionId"] as string; if(id!=null && Regex.IsMatch(id,"^[a-f0-9]{32}$")) { CopyClipboard(c,sid,o.ContainsKey("participantId")?o["participantId"] as string:sid,ToolRevision(o),id,o.ContainsKey("mode")&&o["mode"] as string=="sync",o.ContainsKey("afterRevision")?o["afterRevision"] as string:null); } continue; }
                                if (type == "file_session") { FileSession session = Json.Read<FileSession>(text); controller.UseFileSession(session, Files); continue; }
                                // A relay stop is acted on only for the session this connection
                                // currently holds.
                                if (type == "stop") { string id = o.ContainsKey("sessionId") ? o["sessionId"] as string : null; if (id != null && id == c.sessionId) { c.sessionId = null; controller.Stop(id, "customer_stopped"); } continue; }
                                // Any other type, or a message without a type, is a protocol
                                // error: the connection is reset and retried.
                                throw new IOException("Unexpected relay control message");
                            }
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception) { status(false, "Support server disconnected; retrying"); }
                        finally { if (this.connection==c) { this.connection=null; } lifetime.Cancel(); socket.Abort(); controller.Stop(null, "customer_stopped"); status(false, token.IsCancellationRequested ? "Remote Control disabled" : "Support server disconnected; retrying"); if(heartbeat!=null) { try { await heartbeat.ConfigureAwait(false); } catch {} } }
                    }
                }
                // Waits 3 s before reconnecting. Cancellation during the wait ends the outer loop.
                if (!token.IsCancellationRequested) { try { await Task.Delay(3000, token).ConfigureAwait(false); } catch (OperationCanceledException){} }
            }
        }
        /// <summary>
        /// Maps controller refusal codes to status text; an unrecognized code gets the default
        /// message.
        /// </summary>
        private static string RequestRejectionMessage(string rejection)
        {
            switch (rejection)
            {
                case "desktop_unavailable": return "Remote request could not open. Unlock Windows or return to the desktop and retry.";
                case "request_time_invalid": return "Remote request time did not match. Sync this PC's Windows clock and retry.";
                case "request_busy": return "A remote request is already pending or active. End it before retrying.";
                default: return "The remote request did not match this helper. Check its product and counter in TELTELIN.";
            }
        }
        /// <summary>
        /// With no participantId this returns null. If resetRevision is absent it returns 0; if it
        /// is an int or long, its value; otherwise -1. For example, resetRevision 7 gives 7 and
        /// resetRevision "7" gives -1.
        /// </summary>
        private static long? ToolRevision(Dictionary<string, object> message) {
            if (!message.ContainsKey("participantId")) { return null; }
            object value; if (!message.TryGetValue("resetRevision", out value)) { return 0; }
            return value is int || value is long ? Convert.ToInt64(value): -1;
        }
        /// <summary>
        /// Accepts only an expiry between 0 (exclusive) and 6 s (inclusive) after now, and caps the
        /// duration at 5 s. For example, now+3 s gives 3 s, now+5.5 s gives 5 s, and now+7 s or any
        /// past time fails.
        /// </summary>
        internal static bool TrySystemActionDuration(string expiry, DateTimeOffset now, out TimeSpan duration)
        {
            duration = TimeSpan.Zero; DateTimeOffset parsed;
            if (!DateTimeOffset.TryParse(expiry, out parsed)) { return false; }
            TimeSpan remaining = parsed - now;
            if (remaining <= TimeSpan.Zero || remaining > TimeSpan.FromSeconds(6)) { return false; }
            duration = remaining < TimeSpan.FromSeconds(5) ? remaining : TimeSpan.FromSeconds(5);
            return true;
        }
        private void RunSystemAction(Connection c, Dictionary<string,object> message)
        {
            string action = message.ContainsKey("action") ? message["action"] as string : null;
            string capture = message.ContainsKey("sessionId") ? message["sessionId"] as string : null;
            // The participant defaults to the session id when none is given.
            string participant = message.ContainsKey("participantId") ? message["participantId"] as string : capture;
            string commandId = message.ContainsKey("commandId") ? message["commandId"] as string : null;
            // A result is sent only when the participant passes Enrollment.Token and commandId is
            // exactly 32 lowercase hex characters. \A and \z match the whole string with no
            // trailing newline; otherwise the outcome is dropped silently.
            Action<bool> send = delegate(bool ok) { if (Enrollment.Token(participant) && commandId != null && Regex.IsMatch(commandId, "\\A[a-f0-9]{32}\\z")) { Send(c, new { type="system_action_result", commandId, participantId=participant, ok=ok }); } };
            TimeSpan actionDuration;
            // Fails at once before logon, for unsupported actions, or when the expiry falls
            // outside the window measured on the estimated server clock.
            if (preLogon || !RemoteSystemActions.Supported(action) || !TrySystemActionDuration(message.ContainsKey("expiresAt") ? message["expiresAt"] as string : null, c.ServerNow, out actionDuration)) { send(false); return; }
            long? revision = ToolRevision(message);
            Stopwatch elapsed = Stopwatch.StartNew();
            // Each call rechecks every condition: same connection, not canceled, still within the
            // duration, desktop ready and interactive, and the clipboard session valid for this
            // capture and revision. The handler can poll it while it works.
            Func<bool> continuing = delegate { CancellationToken token; return connection == c && !c.token.IsCancellationRequested && elapsed.Elapsed < actionDuration && ready() && DesktopContext.IsInteractive() && controller.TryClipboardSession(capture, out token, revision) && !token.IsCancellationRequested; };
            // Copies the event to a local so an unsubscribe between the null check and the call
            // cannot null it.
            Action<string,Func<bool>,Action<bool>> handler = SystemAction;
            // The handler gets send and reports its own outcome. Without a handler, or if the
            // first check fails, a failure is sent.
            if (handler != null && continuing()) { handler(action, continuing, send); } else { send(false); }
        }
        private async void CopyClipboard(Connection c,string sessionId,string participantId,long? resetRevision,string id,bool sync,string afterRevision)
        {
            // At most one copy runs per connection. A request that arrives while one is busy
            // returns with no reply, and finally resets the flag afterwards.
            if (!Enrollment.Token(participantId) || Interlocked.CompareExchange(ref c.copyBusy, 1, 0) != 0) { return; }
            try {
                CancellationToken token; if (connection != c || !ready() || !controller.TryClipboardSession(sessionId, out token, resetRevision)) { return; }
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(c.token, token)) {
                // A 20 s cap covers the clipboard read and all chunk sends together.
                linked.CancelAfter(20000);
                string text = null; ClipboardSnapshot snapshot = null;
                try {
                    // Sync reads a snapshot newer than afterRevision, and only the text kind
                    // yields data. A failed sync read becomes blocked/unavailable; a failed plain
                    // read leaves text null, so ok is false.
                    if (sync) { snapshot = await RemoteClipboard.ReadSnapshotAsync(afterRevision, linked.Token).ConfigureAwait(false); if (snapshot.Kind=="text") { text = Convert.ToBase64String(Encoding.UTF8.GetBytes(snapshot.Text)); } }
                    else { text = Convert.ToBase64String(Encoding.UTF8.GetBytes(await RemoteClipboard.ReadAsync(linked.Token).ConfigureAwait(false))); }
                } catch (OperationCanceledException) { return; } catch { if (sync) { snapshot=new ClipboardSnapshot { Kind="blocked", Reason="unavailable" }; } }
                // Base64 text is sent in 4096-character chunks, at least one. For example, 10000
                // characters give (10000+4095)/4096 = 3 chunks of 4096, 4096 and 1808.
                int chunks=text==null?1:Math.Max(1,(text.Length+4095)/4096);
                for (int i=0;i<chunks;i++) {
                    // Rechecked before each chunk, so a session that ends mid-transfer receives no
                    // further chunks.
                    if (linked.IsCancellationRequested || connection!=c || !ready() || !DesktopContext.IsInteractive() || !controller.TryClipboardSession(sessionId, out token, resetRevision) || token.IsCancellationRequested) { return; }
                    Dictionary<string,object> result=new Dictionary<string,object>();
                    // The sessionId field carries the participant id. final marks the last chunk.
                    result.Add("type","clipboard_copy_result"); result.Add("sessionId",participantId); result.Add("id",id); result.Add("sequence",i); result.Add("final",i==chunks-1); result.Add("ok",sync?snapshot.Kind!="blocked":text!=null); result.Add("data",text==null?"":text.Substring(i*4096,Math.Min(4096,text.Length-(i*4096))));
                    // Sync metadata is repeated on every chunk.
                    if (sync) { result["kind"]=snapshot.Kind; if(snapshot.Revision!=null) { result["revision"]=snapshot.Revision; } if(snapshot.Reason!=null) { result["reason"]=snapshot.Reason; } }
                    await SocketIO.SendTextAsync(c.socket,c.send,result,linked.Token).ConfigureAwait(false);
                }
            } } catch {}
            finally { Interlocked.Exchange(ref c.copyBusy, 0); }
        }
        /// <summary>
        /// Every 10 s this sends a heartbeat and then calls controller.Expire, until the token is
        /// canceled. Any other failure aborts the socket so the read loop reconnects.
        /// </summary>
        private async Task Heartbeat(Connection c,CancellationToken token)
        {
            try {
                while (!token.IsCancellationRequested) {
                    await SocketIO.SendTextAsync(c.socket,c.send,HeartbeatMessage(),token).ConfigureAwait(false); controller.Expire(); await Task.Delay(10000,token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { } catch { c.socket.Abort(); }
        }
    }
}
