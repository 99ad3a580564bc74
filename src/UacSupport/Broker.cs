/*
 * Runs as a Windows service that brokers elevated capture leases for the one owner account stored
 * in the install record. OnStart launches three independent loops. The first takes lease requests
 * from the owner's helper on a named pipe, starts a LocalSystem agent in the caller's session, and
 * relays heartbeats, display resets and stop commands between the two pipes. The second accepts
 * enrollment data and saves it, and the third reports presence or runs remote sign-in from that
 * saved data. The active lease's cancellation source and session number are shared with the
 * service callbacks under one lock, so stop and session-change events can end a lease.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TelteLin.WindowsSupport;

namespace TelteLin.UacSupport
{
    internal sealed class Broker : ServiceBase
    {
        /// <summary>
        /// Cancelled only in OnStop. Every loop polls it, and pipe registrations dispose their pipe
        /// on cancellation so pending connection waits end.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly UacInstallRecord record;
        /// <summary>
        /// Guards active and session, which the serving loop writes on pool threads while OnStop
        /// and OnSessionChange read them on service control threads.
        /// </summary>
        private readonly object gate = new object();
        private Task worker;
        private Task presenceConfig;
        private Task presenceReporter;
        /// <summary>
        /// Linked cancellation source of the lease being handled; null while no helper is
        /// connected.
        /// </summary>
        private CancellationTokenSource active;
        /// <summary>
        /// -1 means no lease is running, so it matches no reported session.
        /// </summary>
        private int session = -1;

        public Broker(UacInstallRecord record)
        {
            this.record = record;
            ServiceName = "TELTELINRemoteSupportBroker";
            CanStop = true;
            // Without this flag OnSessionChange is never called, and locking or disconnecting
            // could not end a lease.
            CanHandleSessionChangeEvent = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // Throwing here makes the service fail to start, so no pipe is opened unless the
            // runtime directory passes the protection check.
            if (!UacInstallation.TrustedDirectory(UacInstallation.Runtime, true))
                throw new InvalidOperationException("UAC runtime directory is not protected");
            // The loops run on the thread pool, so OnStart returns at once and the start completes
            // promptly.
            worker = Task.Run(() => Serve());
            presenceConfig = Task.Run(() => ConfigurePresence());
            presenceReporter = Task.Run(() => ReportPresence());
        }

        protected override void OnStop()
        {
            // Lifetime is cancelled first so no loop accepts a new connection, then any running
            // lease is cancelled so its cleanup runs.
            lifetime.Cancel();
            lock (gate) if (active != null) active.Cancel();
            if (worker != null)
            {
                // Waits at most 5 seconds in total; loops that end by cancellation make WaitAll
                // throw, which is swallowed here.
                try { Task.WaitAll(new Task[] { worker, presenceConfig, presenceReporter }, 5000); }
                catch { }
            }
        }

        /// <summary>
        /// Handles one connection at a time: it checks that the peer is the helper running as the
        /// owner in a session the owner holds, then reads an enrollment, saves it and acknowledges
        /// with true.
        /// </summary>
        private async Task ConfigurePresence()
        {
            while (!lifetime.IsCancellationRequested)
            {
                bool retry = false;
                try
                {
                    using (NamedPipeServerStream pipe = UacPipe.Create(BootPresence.PipeName, record.ownerSid))
                    {
                        // Disposing the pipe on cancellation also ends a pending
                        // WaitForConnectionAsync.
                        using (lifetime.Token.Register(() => pipe.Dispose()))
                        {
                            await pipe.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                            using (CancellationTokenSource io = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                            {
                                // Once connected, reading the body and writing the reply share a
                                // 3-second cap.
                                io.CancelAfter(3000);
                                UacIdentity identity = UacNative.Identity(UacPipe.ClientId(pipe));
                                // A rejected peer is dropped by continue. The using blocks dispose
                                // the pipe and the loop starts again with no delay, because retry
                                // stays false.
                                if (!UacInstallation.VerifyPeer(record, identity.pid, "TELTELIN-Remote-Helper.exe",
                                        record.ownerSid, identity.session) || !UacNative.SessionOwner(identity.session, record.ownerSid))
                                    continue;
                                string body = await UacPipe.ReadAsync(pipe, io.Token).ConfigureAwait(false);
                                Enrollment enrollment = Json.Read<Enrollment>(body);
                                BootPresence.Save(UacInstallation.Runtime, record.ownerSid, enrollment);
                                await UacPipe.WriteAsync(pipe, true, io.Token).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch { retry = true; }
                // Only an exception causes the 500 ms pause. The delay throws on shutdown, and
                // since it is outside the try, that ends the task.
                if (!retry || lifetime.IsCancellationRequested) continue;
                await Task.Delay(500, lifetime.Token).ConfigureAwait(false);
            }
        }

        private async Task ReportPresence()
        {
            // Sets the process-wide default protocol to TLS 1.2 before any reporting call in this
            // loop.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            while (!lifetime.IsCancellationRequested)
            {
                try
                {
                    // Nothing happens until ConfigurePresence has saved an enrollment for the
                    // owner.
                    Enrollment enrollment = BootPresence.Read(UacInstallation.Runtime, record.ownerSid);
                    if (enrollment != null)
                    {
                        // Remote sign-in runs only when SignInConsole gives a positive session and
                        // RemoteSignInAllowed agrees. Otherwise presence is reported with a flag
                        // that is true while the owner is not signed in at the console.
                        int signInSession = UacNative.SignInConsole();
                        if (signInSession > 0 && BootPresence.RemoteSignInAllowed(record.ownerSid))
                            await BootPresence.RunRemoteSignIn(record, enrollment, signInSession, lifetime.Token).ConfigureAwait(false);
                        else
                            await BootPresence.Report(enrollment.deviceCredential, !UacNative.ConsoleOwnerSignedIn(record.ownerSid),
                                    lifetime.Token).ConfigureAwait(false);
                    }
                }
                catch { }
                // Errors in a round are ignored and retried 10 seconds later. This delay is
                // outside the try, so cancellation ends the loop.
                await Task.Delay(10000, lifetime.Token).ConfigureAwait(false);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription change)
        {
            // Only lock, logoff and disconnect events end a lease, and only when the event's
            // session is the one the current lease runs in.
            if (change.Reason == SessionChangeReason.SessionLock || change.Reason == SessionChangeReason.SessionLogoff
                || change.Reason == SessionChangeReason.RemoteDisconnect || change.Reason == SessionChangeReason.ConsoleDisconnect)
            {
                lock (gate)
                    if (change.SessionId == session && active != null) active.Cancel();
            }
        }

        /// <summary>
        /// Returns 32 bytes from the cryptographic generator as 64 lowercase hex characters. For
        /// example, bytes 0A FF become "0A-FF" and then "0aff".
        /// </summary>
        private static string Nonce()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Serves one helper connection at a time. Each connection gets a scope linked to lifetime,
        /// and the scope is published as active so OnStop and OnSessionChange can cancel it.
        /// </summary>
        private async Task Serve()
        {
            while (!lifetime.IsCancellationRequested)
            {
                bool transientFailure = false;
                try
                {
                    using (NamedPipeServerStream pipe = UacPipe.Create("TELTELIN.Uac.Broker.v1", record.ownerSid))
                    {
                        using (lifetime.Token.Register(() => pipe.Dispose()))
                        {
                            await pipe.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                            using (CancellationTokenSource scope = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                            {
                                lock (gate) active = scope;
                                try { await Handle(pipe, scope).ConfigureAwait(false); }
                                catch { }
                                finally
                                {
                                    // The shared state is cleared under the lock before
                                    // cancelling, so a later session event cannot reach a finished
                                    // scope.
                                    lock (gate) { active = null; session = -1; }
                                    scope.Cancel();
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { transientFailure = true; }
                if (transientFailure && !lifetime.IsCancellationRequested)
                {
                    try { await Task.Delay(1000, lifetime.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// Runs one lease with a 20-second handshake. It sends a hello carrying a fresh nonce and
        /// reads a start request that must echo that nonce. It verifies the installed executables
        /// and starts the agent in the caller's session. It accepts the agent's ready message only
        /// for this session id and a bounded expiry, then tells the owner ready. After that it
        /// relays messages until something ends the lease.
        /// </summary>
        private async Task Handle(NamedPipeServerStream owner, CancellationTokenSource cancellation)
        {
            UacIdentity identity = UacNative.Identity(UacPipe.ClientId(owner));
            if (!UacInstallation.VerifyPeer(record, identity.pid, "TELTELIN-Remote-Helper.exe", record.ownerSid, identity.session)
                || !UacNative.SessionOwner(identity.session, record.ownerSid)) return;
            using (Process original = Process.GetProcessById(identity.pid))
            {
                // Reading Handle opens the process handle now, while the verified client still
                // holds this pid. The exit checks below then follow that same process.
                _ = original.Handle;
                // Polls every 200 ms and cancels the lease when the helper exits; it stops once
                // cancellation is requested by anything.
                Task monitor = Task.Run(() =>
                {
                    while (!cancellation.IsCancellationRequested)
                        if (original.WaitForExit(200)) cancellation.Cancel();
                });
                UacProcess child = null;
                UacLease lease = null;
                Task<string> ownerRead = null;
                Task<string> agentRead = null;
                bool ready = false;
                bool ended = false;
                UacStart start = null;
                DateTimeOffset approvedUntil = default(DateTimeOffset);
                try
                {
                    // Published so OnSessionChange can match events against this lease's session.
                    lock (gate) session = identity.session;
                    string nonce = Nonce();
                    // A fresh random name per lease. The agent pipe is created for the LocalSystem
                    // SID.
                    string name = Guid.NewGuid().ToString("N");
                    // Lease timing uses this monotonic stopwatch, so it is unaffected by
                    // wall-clock changes.
                    Stopwatch liveness = Stopwatch.StartNew();
                    using (NamedPipeServerStream agent = UacPipe.Create("TELTELIN.Uac.Agent." + name, "S-1-5-18"))
                    using (cancellation.Token.Register(() => agent.Dispose()))
                    {
                        try
                        {
                            using (CancellationTokenSource startTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token))
                            {
                                // The whole handshake, from hello through starting and authorizing
                                // the agent, must finish within 20 seconds.
                                startTimeout.CancelAfter(20000);
                                await UacPipe.WriteAsync(owner, new { type = "hello", nonce = nonce }, startTimeout.Token).ConfigureAwait(false);
                                string body = await UacPipe.ReadAsync(owner, startTimeout.Token).ConfigureAwait(false);
                                start = Json.Read<UacStart>(body);
                                start.Validate();
                                // A matching nonce ties the request to this hello. A conflicting
                                // owned process also rejects the lease.
                                if (start.nonce != nonce || OwnedProcess.HasConflict()) throw new InvalidOperationException("Lease rejected");
                                foreach (string file in UacInstallation.Executables)
                                    if (!UacInstallation.FileMatches(record, file))
                                        throw new InvalidOperationException("Installed UAC support failed verification");
                                child = UacProcess.StartSystem(identity.session, record.ownerSid,
                                    Path.Combine(UacInstallation.Root, "TELTELIN-UAC-Service.exe"), "--agent " + name, UacInstallation.Runtime);
                                // If the timeout or cancellation fires while waiting for the
                                // agent, the child is disposed so the wait cannot outlive the
                                // handshake.
                                using (startTimeout.Token.Register(() => { if (child != null) child.Dispose(); }))
                                {
                                    await agent.WaitForConnectionAsync(startTimeout.Token).ConfigureAwait(false);
                                    // The connecting client must be the very process just started
                                    // and must pass the same install verification.
                                    if (UacPipe.ClientId(agent) != child.Id || !UacInstallation.VerifyPeer(record, child.Id,
                                            "TELTELIN-UAC-Service.exe", "S-1-5-18", identity.session)) throw new InvalidOperationException("Unknown capture agent");
                                    await UacPipe.WriteAsync(agent, new AgentStart
                                    {
                                        ownerSid = record.ownerSid,
                                        session = identity.session,
                                        request = start
                                    }, startTimeout.Token).ConfigureAwait(false);
                                    string readyBody = await UacPipe.ReadAsync(agent, startTimeout.Token).ConfigureAwait(false);
                                    Dictionary<string, object> readyMessage = Json.Read<Dictionary<string, object>>(readyBody);
                                    // Expiry must be in the future and at most
                                    // MaxPortalAuthorization plus 5 seconds from now. For example,
                                    // with a 60-minute maximum, an expiry 61 minutes ahead is
                                    // rejected. Session ownership is checked again.
                                    if (!readyMessage.ContainsKey("type") || readyMessage["type"] as string != "ready" || !readyMessage.ContainsKey("sessionId")
                                        || readyMessage["sessionId"] as string != start.sessionId || !readyMessage.ContainsKey("expiresAt")
                                        || !DateTimeOffset.TryParse(readyMessage["expiresAt"] as string, out approvedUntil) || approvedUntil <= DateTimeOffset.UtcNow
                                        || approvedUntil > DateTimeOffset.UtcNow.Add(SessionController.MaxPortalAuthorization).AddSeconds(5)
                                        || !UacNative.SessionOwner(identity.session, record.ownerSid))
                                        throw new InvalidOperationException("Capture agent did not authorize this lease");
                                }
                                // The lease keeps the nonce, the approved expiry and the stopwatch
                                // reading at approval for Alive and Beat.
                                lease = new UacLease(nonce, approvedUntil, liveness.ElapsedMilliseconds);
                                await UacPipe.WriteAsync(owner, new { type = "ready", sessionId = start.sessionId }, startTimeout.Token).ConfigureAwait(false);
                                ready = true;
                            }
                            // From here until the lease ends, cancellation disposes the agent
                            // process.
                            using (cancellation.Token.Register(() => { if (child != null) child.Dispose(); }))
                            {
                                long displayRevision = 0;
                                bool displayReady = false;
                                // Each pipe has at most one outstanding read; a new read is issued
                                // only after the previous message has been handled.
                                ownerRead = UacPipe.ReadAsync(owner, lifetime.Token);
                                agentRead = UacPipe.ReadAsync(agent, cancellation.Token);
                                // The lease continues only while it is not cancelled, the helper
                                // is alive, the lease is alive by both clock and stopwatch, and
                                // the owner still holds the session.
                                while (!cancellation.IsCancellationRequested && !original.HasExited
                                       && lease.Alive(DateTimeOffset.UtcNow, liveness.ElapsedMilliseconds) && UacNative.SessionOwner(identity.session, record.ownerSid))
                                {
                                    if (ownerRead.IsCompleted)
                                    {
                                        string body = await ownerRead.ConfigureAwait(false);
                                        Dictionary<string, object> message = Json.Read<Dictionary<string, object>>(body);
                                        // Every owner message must carry this lease's nonce. A
                                        // missing command or a wrong nonce ends the lease.
                                        if (!message.TryGetValue("command", out object command) || !message.TryGetValue("nonce", out object value)
                                            || value as string != nonce) break;
                                        if (command as string == "stop" && message.ContainsKey("sessionId") && message["sessionId"] as string == start.sessionId)
                                        {
                                            ended = true;
                                            break;
                                        }
                                        else if (command as string == "control_reset")
                                        {
                                            // An owner reset is accepted only as the reply to a
                                            // pending agent reset with the same revision. For
                                            // example, the agent sends 3, displayRevision becomes
                                            // 3, the owner answers 3 and it is forwarded; the next
                                            // agent reset must then exceed 3.
                                            if (!displayReady || !message.ContainsKey("revision")
                                                || Convert.ToInt64(message["revision"]) != displayRevision || message["sessionId"] as string != start.sessionId)
                                                break;
                                            await UacPipe.WriteAsync(agent, new { type = "control_reset", revision = displayRevision }, cancellation.Token).ConfigureAwait(false);
                                            displayReady = false;
                                            ownerRead = UacPipe.ReadAsync(owner, lifetime.Token);
                                            continue;
                                        }
                                        else if (command as string != "heartbeat" || !message.TryGetValue("sequence", out object sequence)
                                                 || (!(sequence is int) && !(sequence is long)) || !lease.Beat(nonce, Convert.ToInt64(sequence), liveness.ElapsedMilliseconds))
                                            break;
                                        else ownerRead = UacPipe.ReadAsync(owner, lifetime.Token);
                                    }
                                    if (agentRead.IsCompleted)
                                    {
                                        string body = await agentRead.ConfigureAwait(false);
                                        Dictionary<string, object> message = Json.Read<Dictionary<string, object>>(body);
                                        // An agent reset is refused while one is still pending, or
                                        // if its revision does not strictly increase.
                                        if (message.ContainsKey("type") && message["type"] as string == "control_reset")
                                        {
                                            long revision = Convert.ToInt64(message["revision"]);
                                            if (displayReady || revision <= displayRevision || message["sessionId"] as string != start.sessionId)
                                                break;
                                            displayReady = true;
                                            displayRevision = revision;
                                            await UacPipe.WriteAsync(owner, new { type = "control_reset", sessionId = start.sessionId, revision = revision },
                                                    cancellation.Token).ConfigureAwait(false);
                                            agentRead = UacPipe.ReadAsync(agent, cancellation.Token);
                                            continue;
                                        }
                                        else ended = message.ContainsKey("type") && message["type"] as string == "ended"
                                                     && message.ContainsKey("success") && message["success"] is bool && (bool)message["success"];
                                        break;
                                    }
                                    else
                                        await Task.Delay(250, cancellation.Token).ConfigureAwait(false);
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            // Cleanup stops the lease and the agent first. The owner is told
                            // "ended" or "error" only if the handshake completed and the service
                            // is not stopping, and that write is capped at 2 seconds.
                            if (lease != null) lease.Stop();
                            if (child != null) child.Dispose();
                            if (ready && !lifetime.IsCancellationRequested)
                            {
                                try
                                {
                                    using (CancellationTokenSource final = new CancellationTokenSource(2000))
                                        UacPipe.WriteAsync(owner, new { type = ended ? "ended" : "error" }, final.Token).GetAwaiter().GetResult();
                                }
                                catch { }
                            }
                            // Disposing the pipes fails any pending reads. Observe keeps those
                            // failures from going unobserved.
                            owner.Dispose();
                            agent.Dispose();
                            Observe(ownerRead); Observe(agentRead);
                        }
                    }
                }
                finally
                {
                    // Cancelling here makes the monitor loop finish, so the await below returns
                    // within about one polling interval.
                    cancellation.Cancel();
                }
                await monitor.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reading Exception on a faulted task marks it observed, so
        /// TaskScheduler.UnobservedTaskException is not raised for it.
        /// </summary>
        private static void Observe(Task task)
        {
            if (task != null)
                task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
