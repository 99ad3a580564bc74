/*
 * Runs an approved session through a locally installed privileged Windows service over a named
 * pipe, and keeps it alive until the service reports that the session ended. Available checks the
 * installation without throwing. StartAsync verifies the installed files and the service, connects
 * to the pipe and checks the server's identity. It then does a hello, start and ready handshake
 * and loops on reset and end messages, while Heartbeat writes periodic messages. Both writers
 * share one semaphore so their messages never interleave on the pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport
{
    public static class UacClient
    {
        public static bool Available()
        {
            // Any failure while reading or checking the installation record counts as unavailable
            // rather than propagating.
            try
            {
                var record = UacInstallation.Read(true);
                return UacInstallation.IsHost(record) && UacInstallation.FileMatches(record, "TELTELIN-UAC-Service.exe") && UacScm.Installed();
            }
            catch { return false; }
        }
        public static async Task StartAsync(Enrollment enrollment, ApprovedSession permission, CancellationToken token, Func<string, long, Task> reset = null)
        {
            var record = UacInstallation.Read(true);
            if (!UacInstallation.IsHost(record) || !UacScm.Installed()) throw new InvalidOperationException("Install UAC support from this helper first");
            // Every listed executable must match the record, not just the service binary checked
            // in Available.
            foreach (var file in UacInstallation.Executables) if (!UacInstallation.FileMatches(record, file)) throw new InvalidOperationException("UAC support failed file verification");
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, permission.cancellation);
            using var pipe = new NamedPipeClientStream(".", "TELTELIN.Uac.Broker.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
            // Disposing the pipe on cancellation breaks any pending read or write, even one that
            // does not observe the token itself.
            using var registration = linked.Token.Register(() => pipe.Dispose());
            Task heartbeat = null; Exception loopError = null; string nonce = null;
            var send = new SemaphoreSlim(1, 1);
            try
            {
                UacScm.Start();
                using (var connectToken = CancellationTokenSource.CreateLinkedTokenSource(linked.Token))
                {
                    // The 20-second cancel bounds the whole handshake, including the reads, while
                    // the connect attempt alone is limited to 10 seconds.
                    connectToken.CancelAfter(20000); await pipe.ConnectAsync(10000, connectToken.Token).ConfigureAwait(false);
                    // The server end must be the installed service running as LocalSystem
                    // (S-1-5-18), or nothing is sent to it.
                    if (!UacInstallation.VerifyPeer(record, UacPipe.ServerId(pipe), "TELTELIN-UAC-Service.exe", "S-1-5-18", 0)) throw new InvalidOperationException("The privileged pipe does not belong to the installed service");
                    var hello = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(pipe, connectToken.Token).ConfigureAwait(false));
                    nonce = hello.ContainsKey("nonce") ? hello["nonce"] as string : null;
                    // The nonce must pass Enrollment.Token, and it is echoed in every later
                    // command.
                    if (!hello.ContainsKey("type") || hello["type"] as string != "hello" || !Enrollment.Token(nonce)) throw new IOException("Invalid UAC service handshake");
                    var start = new UacStart { command = "start", nonce = nonce, requestId = Guid.NewGuid().ToString("N"), deviceId = enrollment.deviceId, deviceCredential = enrollment.deviceCredential, productId = enrollment.productId, counterId = permission.counterId, sessionId = permission.sessionId, dataToken = permission.dataToken, controlAllowed = permission.controlAllowed };
                    start.Validate(); await UacPipe.WriteAsync(pipe, start, connectToken.Token).ConfigureAwait(false);
                    // Heartbeats start before the ready reply arrives, so they already flow while
                    // the service prepares the session.
                    heartbeat = Heartbeat(pipe, nonce, send, linked.Token);
                    var readyMessage = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(pipe, connectToken.Token).ConfigureAwait(false));
                    if (!readyMessage.ContainsKey("type") || readyMessage["type"] as string != "ready" || !readyMessage.ContainsKey("sessionId") || readyMessage["sessionId"] as string != permission.sessionId) throw new IOException("UAC support could not start this approved session");
                }
                long processedRevision = 0;
                while (true)
                {
                    var message = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(pipe, linked.Token).ConfigureAwait(false));
                    if (message.ContainsKey("type") && message["type"] as string == "control_reset")
                    {
                        long revision = Convert.ToInt64(message["revision"]);
                        // Revisions must strictly increase: after revision 3, a repeated 3 or a 2
                        // throws. A missing reset handler also throws.
                        if (reset == null || revision <= processedRevision || message["sessionId"] as string != permission.sessionId) throw new IOException("Invalid UAC reset");
                        processedRevision = revision;
                        // The handler finishes before the acknowledgement is written, so the
                        // service only sees completed resets.
                        await reset(permission.sessionId, revision).ConfigureAwait(false);
                        await send.WaitAsync(linked.Token).ConfigureAwait(false);
                        try { await UacPipe.WriteAsync(pipe, new { command = "control_reset", nonce = nonce, sessionId = permission.sessionId, revision = revision }, linked.Token).ConfigureAwait(false); } finally { send.Release(); }
                        continue;
                    }
                    // Any message type other than control_reset or ended stops the session with an
                    // error.
                    if (!message.ContainsKey("type") || message["type"] as string != "ended") throw new IOException("UAC support ended unexpectedly");
                    break;
                }
            }
            catch (Exception error) { loopError = error; }
            finally { linked.Cancel(); pipe.Dispose(); }
            // The heartbeat is awaited only after the linked token is cancelled, and its errors
            // are ignored. The loop's own error is rethrown with its original stack trace.
            if (heartbeat != null) { try { await heartbeat.ConfigureAwait(false); } catch { } }
            if (loopError != null) ExceptionDispatchInfo.Capture(loopError).Throw();
        }
        static async Task Heartbeat(PipeStream pipe, string nonce, SemaphoreSlim send, CancellationToken token)
        {
            // The first heartbeat carries sequence 1.
            long sequence = 0;
            while (!token.IsCancellationRequested) try
            {
                await send.WaitAsync(token).ConfigureAwait(false);
                try { await UacPipe.WriteAsync(pipe, new { command = "heartbeat", nonce = nonce, sequence = ++sequence }, token).ConfigureAwait(false); } finally { send.Release(); }
                await Task.Delay(2000, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch { pipe.Dispose(); break; }
        }
    }
}
