/*
 * Drives RfbPolicy over in-memory RFB byte streams and records everything it forwards through
 * Send, checking both directions of the relay. The client side accepts only protocol 3.8, security
 * None and 32-bit true colour; it rewrites SetEncodings and turns special clipboard text into
 * handler calls. The server side completes the handshake with the engine and drops the engine's
 * clipboard. An EndOfStreamException at the end of input is the normal finish, while
 * InvalidDataException marks a refused message. The last test checks that an approved controlled
 * session writes inputs as enabled in the engine settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class RfbPolicyTests
    {
        static readonly byte[] Version = Encoding.ASCII.GetBytes("RFB 003.008\n");
        /// <summary>
        /// Collects, in order, the bytes RfbPolicy sends onward. Each test starts with a fresh list
        /// because xUnit creates a new instance per test.
        /// </summary>
        readonly List<byte> sent = new List<byte>();

        Task Send(byte[] bytes, int count)
        {
            sent.AddRange(bytes.Take(count));
            return Task.FromResult(0);
        }

        /// <summary>
        /// Concatenates byte arrays and single values: Bytes(6, Be32(1)) gives 6, 0, 0, 0, 1. A
        /// value outside 0..255 throws in Convert.ToByte.
        /// </summary>
        static byte[] Bytes(params object[] parts)
        {
            var all = new List<byte>();
            foreach (var part in parts)
            {
                if (part is byte[] array) all.AddRange(array);
                else all.Add(Convert.ToByte(part));
            }
            return all.ToArray();
        }

        /// <summary>
        /// Big-endian, as RFB uses: Be32(16) gives 0, 0, 0, 16.
        /// </summary>
        static byte[] Be32(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// A client cut-text message: type 6, three padding bytes, a four-byte length, then the
        /// ASCII text.
        /// </summary>
        static byte[] Clipboard(string text)
        {
            var payload = Encoding.ASCII.GetBytes(text);
            return Bytes(6, 0, 0, 0, Be32(payload.Length), payload);
        }

        // Client handshake: version, security type None, shared flag.
        static readonly byte[] ClientStart = Bytes(Version, 1, 1);

        /// <summary>
        /// Runs the client side to completion and returns its exception, or null; the paste and
        /// reset handlers are optional.
        /// </summary>
        async Task<Exception> Client(byte[] input, Func<long, Task> reset = null, Func<string, string, Task> paste = null)
        {
            return await Record.ExceptionAsync(() => RfbPolicy.ClientAsync(new MemoryStream(input), Send, CancellationToken.None, paste, null, reset));
        }

        [Fact]
        public async Task ClientForwardsAllowedInputAndFiltersEncodings()
        {
            var input = Bytes(ClientStart,
                // SetEncodings: Raw(0) is dropped and re-added last; ZRLE(16) and CopyRect(1) are kept, Tight(7) is not.
                2, 0, 0, 4, Be32(7), Be32(16), Be32(0), Be32(1),
                // A pointer event and a key press.
                5, 1, 0, 10, 0, 20,
                4, 1, 0, 0, Be32(0x61));
            var error = await Client(input);
            Assert.IsType<EndOfStreamException>(error);
            // The forwarded SetEncodings has count 3 in the order 16, 1, 0. The pointer and key
            // events pass through byte for byte.
            var expected = Bytes(ClientStart, 2, 0, 0, 3, Be32(16), Be32(1), Be32(0), 5, 1, 0, 10, 0, 20, 4, 1, 0, 0, Be32(0x61));
            Assert.Equal(expected, sent.ToArray());
        }

        [Fact]
        public async Task ClientRefusesWhatTheRelayMayNotSend()
        {
            // Version 3.3 is refused before any security step.
            Assert.IsType<InvalidDataException>(await Client(Bytes(Encoding.ASCII.GetBytes("RFB 003.003\n"))));
            // Choosing security type 2 instead of None is refused.
            Assert.IsType<InvalidDataException>(await Client(Bytes(Version, 2)));
            // Client cut text with no handler, and an unknown message type.
            Assert.IsType<InvalidDataException>(await Client(Bytes(ClientStart, Clipboard("hello"))));
            Assert.IsType<InvalidDataException>(await Client(Bytes(ClientStart, 250)));
            // A pixel format other than 32-bit true colour.
            Assert.IsType<InvalidDataException>(await Client(Bytes(ClientStart, 0, 0, 0, 0, 16, 16, 0, 1, new byte[12])));
        }

        [Fact]
        public async Task ServerCompletesTheEngineHandshakeAndDropsEngineClipboard()
        {
            // ServerInit: width 4, height 3, 32 bits per pixel, depth 24, big-endian flag 0, true
            // colour 1, the remaining twelve pixel-format bytes, then name length 2 for the name
            // "PC" that follows.
            var init = Bytes(0, 4, 0, 3, 32, 24, 0, 1, new byte[12], Be32(2));
            var input = Bytes(Version,
                // Two security types offered, None among them, then success.
                2, 2, 1, Be32(0),
                init, (byte)'P', (byte)'C',
                // Engine cut text, a bell, then one 1x1 raw rectangle.
                3, 0, 0, 0, Be32(3), (byte)'a', (byte)'b', (byte)'c',
                2,
                0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 1, Be32(0), 9, 9, 9, 9);
            var error = await Record.ExceptionAsync(() => RfbPolicy.ServerAsync(new MemoryStream(input), Send, CancellationToken.None));
            Assert.IsType<EndOfStreamException>(error);
            // The engine's cut text is missing from the output, while the bell (2) and the raw 1x1
            // rectangle with its four pixel bytes go through. The leading 1, 1 are the chosen
            // security type and the shared flag.
            var expected = Bytes(Version, 1, 1, Be32(0), init, (byte)'P', (byte)'C', 2,
                0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 1, Be32(0), 9, 9, 9, 9);
            Assert.Equal(expected, sent.ToArray());
        }

        [Fact]
        public async Task ServerRefusesAnEngineWithoutNoneAuthentication()
        {
            // The engine offers a single security type, 2, so only the version reply is sent
            // before refusing.
            var error = await Record.ExceptionAsync(() => RfbPolicy.ServerAsync(new MemoryStream(Bytes(Version, 1, 2)), Send, CancellationToken.None));
            Assert.IsType<InvalidDataException>(error);
            Assert.Equal(Version, sent.ToArray());
        }

        [Fact]
        public async Task ClipboardCommandsReachTheirHandlers()
        {
            // Request ids are 32 lowercase hex characters; the last line shows the uppercase form
            // being rejected.
            var id = "0123456789abcdef0123456789abcdef";
            var pasted = new List<string>();
            var stored = new List<string>();
            var images = new List<byte[]>();
            // Each command is a prefix, the request id and a base64 payload, separated by colons,
            // inside an ordinary cut-text message.
            var input = Bytes(ClientStart,
                Clipboard("TELTELIN-PASTE/1:" + id + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Grüße"))),
                Clipboard("TELTELIN-STORE/1:" + id + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes("kept"))),
                Clipboard("TELTELIN-IMAGE/1:" + id + ":" + Convert.ToBase64String(new byte[] { 137, 80 })));
            // Handlers are passed by position; the null slot is a handler this test does not use.
            var error = await Record.ExceptionAsync(() => RfbPolicy.ClientAsync(new MemoryStream(input), Send, CancellationToken.None,
                (request, text) => { pasted.Add(request + " " + text); return Task.FromResult(0); },
                (request, text) => { stored.Add(text); return Task.FromResult(0); },
                null,
                (request, data) => { images.Add(data); return Task.FromResult(0); }));
            Assert.IsType<EndOfStreamException>(error);
            // The paste handler gets the request id and the UTF-8 decoded text, so non-ASCII
            // characters survive the base64 step.
            Assert.Equal(new[] { id + " Grüße" }, pasted);
            Assert.Equal(new[] { "kept" }, stored);
            Assert.Equal(new byte[] { 137, 80 }, Assert.Single(images));
            // Clipboard commands are consumed here and never reach the engine.
            Assert.Equal(ClientStart, sent.ToArray());
            Assert.Throws<InvalidDataException>(() => RemoteClipboard.RequestId(Encoding.ASCII.GetBytes("TELTELIN-PASTE/1:" + id.ToUpperInvariant() + ":")));
        }

        [Fact]
        public async Task ResetReleasesHeldInputThenReportsTheRevision()
        {
            var resets = new List<long>();
            Func<long, Task> reset = revision => { resets.Add(revision); return Task.FromResult(0); };
            // Key 0x61 is pressed (down flag 1) and a pointer event holds buttons 3 at (10, 20)
            // before the reset command with revision 5.
            var input = Bytes(ClientStart, 4, 1, 0, 0, Be32(0x61), 5, 3, 0, 10, 0, 20, Clipboard("TELTELIN-RESET/1:5"));
            Assert.IsType<EndOfStreamException>(await Client(input, reset));
            Assert.Equal(new long[] { 5 }, resets);
            // Release order is key 0x61 up, then a pointer event with no buttons at the same
            // position, sent last.
            var released = Bytes(4, 0, 0, 0, Be32(0x61), 5, 0, 0, 10, 0, 20);
            Assert.Equal(released, sent.Skip(sent.Count - released.Length).ToArray());
            // Revision 0 is refused, and the reset handler is not called again.
            Assert.IsType<InvalidDataException>(await Client(Bytes(ClientStart, Clipboard("TELTELIN-RESET/1:0")), reset));
            Assert.Equal(new long[] { 5 }, resets);
        }

        [Fact]
        public async Task SignInScreenTakesInputWhenControlWasApproved()
        {
            using (var engine = new TempFolder())
            using (var root = new TempFolder())
            {
                // VncSession gets separate engine and root folders, and its engine settings are
                // written under root.
                var capture = new VncSession(SettingsTests.Valid(), engine.Path, root.Path);
                var permission = new ApprovedSession { sessionId = new string('4', 32), dataToken = new string('5', 64), controlAllowed = true };
                // Mono cannot start the engine; its settings are written just before.
                await Record.ExceptionAsync(() => capture.StartPrivilegedAsync(permission, "S-1-5-18", null, null, CancellationToken.None, true));
                // InputsEnabled=1 follows from controlAllowed being true in the approved session.
                Assert.Contains("InputsEnabled=1", File.ReadAllLines(Path.Combine(root.Path, "engine", "ultravnc.ini")));
            }
        }
    }
}
