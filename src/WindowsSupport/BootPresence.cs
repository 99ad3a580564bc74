using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport
{
    static class BootPresence
    {
        internal const string PipeName = "TELTELIN.Uac.BootPresence.v1";
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TELTELIN-boot-presence/v1");
        static readonly Uri Endpoint = new Uri("https://presence.example:2443/presence");

        sealed class Settings { public string owner; public Enrollment device; }

        internal static void Update(UacInstallRecord record, Enrollment enrollment)
        {
            // The three-second token disposes the pipe when it fires, which aborts the connect,
            // write or read that is blocked at that moment. So the whole exchange, including the
            // 2.5 s connect, must finish within three seconds.
            using (var source = new CancellationTokenSource(3000))
            using (var pipe = new NamedPipeClientStream(".", PipeName,
                   PipeDirection.InOut, PipeOptions.Asynchronous))
            using (source.Token.Register(() => pipe.Dispose()))
            {
                pipe.ConnectAsync(2500, source.Token).GetAwaiter().GetResult();
                // The server is checked before any enrollment data is written. Only a process
                // running as LocalSystem, with the expected executable name and matching the
                // install record, receives the credential.
                if (!UacInstallation.VerifyPeer(record, UacPipe.ServerId(pipe),
                    "TELTELIN-UAC-Service.exe", "S-1-5-18", 0))
                    throw new InvalidOperationException("Untrusted Windows startup service");
                // Only the listed fields are copied. The capability is always sent as sixty-four
                // '0' characters, never as the caller's value. A null enrollment is passed on as
                // null.
                var stored = enrollment == null ? null : new Enrollment
                {
                    deviceId = enrollment.deviceId,
                    deviceCredential = enrollment.deviceCredential,
                    relayUrl = enrollment.relayUrl,
                    productId = enrollment.productId,
                    counterName = enrollment.counterName,
                    capability = new string('0', 64)
                };
                UacPipe.WriteAsync(pipe, stored, source.Token).GetAwaiter().GetResult();
                // The service must answer true. Any other reply, including false, is treated as a
                // failed save.
                if (!Json.Read<bool>(UacPipe.ReadAsync(pipe, source.Token).GetAwaiter().GetResult()))
                    throw new IOException("Windows startup service did not save the setting");
            }
        }
        internal static Enrollment Read(string root, string owner)
        {
            var path = Path.Combine(root, "boot-presence.dat");
            if (!File.Exists(path)) return null;
            // Trust and size are checked before decryption, so a replaced or oversized file is
            // rejected instead of being unprotected.
            if (!UacInstallation.TrustedFile(path) || new FileInfo(path).Length > 4096)
                throw new IOException("Invalid boot presence file");
            var protectedBytes = File.ReadAllBytes(path);
            // LocalMachine scope with fixed entropy means any process on this machine can
            // unprotect the data only if it supplies the same entropy bytes.
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy,
                DataProtectionScope.LocalMachine);
            try
            {
                var settings = Json.Read<Settings>(Encoding.UTF8.GetString(bytes));
                // A file written for a different owner SID reads as "no setting" rather than as an
                // error.
                if (settings == null || settings.owner != owner || settings.device == null) return null;
                settings.device.Validate();
                return settings.device;
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        internal static void Save(string root, string owner, Enrollment device)
        {
            var target = Path.Combine(root, "boot-presence.dat");
            // An existing file that fails the trust check blocks both the overwrite and the
            // delete.
            if (File.Exists(target) && !UacInstallation.TrustedFile(target))
                throw new IOException("Invalid boot presence file");
            if (device == null) { File.Delete(target); return; }
            device.Validate();
            // The new content is written and protected under a random name in the same directory,
            // then swapped in. Readers see either the old file or the complete new one.
            var temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            var json = Json.Write(new Settings { owner = owner, device = device });
            var bytes = Encoding.UTF8.GetBytes(json);
            try
            {
                File.WriteAllBytes(temp, ProtectedData.Protect(bytes, Entropy,
                    DataProtectionScope.LocalMachine));
                UacInstallation.ProtectFile(temp);
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally { Array.Clear(bytes, 0, bytes.Length); File.Delete(temp); }
        }
        internal static bool RemoteSignInAllowed(string owner)
        {
            var target = Path.Combine(UacInstallation.Root, "remote-sign-in.txt");
            try
            {
                // Any missing, untrusted, oversized or unreadable file means "not allowed". The
                // text must equal the owner SID exactly, with no trimming.
                return UacInstallation.TrustedFile(target) && new FileInfo(target).Length <= 256 &&
                    File.ReadAllText(target) == owner;
            }
            catch { return false; }
        }
        internal static void SetRemoteSignIn(string owner, bool enabled)
        {
            var root = UacInstallation.Root;
            var target = Path.Combine(root, "remote-sign-in.txt");
            // Enabling requires the install root to pass the trusted-directory check. Disabling
            // also passes through this check.
            if (!UacInstallation.TrustedDirectory(root, true))
                throw new InvalidOperationException("Install current UAC support first");
            if (File.Exists(target) && !UacInstallation.TrustedFile(target))
                throw new IOException("Invalid remote sign-in setting");
            if (!enabled) { File.Delete(target); return; }
            var temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temp, owner);
                UacInstallation.ProtectFile(temp);
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally { File.Delete(temp); }
        }
        internal static async Task Report(string credential, bool waiting, CancellationToken token)
        {
            var request = System.Net.WebRequest.CreateHttp(Endpoint);
            // Redirects are refused so the bearer credential is sent only to the fixed endpoint.
            request.Method = "POST"; request.AllowAutoRedirect = false;
            request.ContentType = "application/json";
            request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + credential;
            var body = Encoding.UTF8.GetBytes(Json.Write(new { secure_desktop_waiting = waiting }));
            request.ContentLength = body.Length;
            using (var source = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                source.CancelAfter(5000);
                // Aborting the request is how cancellation reaches GetRequestStreamAsync and
                // GetResponseAsync, which take no token. The 5 s limit covers the whole report.
                using (source.Token.Register(() => request.Abort()))
                {
                    using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        await stream.WriteAsync(body, 0, body.Length, source.Token).ConfigureAwait(false);
                    // The response is disposed unread. Only a failure status, which throws,
                    // matters to the caller.
                    using (await request.GetResponseAsync().ConfigureAwait(false)) { }
                }
            }
        }
        internal sealed class SignInLease
        {
            public Enrollment device;
            public string sessionId;
            public string dataToken;
            public int counterId;
            public bool controlAllowed;
        }

        internal static async Task RunRemoteSignIn(UacInstallRecord record, Enrollment device,
            int session, CancellationToken token)
        {
            using (var lease = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Checked before each relay step and every 500 ms. Access ends as soon as the
                // lease is cancelled, the owner turns the setting off, the session leaves the
                // pre-logon state, or the stored enrollment no longer names this device.
                Func<bool> allowed = () =>
                {
                    if (lease.IsCancellationRequested || !RemoteSignInAllowed(record.ownerSid) ||
                        !UacNative.PreLogonSession(session))
                        return false;
                    try
                    {
                        var stored = Read(UacInstallation.Runtime, record.ownerSid);
                        return stored != null && stored.deviceId == device.deviceId;
                    }
                    catch { return false; }
                };
                var controller = new SessionController(device.productId, null, allowed);
                var relay = new RelayClient(controller, allowed, (online, message) => { }, true);
                Task capture = null;
                // Each approval chains onto the previous capture, so capture agents run one after
                // another and never overlap in the same session.
                controller.Approved += permission =>
                    capture = RunCapture(capture, record, device, session, controller,
                        permission, lease.Token);
                var running = relay.RunAsync(device, lease.Token);
                try
                {
                    while (allowed() && !running.IsCompleted)
                        await Task.Delay(500, lease.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                finally { lease.Cancel(); }
                try { await running.ConfigureAwait(false); }
                catch { }
                // The capture is awaited after the relay so the final controller.Stop runs before
                // this method returns.
                if (capture != null) await capture.ConfigureAwait(false);
            }
        }

        static async Task RunCapture(Task previous, UacInstallRecord record,
            Enrollment device, int session, SessionController controller,
            ApprovedSession permission, CancellationToken token)
        {
            using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token,
                    permission.cancellation))
            {
                // Five minutes is a hard cap per approved session, even if the approval's own
                // token never fires.
                lifetime.CancelAfter(TimeSpan.FromMinutes(5));
                var id = Guid.NewGuid().ToString("N");
                try
                {
                    // Waits for the earlier agent to exit before starting a new one. Its errors
                    // are already swallowed inside its own task.
                    if (previous != null) await previous.ConfigureAwait(false);
                    lifetime.Token.ThrowIfCancellationRequested();
                    using (var pipe = UacPipe.Create("TELTELIN.Uac.SignIn." + id,
                        "S-1-5-18"))
                    using (lifetime.Token.Register(() => pipe.Dispose()))
                    using (var process = UacProcess.StartSystem(session, record.ownerSid,
                        Path.Combine(UacInstallation.Root, "TELTELIN-UAC-Service.exe"),
                        "--sign-in-agent " + id, UacInstallation.Runtime, true))
                    {
                        using (var accept = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                        {
                            // The started agent has eight seconds to connect before the pipe is
                            // disposed.
                            accept.CancelAfter(8000);
                            using (accept.Token.Register(() => pipe.Dispose()))
                                await pipe.WaitForConnectionAsync(accept.Token)
                                    .ConfigureAwait(false);
                        }
                        // Two checks must both pass: the connected client must be the process just
                        // started, and it must verify as the LocalSystem service in the target
                        // session.
                        if (UacPipe.ClientId(pipe) != process.Id ||
                            !UacInstallation.VerifyPeer(record, process.Id,
                                "TELTELIN-UAC-Service.exe",
                                "S-1-5-18", session))
                            throw new IOException("Unknown sign-in capture agent");
                        var lease = new SignInLease
                        {
                            device = device,
                            sessionId = permission.sessionId,
                            dataToken = permission.dataToken,
                            counterId = permission.counterId,
                            controlAllowed = permission.controlAllowed
                        };
                        await UacPipe.WriteAsync(pipe, lease, lifetime.Token)
                            .ConfigureAwait(false);
                        // Blocks until the agent writes back or the pipe closes. Either one ends
                        // the capture.
                        await UacPipe.ReadAsync(pipe, lifetime.Token)
                            .ConfigureAwait(false);
                    }
                }
                catch { }
                finally { controller.Stop(permission.sessionId, "transport_lost"); }
            }
        }

        internal static async Task RunAgent(UacInstallRecord record, string id)
        {
            using (var lifetime = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            using (var pipe = new NamedPipeClientStream(".", "TELTELIN.Uac.SignIn." + id,
                PipeDirection.InOut, PipeOptions.Asynchronous))
            using (lifetime.Token.Register(() => pipe.Dispose()))
            {
                var session = Process.GetCurrentProcess().SessionId;
                // The agent exits without connecting unless the sign-in state of its own session
                // is Allowed.
                if (UacDesktop.SignInState(session, record.ownerSid) !=
                    UacDesktopState.Allowed) return;
                await pipe.ConnectAsync(5000, lifetime.Token).ConfigureAwait(false);
                // A server ID check of 0 matches the broker side, which uses the same check when
                // calling the service.
                if (!UacInstallation.VerifyPeer(record, UacPipe.ServerId(pipe),
                    "TELTELIN-UAC-Service.exe", "S-1-5-18", 0))
                    throw new IOException("Unknown sign-in broker");
                var request = await UacPipe.ReadAsync(pipe, lifetime.Token)
                    .ConfigureAwait(false);
                var lease = Json.Read<SignInLease>(request);
                lease.device.Validate();
                var permission = new ApprovedSession
                {
                    sessionId = lease.sessionId,
                    dataToken = lease.dataToken,
                    counterId = lease.counterId,
                    controlAllowed = lease.controlAllowed,
                    cancellation = lifetime.Token
                };
                // The guard polls the sign-in state every 2 s against the shared lifetime source,
                // which lets it end the session when the state changes.
                using (var guard = new UacStreamGuard(
                    () => UacDesktop.SignInState(session, record.ownerSid), lifetime, 2000))
                {
                    var engine = new VncSession(lease.device,
                        Path.Combine(UacInstallation.Root, "engine"),
                        UacInstallation.Runtime);
                    // A second read from the broker is used only as a stop signal. Any message,
                    // pipe close or error ends the engine.
                    var brokerStop = UacPipe.ReadAsync(pipe, lifetime.Token);
                    var engineRun = engine.StartPrivilegedAsync(permission,
                        record.ownerSid, null, guard.WaitAsync, lifetime.Token, true);
                    var first = await Task.WhenAny(brokerStop, engineRun).ConfigureAwait(false);
                    // Whichever task finishes first, cancelling the lifetime tears down the other
                    // one and the pipe. The engine's own exception is still allowed to propagate.
                    lifetime.Cancel();
                    await engineRun.ConfigureAwait(false);
                    try { await brokerStop.ConfigureAwait(false); } catch { }
                }
            }
        }
    }
}
