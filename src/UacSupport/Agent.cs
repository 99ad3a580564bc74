/*
 * Runs one privileged capture session for a broker reached over a named pipe, and returns 0 only
 * when the engine finishes first and the stream guard never failed; otherwise it returns 1. The
 * method connects under a handshake deadline, checks the pipe server's identity, reads a start
 * message, and rejects that message unless owner, session and desktop match this process. It then
 * runs two tasks at once: a reader loop that accepts only reset acknowledgements, and the engine
 * started by VncSession. Engine reset requests and loop acknowledgements meet through resetWait
 * under resetGate. Whichever task ends first cancels the other, an "ended" message reports the
 * outcome, and cleanup awaits both tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using TelteLin.WindowsSupport;

namespace TelteLin.UacSupport
{
    internal static class Agent
    {
        public static async Task<int> Run(UacInstallRecord record, string id)
        {
            // connection cancels only the reader loop. It is cancelled in the finally block after
            // the pipe is disposed.
            using (CancellationTokenSource connection = new CancellationTokenSource())
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                ".", "TELTELIN.Uac.Agent." + id,
                PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                Task ipc = null;
                Task engine = null;
                UacStreamGuard guard = null;
                // lifetime covers the engine, the guard, and the reset writes and waits. It is
                // cancelled once either task finishes or anything throws. It is disposed by hand,
                // only after ipc and engine have been awaited.
                CancellationTokenSource lifetime = new CancellationTokenSource();
                // Stays 1 on every path except a clean engine finish, including any exception
                // swallowed by the outer catch.
                int exitCode = 1;
                try
                {
                    try
                    {
                        AgentStart start;
                        // The 10000 ms token bounds both the connect and the first read, while
                        // ConnectAsync also applies its own 8000 ms timeout.
                        using (CancellationTokenSource handshake =
                            new CancellationTokenSource(10000))
                        {
                            await pipe.ConnectAsync(8000, handshake.Token)
                                .ConfigureAwait(false);
                            // The peer check runs before any data is read, so a start message from
                            // a server that fails VerifyPeer is never parsed.
                            if (!UacInstallation.VerifyPeer(record,
                                UacPipe.ServerId(pipe),
                                "TELTELIN-UAC-Service.exe", "S-1-5-18", 0))
                            {
                                throw new InvalidOperationException(
                                    "Untrusted broker");
                            }
                            start = Json.Read<AgentStart>(
                                await UacPipe.ReadAsync(pipe,
                                    handshake.Token).ConfigureAwait(false));
                            start.request.Validate();
                            // The start message must name the install record's owner and this
                            // process's session, the desktop must be allowed, and the runtime
                            // directory must pass TrustedDirectory. Any mismatch throws, and the
                            // outer catch leaves exitCode at 1.
                            if (start.ownerSid != record.ownerSid ||
                                start.session != Process.GetCurrentProcess().SessionId ||
                                !UacDesktop.Allowed(start.session,
                                    start.ownerSid) ||
                                !UacInstallation.TrustedDirectory(
                                    UacInstallation.Runtime, true))
                            {
                                throw new InvalidOperationException(
                                    "Capture context rejected");
                            }
                        }

                        VncSession session = new VncSession(
                            start.request.Enrollment(),
                            Path.Combine(UacInstallation.Root, "engine"),
                            UacInstallation.Runtime);
                        // resetGate guards resetWait and resetRevision, which the ResetLoop task
                        // and the ControlReset callback share.
                        object resetGate = new object();
                        TaskCompletionSource<long> resetWait = null;
                        long resetRevision = 0;
                        // Every pipe message after the start message must acknowledge the
                        // outstanding revision. Anything else, including an acknowledgement when
                        // no reset is pending, throws and ends ipc, which ends the session through
                        // WhenAny. Example: after revision 3 is sent, an ack for 3 completes the
                        // wait, but a second ack for 3 after resetWait is cleared throws.
                        async Task ResetLoop()
                        {
                            while (true)
                            {
                                string command = await UacPipe.ReadAsync(
                                    pipe, connection.Token).ConfigureAwait(false);
                                Dictionary<string, object> message =
                                    Json.Read<Dictionary<string, object>>(
                                    command);
                                lock (resetGate)
                                {
                                    if (message["type"] as string !=
                                            "control_reset" || resetWait == null ||
                                        Convert.ToInt64(message["revision"]) !=
                                            resetRevision)
                                    {
                                        throw new IOException(
                                            "Invalid reset acknowledgement");
                                    }
                                    resetWait.TrySetResult(resetRevision);
                                }
                            }
                        }
                        ipc = Task.Run(ResetLoop);
                        // Revisions must strictly increase and only one reset may be outstanding.
                        // For example, with resetRevision at 3, a next of 3, or any call while a
                        // reset is pending, throws.
                        session.ControlReset = async (capture, next) =>
                        {
                            TaskCompletionSource<long> wait;
                            lock (resetGate)
                            {
                                if (resetWait != null || next <= resetRevision)
                                {
                                    throw new IOException(
                                        "Invalid reset ordering");
                                }
                                resetRevision = next;
                                // RunContinuationsAsynchronously keeps this callback's
                                // continuation from running inline on the ResetLoop task while
                                // that task holds resetGate.
                                wait = new TaskCompletionSource<long>(
                                    TaskCreationOptions
                                        .RunContinuationsAsynchronously);
                                resetWait = wait;
                            }
                            try
                            {
                                await UacPipe
                                    .WriteAsync(pipe, new
                                        {
                                            type = "control_reset",
                                            sessionId = capture,
                                            revision = next
                                        }, lifetime.Token)
                                    .ConfigureAwait(false);
                                // Waits up to 4000 ms. If lifetime is cancelled, the delay task
                                // finishes first as cancelled, so the "timed out" exception is
                                // also thrown during shutdown.
                                Task first =
                                    await Task.WhenAny(wait.Task,
                                        Task.Delay(4000, lifetime.Token))
                                        .ConfigureAwait(false);
                                if (first != wait.Task)
                                {
                                    throw new IOException(
                                        "Reset owner timed out");
                                }
                                await wait.Task.ConfigureAwait(false);
                            }
                            finally
                            {
                                // Clearing resetWait here lets the next reset proceed after
                                // success, timeout or a failed write. resetRevision keeps the last
                                // value, so later revisions must exceed it.
                                lock (resetGate) resetWait = null;
                            }
                        };
                        // The guard reads desktop state for the session's owner. Its WaitAsync is
                        // handed to the engine, and its Failed flag decides the exit code.
                        guard = new UacStreamGuard(() =>
                                UacDesktop.State(start.session,
                                    start.ownerSid),
                                lifetime, 2000);
                        engine = session.StartPrivilegedAsync(
                            start.request.Permission(lifetime.Token),
                            start.ownerSid,
                            expiry =>
                            {
                                // The ready callback blocks synchronously until the ready message
                                // is written or 3000 ms pass. Expiry is sent in the round-trip "o"
                                // format.
                                using (CancellationTokenSource deadline =
                                    new CancellationTokenSource(3000))
                                {
                                    UacPipe.WriteAsync(pipe,
                                        new
                                        {
                                            type = "ready",
                                            sessionId = start.request.sessionId,
                                            expiresAt = expiry.ToString("o")
                                        }, deadline.Token).GetAwaiter().GetResult();
                                }
                            },
                            guard.WaitAsync, lifetime.Token);
                        // The first task to finish decides success. If ipc ends first, because the
                        // broker closed the pipe or sent a bad message, exitCode is 1 even if the
                        // engine later completes normally.
                        Task completed = await Task.WhenAny(engine,
                            ipc).ConfigureAwait(false);
                        // Cancelling and stopping before awaiting the engine keeps that await from
                        // waiting on a session that would otherwise run on.
                        lifetime.Cancel();
                        session.Stop(null);
                        try
                        {
                            await engine.ConfigureAwait(false);
                            exitCode = completed == engine &&
                                !guard.Failed ? 0 : 1;
                        }
                        catch (OperationCanceledException) { exitCode = 1; }
                        catch { exitCode = 1; }

                        // The outcome report is limited to 2000 ms. A failed write lands in the
                        // outer catch, after exitCode is already set.
                        using (CancellationTokenSource ended =
                            new CancellationTokenSource(2000))
                        {
                            await UacPipe.WriteAsync(pipe,
                                new
                                {
                                    type = "ended",
                                    success = exitCode == 0
                                }, ended.Token).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // The pipe is disposed before connection is cancelled, which ends any read
                    // still pending in ResetLoop.
                    lifetime.Cancel();
                    pipe.Dispose();
                    connection.Cancel();
                }
                // Exceptions from ipc and engine are observed and discarded only after the pipe is
                // closed, and the guard is disposed between the two awaits.
                if (ipc != null)
                {
                    try { await ipc.ConfigureAwait(false); }
                    catch { }
                }
                if (guard != null) guard.Dispose();
                if (engine != null)
                {
                    try { await engine.ConfigureAwait(false); }
                    catch { }
                }
                // lifetime is disposed only after both tasks are awaited, because their callbacks
                // still use its token.
                lifetime.Dispose();
                return exitCode;
            }
        }
    }
}
