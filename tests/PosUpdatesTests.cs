/*
 * Exercises PosUpdates against an in-memory backend. A newer signed installer is downloaded and
 * launched, and a download that is not newer starts a one-minute cooldown driven by an injected
 * clock. Unsigned, wrong-edition, short or zero-length downloads are discarded with no file left
 * behind. Each test uses a temporary folder that holds the fake pos.exe and, in the later tests,
 * the update files too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class PosUpdatesTests
    {
        // The test's own backend: one installed edition and a download it serves from memory.
        sealed class Backend : IPosUpdateBackend
        {
            /// <summary>
            /// The installed edition is teltelin7 at 17.1. The default installer reports 17.2 with
            /// a valid signature, so an update is normally warranted.
            /// </summary>
            public readonly InstalledPos Installed;
            public byte[] Body = { 1, 2, 3, 4 };
            /// <summary>
            /// Advertised content length, which can differ from Body to simulate an interrupted or
            /// invalid download.
            /// </summary>
            public long Length = 4;
            public PosInstallerInfo Installer = new PosInstallerInfo("TELTELIN SYSTEM", new Version(17, 2), true);
            public readonly List<string> Launched = new List<string>();
            /// <summary>
            /// Counts Open calls so the cooldown test can tell whether a download actually
            /// happened.
            /// </summary>
            public int Downloads;

            public Backend(string folder)
            {
                var executable = Path.Combine(folder, "pos.exe");
                File.WriteAllText(executable, "");
                Installed = new InstalledPos("teltelin7", executable, new Version(17, 1));
            }

            public InstalledPos[] FindInstalled() { return new[] { Installed }; }

            public PosUpdateResponse Open(Uri uri, CancellationToken token)
            {
                Downloads++;
                Assert.Equal("https", uri.Scheme);
                return new PosUpdateResponse(new MemoryStream(Body), Length);
            }

            public PosInstallerInfo Inspect(string file) { return Installer; }

            public void Launch(string file) { Launched.Add(file); }
        }

        static PosUpdateState Download(PosUpdates updates, Backend backend)
        {
            // Blocks on the async download and then reads State, so each assertion sees the state
            // after the attempt finished.
            updates.DownloadAsync(backend.Installed).Wait();
            return updates.State;
        }

        [Fact]
        public void NewerSignedInstallerIsDownloadedThenLaunched()
        {
            using (var folder = new TempFolder())
            {
                var backend = new Backend(folder.Path);
                using (var updates = new PosUpdates(Path.Combine(folder.Path, "updates"), backend))
                {
                    var state = Download(updates, backend);
                    Assert.False(state.Busy);
                    Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(state.Ready));
                    // Install passes the ready path to Launch and then clears Ready.
                    updates.Install();
                    Assert.Equal(new[] { state.Ready }, backend.Launched);
                    Assert.Null(updates.State.Ready);
                }
            }
        }

        [Fact]
        public void CurrentVersionStartsAOneMinuteCooldown()
        {
            using (var folder = new TempFolder())
            {
                var backend = new Backend(folder.Path) { Installer = new PosInstallerInfo("TELTELIN SYSTEM", new Version(17, 1), true) };
                long now = 0;
                // The clock is injected as a millisecond count; the 60000 below is the one minute.
                using (var updates = new PosUpdates(folder.Path, backend, () => now))
                {
                    Assert.Contains("No update is needed", Download(updates, backend).Message);
                    // The second attempt falls inside the cooldown and never calls Open, so
                    // Downloads stays at 1.
                    Assert.Contains("try again after one minute", Download(updates, backend).Message);
                    Assert.Equal(1, backend.Downloads);
                    now = 60000;
                    // At exactly 60000 the cooldown is over and Open is called again.
                    Download(updates, backend);
                    Assert.Equal(2, backend.Downloads);
                }
            }
        }

        [Fact]
        public void UnverifiedWrongOrIncompleteDownloadsAreDiscarded()
        {
            using (var folder = new TempFolder())
            {
                var backend = new Backend(folder.Path) { Installer = new PosInstallerInfo("TELTELIN SYSTEM", new Version(18, 0), false) };
                // Here the update folder is the test folder itself, which lets the final file
                // listing catch any leftover download.
                using (var updates = new PosUpdates(folder.Path, backend))
                {
                    Assert.Contains("could not be verified", Download(updates, backend).Message);
                    backend.Installer = new PosInstallerInfo("TELTELIN-FB SYSTEM", new Version(18, 0), true);
                    Assert.Contains("different TELTELIN edition", Download(updates, backend).Message);
                    backend.Installer = new PosInstallerInfo("TELTELIN SYSTEM", new Version(18, 0), true);
                    // Advertising 10 bytes while serving only 4 makes the download end early.
                    backend.Length = 10;
                    Assert.Contains("interrupted", Download(updates, backend).Message);
                    // A zero advertised length is rejected before the installer is used.
                    backend.Length = 0;
                    Assert.Contains("size is invalid", Download(updates, backend).Message);
                    Assert.Null(updates.State.Ready);
                    // Only the installed POS itself is left: no partial or rejected installer.
                    Assert.Equal(new[] { "pos.exe" }, Array.ConvertAll(Directory.GetFiles(folder.Path), Path.GetFileName));
                    // With nothing ready, Install throws instead of launching.
                    Assert.Throws<InvalidOperationException>(() => updates.Install());
                }
            }
        }
    }
}
