/*
 * Checks the setup program from outside. The built manifest must hold the hash of the built setup
 * executable, and Verify must reject a package whose files fail their hashes. Valid accepts only
 * four operation flags followed by one 32-character lowercase hex id. ServeAsync must complete a
 * nonce handshake over a named pipe before it acts. Handshake plays the helper's end of that pipe,
 * and each test drives it with its own action delegate and nonce choice, collecting ServeAsync's
 * result in a shared list.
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
    public class SetupTests
    {
        /// <summary>
        /// This is the one id shape that Valid accepts, and IdMustBeThirtyTwoLowercaseHex derives
        /// its failing cases from it.
        /// </summary>
        static readonly string Id = new string('c', 32);

        [Fact]
        public async Task BuiltManifestVouchesForTheBuiltSetup()
        {
            var folder = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
            var manifest = Json.Read<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            // The expected value is a boxed int, so this passes only if Json.Read yields the
            // schema number as an int.
            Assert.Equal(2, manifest["schema"]);
            Assert.Equal("1.3.24", manifest["version"]);
            var files = (Dictionary<string, object>)manifest["files"];
            Assert.Equal(UacInstallation.Hash(Path.Combine(folder, "TELTELIN-UAC-Setup.exe")), files["TELTELIN-UAC-Setup.exe"]);
            // The helper's own check passes; what stops it here is Mono's missing Windows identity,
            // at the step after the package check.
            var error = await Record.ExceptionAsync(() => UacSetupUi.Run(true, () => { }));
            Assert.IsType<NotImplementedException>(error);
        }

        [Fact]
        public void BuiltSetupVerifiesThisBuildsPackage()
        {
            var folder = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
            // The helper, the service and the three configs pass; the check stops at the pinned
            // engine, whose files are not in this repository.
            var error = Assert.Throws<InvalidOperationException>(() => SetupProgram.Verify(folder));
            Assert.Contains("(engine/winvnc.exe)", error.Message);
            using (var package = new TempFolder())
            {
                foreach (var name in new[] { "TELTELIN-Remote-Helper.exe", "TELTELIN-UAC-Service.exe" })
                {
                    File.Copy(Path.Combine(folder, name), Path.Combine(package.Path, name));
                    File.Copy(Path.Combine(folder, name + ".config"), Path.Combine(package.Path, name + ".config"));
                }
                var service = Path.Combine(package.Path, "TELTELIN-UAC-Service.exe");
                var bytes = File.ReadAllBytes(service);
                // Flipping the lowest bit of one middle byte keeps the length but changes the
                // hash, so Verify now names the service instead of getting as far as the engine.
                bytes[bytes.Length / 2] ^= 1;
                File.WriteAllBytes(service, bytes);
                error = Assert.Throws<InvalidOperationException>(() => SetupProgram.Verify(package.Path));
                Assert.Contains("(TELTELIN-UAC-Service.exe)", error.Message);
            }
        }

        [Theory]
        [InlineData("--install", true)]
        [InlineData("--remove", true)]
        [InlineData("--enable-remote-sign-in", true)]
        [InlineData("--disable-remote-sign-in", true)]
        [InlineData("--uninstall", false)]
        public void OperationMustBeKnown(string operation, bool valid)
        {
            Assert.Equal(valid, SetupProgram.Valid(new[] { operation, Id }));
        }

        [Fact]
        public void IdMustBeThirtyTwoLowercaseHex()
        {
            Assert.False(SetupProgram.Valid(new[] { "--install", Id.ToUpperInvariant() }));
            Assert.False(SetupProgram.Valid(new[] { "--install", Id + "0" }));
            // Valid also requires exactly two arguments: a third one is rejected, and so is a
            // missing id.
            Assert.False(SetupProgram.Valid(new[] { "--install", Id, "extra" }));
            Assert.False(SetupProgram.Valid(new[] { "--install" }));
        }

        // Plays the helper's side of the handshake, as UacSetupUi.Run does.
        static async Task<Dictionary<string, object>> Handshake(string operation, Action<string, string> act, bool echoNonce, List<bool> served)
        {
            // A new GUID in the name gives each handshake its own pipe, so the repeated calls in
            // one test cannot collide.
            var name = "teltelin-setup-" + Guid.NewGuid().ToString("N");
            using (var helper = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var setup = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // The wait starts before Connect, so the server is already listening during the
                // client's five-second connect attempt.
                var waiting = helper.WaitForConnectionAsync();
                setup.Connect(5000);
                await waiting;
                // ServeAsync is not awaited yet, because it waits for the helper's reply on this
                // same pipe, and that reply is only written further down.
                var serving = SetupProgram.ServeAsync(setup, operation, "S-1-5-21-1-2-3-1001", act, CancellationToken.None);
                var ready = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(helper, CancellationToken.None));
                Assert.Equal("setup_ready", ready["type"]);
                Assert.Equal(operation, ready["operation"]);
                var nonce = (string)ready["nonce"];
                Assert.True(Enrollment.Token(nonce));
                // With echoNonce false, the helper answers with a different 64-character string,
                // and ServeAsync must return false without calling act.
                await UacPipe.WriteAsync(helper, new { operation = "owner", nonce = echoNonce ? nonce : new string('0', 64) }, CancellationToken.None);
                served.Add(await serving);
                // After a rejected nonce the setup side sends nothing more, so null is returned
                // instead of attempting a read.
                return echoNonce ? Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(helper, CancellationToken.None)) : null;
            }
        }

        [Fact]
        public async Task HandshakeActsForTheOwnerAndReportsTheOutcome()
        {
            var served = new List<bool>();
            var acted = new List<string>();
            var complete = await Handshake("--enable-remote-sign-in", (operation, owner) => acted.Add(operation + " " + owner), true, served);
            Assert.Equal("complete", complete["type"]);
            Assert.Equal(true, complete["success"]);
            Assert.Equal(new[] { "--enable-remote-sign-in S-1-5-21-1-2-3-1001" }, acted);

            // For --remove the final message is close rather than complete, even though act
            // returned normally.
            var closed = await Handshake("--remove", (operation, owner) => { }, true, served);
            Assert.Equal("close", closed["type"]);

            // An exception thrown by act becomes a reply with success false and the exception's
            // text, and ServeAsync returns false, as the third entry of served shows.
            var failed = await Handshake("--install", (operation, owner) => { throw new InvalidOperationException("Service busy"); }, true, served);
            Assert.Equal(false, failed["success"]);
            Assert.Equal("Service busy", failed["message"]);
            Assert.Equal(new[] { true, true, false }, served);
        }

        [Fact]
        public async Task WrongNonceChangesNothing()
        {
            var served = new List<bool>();
            var acted = false;
            await Handshake("--install", (operation, owner) => acted = true, false, served);
            Assert.False(acted);
            Assert.Equal(new[] { false }, served);
        }
    }
}
