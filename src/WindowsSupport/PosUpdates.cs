/*
 * Downloads an edition's installer into a per-user folder, checks it, and later launches it,
 * reporting progress through an immutable state snapshot that callers poll. DownloadAsync checks
 * the request under a lock, marks the state busy and runs Download on the thread pool. Download
 * streams to a randomly named .part file, inspects and validates it, then renames it to .exe and
 * publishes that path as the ready file. Install accepts only a published ready file, checks it
 * again and launches it. One lock guards state changes, the cooldown map and the disposed flag,
 * and a lifetime token lets Dispose cancel a running download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport
{
    // Downloads, verifies and launches the TELTELIN installer for an installed edition.
    public sealed class PosUpdates : IDisposable
    {
        /// <summary>
        /// One clock shared by all instances and started once per process; it is the default time
        /// source, so cooldown values are milliseconds since the class was first used, not
        /// wall-clock time.
        /// </summary>
        private static readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// Returned by CooldownMessage while an installation's cooldown deadline has not yet
        /// passed.
        /// </summary>
        private const string CurrentMessage =
            "TELTELIN is already up to date. Please try again after one minute.";
        private readonly string root;
        private readonly IPosUpdateBackend backend;
        /// <summary>
        /// Must return milliseconds on the same scale as the deadlines stored in recent, because
        /// both are compared directly.
        /// </summary>
        private readonly Func<long> now;
        /// <summary>
        /// The default of 900000 ms is 15 minutes. It limits the whole download-and-inspection
        /// phase, not just the transfer.
        /// </summary>
        private readonly int downloadTimeoutMs;
        /// <summary>
        /// Read and written only under gate. Once set, DownloadAsync throws, Install refuses, and a
        /// finishing Download does not publish its file.
        /// </summary>
        private bool disposed;
        private readonly object gate = new object();
        /// <summary>
        /// Only Dispose cancels this source. Each download links its own timeout source to it,
        /// which lets the catch in Download tell disposal apart from a timeout.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Maps an installation Key to the now() value until which a new download is refused.
        /// Entries are written only when a downloaded installer is not newer, and they are
        /// overwritten but never removed.
        /// </summary>
        private readonly Dictionary<string, long> recent = new Dictionary<string, long>();
        /// <summary>
        /// Replaced as a whole and never mutated, and marked volatile, so State readers on the UI
        /// thread see one complete snapshot written by the download thread without taking the lock.
        /// The arguments are the busy flag, the message, the ready installer path and the target
        /// installation.
        /// </summary>
        private volatile PosUpdateState state = new PosUpdateState(false, "", null, null);

        public PosUpdates(
            string root = null,
            IPosUpdateBackend backend = null,
            Func<long> now = null,
            int downloadTimeoutMs = 900000)
        {
            // When root is null, a per-user folder under LocalApplicationData is used.
            this.root = root ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TELTELINRemoteHelper",
                "pos-updates");
            this.backend = backend ?? new WindowsPosUpdateBackend();
            this.now = now ?? delegate { return elapsed.ElapsedMilliseconds; };
            // Rejected here so that a bad timeout fails at construction rather than during the
            // first download.
            if (downloadTimeoutMs <= 0)
            {
                throw new ArgumentOutOfRangeException("downloadTimeoutMs");
            }
            this.downloadTimeoutMs = downloadTimeoutMs;
            // Runs once per instance, before any download uses the folder.
            SweepOldDownloads();
        }

        public PosUpdateState State
        {
            get { return state; }
        }

        public InstalledPos[] FindInstalled()
        {
            return backend.FindInstalled();
        }

        // Re-discover immediately before the action.  The UI's selected row is
        // only a request for an edition.
        private InstalledPos Current(InstalledPos selected)
        {
            // A null selection throws. DownloadAsync turns that exception into the state message.
            if (selected == null)
            {
                throw new InvalidOperationException("Choose an installed TELTELIN edition.");
            }
            foreach (InstalledPos installation in backend.FindInstalled())
            {
                // A match needs the same edition and the same executable path, ignoring case. The
                // freshly discovered object is returned, so its Version and Key describe the
                // current install rather than the UI's stale row.
                if (installation.Edition == selected.Edition &&
                    string.Equals(
                        installation.Executable,
                        selected.Executable,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return installation;
                }
            }
            throw new InvalidOperationException(
                "TELTELIN was not found. Install TELTELIN on this PC, then try again.");
        }

        /// <summary>
        /// Throws as Current does if the edition is no longer installed. C# locks are re-entrant,
        /// so DownloadAsync can call this while it already holds gate.
        /// </summary>
        public string CooldownMessage(InstalledPos selected)
        {
            if (selected == null)
            {
                return null;
            }
            lock (gate)
            {
                long until;
                // For example, a not-newer installer found at now()=10000 stores 70000. A call at
                // 45000 returns the message, and a call at 70000 returns null because the
                // comparison is strict.
                return recent.TryGetValue(Current(selected).Key, out until) && now() < until
                    ? CurrentMessage
                    : null;
            }
        }

        /// <summary>
        /// Null is ignored and every exception is swallowed, so cleanup calls inside catch and
        /// finally blocks cannot replace the error being handled.
        /// </summary>
        private void Delete(string file)
        {
            if (file == null)
            {
                return;
            }
            try
            {
                File.Delete(file);
            }
            catch
            {
            }
        }

        // Removes leftover downloads older than one day.
        private void SweepOldDownloads()
        {
            // Any I/O failure ends the sweep quietly and leaves the remaining files in place, so
            // construction never fails here.
            try
            {
                if (!Directory.Exists(root))
                {
                    return;
                }
                UacInstallation.NoReparse(root);
                foreach (string file in Directory.GetFiles(root))
                {
                    string extension = Path.GetExtension(file);
                    // Only files this class could have written are considered: an .exe or .part
                    // extension on a 32-hex-digit name in Guid "N" format. Reparse-point files are
                    // skipped as well.
                    if (extension != ".exe" && extension != ".part")
                    {
                        continue;
                    }
                    Guid id;
                    if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out id) ||
                        (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    // A file is deleted when its UTC last-write time is more than 24 hours before
                    // the current UTC time.
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                    {
                        Delete(file);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// All checks run synchronously under gate. Disposal and an already-busy state throw to the
        /// caller, while a missing installation or an active cooldown is reported only through
        /// state, with an already-completed task.
        /// </summary>
        public Task DownloadAsync(InstalledPos selected)
        {
            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("PosUpdates");
                }
                if (state.Busy)
                {
                    throw new InvalidOperationException("A TELTELIN update is already in progress.");
                }
                try
                {
                    selected = Current(selected);
                    // The selection is resolved first so the cooldown lookup uses the current Key.
                    string cooldown = CooldownMessage(selected);
                    if (cooldown != null)
                    {
                        // Every new attempt deletes the previously published installer, even one
                        // that ends at once, so only one ready file is ever tracked.
                        Delete(state.Ready);
                        state = new PosUpdateState(false, cooldown, null, null);
                        return Task.FromResult(0);
                    }
                }
                catch (Exception ex)
                {
                    Delete(state.Ready);
                    state = new PosUpdateState(false, ex.Message, null, null);
                    return Task.FromResult(0);
                }
                Delete(state.Ready);
                // Busy is set before the lock is released, so a concurrent second call hits the
                // busy check instead of starting a parallel download.
                state = new PosUpdateState(
                    true,
                    "Connecting to the TELTELIN update server...",
                    null,
                    selected);
            }
            // Download reports its failures through state rather than through the returned task.
            return Task.Run(delegate { Download(selected); });
        }

        /// <summary>
        /// partial and ready hold paths the finally block must delete. Each is set to null once the
        /// file has been renamed or handed over, so finally removes only leftovers.
        /// </summary>
        private void Download(InstalledPos selected)
        {
            string partial = null;
            string ready = null;
            using (CancellationTokenSource cancel =
                CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                cancel.CancelAfter(downloadTimeoutMs);
                CancellationToken token = cancel.Token;
                try
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        Directory.CreateDirectory(root);
                        UacInstallation.NoReparse(root);
                        // A new random name per attempt, together with FileMode.CreateNew, means
                        // no existing file is reused. The name also matches the pattern
                        // SweepOldDownloads accepts.
                        string name = Guid.NewGuid().ToString("N");
                        partial = Path.Combine(root, name + ".part");
                        ready = Path.Combine(root, name + ".exe");
                        using (PosUpdateResponse response =
                            backend.Open(PosUpdatePolicy.Url(selected.Edition), token))
                        {
                            // A zero length is rejected up front. A negative length is treated as
                            // unknown and passes here, so that download is bounded only by the
                            // running total.
                            if (response.Length > PosUpdatePolicy.MaxBytes || response.Length == 0)
                            {
                                throw new InvalidOperationException("The TELTELIN installer size is invalid.");
                            }
                            using (FileStream output = new FileStream(
                                partial,
                                FileMode.CreateNew,
                                FileAccess.Write,
                                FileShare.None))
                            {
                                byte[] buffer = new byte[65536];
                                long total = 0;
                                int read;
                                // Cancellation is checked between reads, and each read's bytes are
                                // counted before they are written.
                                while ((read = response.Stream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    token.ThrowIfCancellationRequested();
                                    total += read;
                                    // The limit is checked before writing, so the .part file never
                                    // grows past MaxBytes.
                                    if (total > PosUpdatePolicy.MaxBytes)
                                    {
                                        throw new InvalidOperationException("The TELTELIN installer is too large.");
                                    }
                                    output.Write(buffer, 0, read);
                                    // Example: 5242880 bytes received shows "Downloading TELTELIN:
                                    // 5.0 MB".
                                    state = new PosUpdateState(
                                        true,
                                        "Downloading TELTELIN: " +
                                            (total / 1048576.0).ToString("0.0") + " MB",
                                        null,
                                        selected);
                                }
                                // An empty body fails, as does a total that differs from a known
                                // Length. For example, Length 1000 with 900 bytes read throws,
                                // while Length -1 skips the comparison.
                                if (total == 0 || (response.Length >= 0 && response.Length != total))
                                {
                                    throw new IOException(
                                        "The TELTELIN download was interrupted. Please try again.");
                                }
                                // Flush(true) asks the operating system to write the data to disk
                                // before the file is inspected and renamed.
                                output.Flush(true);
                            }
                        }
                        token.ThrowIfCancellationRequested();
                        state = new PosUpdateState(
                            true,
                            "Checking installer signature, edition and version...",
                            null,
                            selected);
                        // The installation is rediscovered after the transfer, so an edition that
                        // was removed or updated in the meantime is judged on current data. Any
                        // exception from Inspect or Validate becomes the state message in the
                        // catch below.
                        InstalledPos chosen = Current(selected);
                        PosInstallerInfo installer = backend.Inspect(partial);
                        PosUpdatePolicy.Validate(chosen, installer);
                        token.ThrowIfCancellationRequested();
                        lock (gate)
                        {
                            // If Dispose ran during inspection, the file is not published. This
                            // exception is reported as a cancellation, and finally deletes the
                            // .part file.
                            if (disposed)
                            {
                                throw new OperationCanceledException();
                            }
                            // For a not-newer installer, a 60000 ms cooldown is stored for this
                            // Key. partial is still set, so finally deletes the download.
                            if (installer.Version <= chosen.Version)
                            {
                                recent[chosen.Key] = now() + 60000;
                                state = new PosUpdateState(
                                    false,
                                    "TELTELIN is already up to date. No update is needed.",
                                    null,
                                    null);
                                return;
                            }
                            // The rename and publication happen under gate. Either Dispose ran
                            // first and disposed is seen above, or it runs afterwards and deletes
                            // state.Ready.
                            File.Move(partial, ready);
                            partial = null;
                            state = new PosUpdateState(
                                false,
                                "TELTELIN " + installer.Version +
                                    " is ready. Close TELTELIN normally, then choose Install update.",
                                ready,
                                chosen);
                            // The file now belongs to state, so finally must not delete it.
                            ready = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message depends on which token fired: a cancelled lifetime means
                        // Dispose, any other cancellation of the linked source means the timeout.
                        // Otherwise the exception's own message is shown.
                        state = new PosUpdateState(
                            false,
                            cancel.IsCancellationRequested
                                ? (lifetime.IsCancellationRequested
                                    ? "TELTELIN download cancelled."
                                    : "The TELTELIN download timed out. Please try again.")
                                : ex.Message,
                            null,
                            null);
                    }
                }
                finally
                {
                    Delete(partial);
                    Delete(ready);
                }
            }
        }

        /// <summary>
        /// State stays busy during the checks, which makes DownloadAsync refuse to start a new
        /// download meanwhile.
        /// </summary>
        public void Install()
        {
            PosUpdateState snapshot;
            lock (gate)
            {
                if (disposed || state.Busy || state.Ready == null)
                {
                    throw new InvalidOperationException("Download the TELTELIN update first.");
                }
                snapshot = state;
                state = new PosUpdateState(
                    true,
                    "Verifying update before opening the installer...",
                    snapshot.Ready,
                    snapshot.Target);
            }
            try
            {
                // The file is held open with read-only sharing while it is checked and launched,
                // so no other handle can open it for writing in between.
                using (new FileStream(snapshot.Ready, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    UacInstallation.NoReparse(snapshot.Ready);
                    InstalledPos chosen = Current(snapshot.Target);
                    PosInstallerInfo installer = backend.Inspect(snapshot.Ready);
                    PosUpdatePolicy.Validate(chosen, installer);
                    // The version is compared again because the installed copy may have been
                    // updated after the download finished.
                    if (installer.Version <= chosen.Version)
                    {
                        throw new InvalidOperationException(
                            "TELTELIN is already up to date. No update is needed.");
                    }
                    backend.Launch(snapshot.Ready);
                }
                state = new PosUpdateState(
                    false,
                    "TELTELIN installer opened. Confirm the Windows installation prompt. " +
                        "Remote support stays in this helper.",
                    null,
                    null);
            }
            catch (Exception ex)
            {
                // On any failure the prepared installer is deleted and state is cleared, so a new
                // download is needed. The exception is then rethrown so the caller also sees it.
                Delete(snapshot.Ready);
                state = new PosUpdateState(false, ex.Message, null, null);
                throw;
            }
        }

        /// <summary>
        /// Repeated calls do nothing. The first call cancels any running download and deletes the
        /// published installer under the same lock that Download uses to publish.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                lifetime.Cancel();
                Delete(state.Ready);
            }
        }
    }
}
