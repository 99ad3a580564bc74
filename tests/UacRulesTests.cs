/*
 * Tests the UAC support rules in isolation. Installed files are matched against the hashes in an
 * install record. A lease lives on ordered heartbeats within a fixed deadline. A stream guard lets
 * writes through only while the desktop state is Allowed. Pipe messages are length-prefixed JSON
 * with a size limit, and a start request is validated before it produces an enrollment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using TelteLin.UacSupport;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class UacRulesTests
    {
        static readonly string Nonce = new string('a', 64);

        [Fact]
        public void InstalledFileMatchesTheHashItsRecordHolds()
        {
            using (var folder = new TempFolder())
            {
                // The working directory is process-wide, so it is restored in finally, otherwise
                // later tests would resolve relative paths inside a deleted folder.
                var previous = Environment.CurrentDirectory;
                // Mono has no Program Files folder, so Root is relative to the current directory.
                Environment.CurrentDirectory = folder.Path;
                try
                {
                    Directory.CreateDirectory(UacInstallation.Root);
                    var service = Path.Combine(UacInstallation.Root, "TELTELIN-UAC-Service.exe");
                    File.WriteAllText(service, "this build's service");
                    // extra.exe has the same content and a matching hash in the record, so its
                    // rejection can only come from its name.
                    File.WriteAllText(Path.Combine(UacInstallation.Root, "extra.exe"), "this build's service");
                    var hash = UacInstallation.Hash(service);
                    var record = new UacInstallRecord { files = new Dictionary<string, string> { { "TELTELIN-UAC-Service.exe", hash }, { "extra.exe", hash } } };
                    Assert.True(UacInstallation.FileMatches(record, "TELTELIN-UAC-Service.exe"));
                    // A record cannot vouch for a file the release does not name.
                    Assert.False(UacInstallation.FileMatches(record, "extra.exe"));
                    File.AppendAllText(service, ", changed");
                    Assert.False(UacInstallation.FileMatches(record, "TELTELIN-UAC-Service.exe"));
                }
                finally
                {
                    Environment.CurrentDirectory = previous;
                }
            }
        }

        [Fact]
        public void LeaseLivesOnOrderedHeartbeatsUntilApprovalEnds()
        {
            var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
            // The third argument acts as the last beat time, and Alive allows up to 10000 past it,
            // so 11000 passes and 11001 fails. The beat at 9000 moves that limit to 19000.
            var lease = new UacLease(Nonce, now.AddMinutes(5), 1000);
            Assert.True(lease.Alive(now, 11000));
            Assert.False(lease.Alive(now, 11001));
            // A beat is refused for another nonce or for a sequence that skips ahead. Sequence 1
            // is the next one expected, and repeating it after it was accepted is refused.
            Assert.False(lease.Beat(new string('b', 64), 1, 2000));
            Assert.False(lease.Beat(Nonce, 2, 2000));
            Assert.True(lease.Beat(Nonce, 1, 9000));
            Assert.False(lease.Beat(Nonce, 1, 9500));
            Assert.True(lease.Alive(now, 19000));
            // At the five-minute deadline the lease is dead whatever the last beat was.
            Assert.False(lease.Alive(now.AddMinutes(5), 9000));
            // Stop ends the lease for good: no later time and no beat revives it.
            lease.Stop();
            Assert.False(lease.Alive(now, 9000));
            Assert.False(lease.Beat(Nonce, 2, 9000));
        }

        [Fact]
        public async Task StreamGuardReleasesWritesOnlyOnAnAllowedDesktop()
        {
            var state = UacDesktopState.Allowed;
            using (var lifetime = new CancellationTokenSource())
            using (var guard = new UacStreamGuard(() => state, lifetime, 200))
            {
                // With Allowed, WaitAsync completes. After the switch to Transition, the wait ends
                // in cancellation, marks the guard Failed and cancels the lifetime source passed
                // in.
                await guard.WaitAsync(CancellationToken.None);
                state = UacDesktopState.Transition;
                var waiting = guard.WaitAsync(CancellationToken.None);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
                Assert.True(guard.Failed);
                Assert.True(lifetime.IsCancellationRequested);
            }
            using (var lifetime = new CancellationTokenSource())
            using (var guard = new UacStreamGuard(() => UacDesktopState.Denied, lifetime, 5000))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => guard.WaitAsync(CancellationToken.None));
                Assert.True(guard.Failed);
            }
        }

        [Fact]
        public async Task PipeMessagesAreLengthFramedJson()
        {
            using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
            {
                await UacPipe.WriteAsync(server, new { type = "hello", nonce = Nonce }, CancellationToken.None);
                // ReadAsync returns the body text without its length header, and the body has no
                // whitespace and keeps the declared property order.
                Assert.Equal("{\"type\":\"hello\",\"nonce\":\"" + Nonce + "\"}", await UacPipe.ReadAsync(client, CancellationToken.None));
                // A header announcing more than 64 KiB is refused before anything is allocated.
                await server.WriteAsync(new byte[] { 0, 1, 0, 1 }, 0, 4);
                await Assert.ThrowsAsync<InvalidDataException>(() => UacPipe.ReadAsync(client, CancellationToken.None));
                // A header with only one body byte behind it, followed by the writer closing,
                // makes the read fail with end of stream instead of returning a partial message.
                await server.WriteAsync(new byte[] { 0, 0, 0, 9, (byte)'{' }, 0, 5);
                server.Dispose();
                await Assert.ThrowsAsync<EndOfStreamException>(() => UacPipe.ReadAsync(client, CancellationToken.None));
            }
        }

        [Fact]
        public void StartRequestFromTheHelperValidates()
        {
            var start = new UacStart
            {
                command = "start",
                nonce = Nonce,
                requestId = new string('1', 32),
                deviceId = new string('2', 64),
                deviceCredential = new string('3', 64),
                productId = "PRODUCT-1",
                counterId = 4,
                sessionId = new string('5', 64),
                dataToken = new string('6', 64),
                controlAllowed = true
            };
            start.Validate();
            // The request carries no counter name; Enrollment derives it from counterId, giving C
            // followed by 4.
            Assert.Equal("C4", start.Enrollment().counterName);
            // Zero is refused as a counter id.
            start.counterId = 0;
            Assert.Throws<InvalidOperationException>(() => start.Validate());
        }
    }
}
