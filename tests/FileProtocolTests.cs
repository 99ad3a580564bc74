/*
 * Checks the file-transfer protocol's validation rules. Offer names must be single, safe Windows
 * file names, and control messages must carry exactly the expected keys with the expected types
 * and allowed values. Encoded chunks must decode unchanged and reject tampering, and FileProgress
 * must take chunks in order without going past the offered size.
 */
using System;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class FileProtocolTests
    {
        /// <summary>
        /// A 32-character id, the shape the offers and chunks below use.
        /// </summary>
        static readonly string Id = new string('1', 32);

        [Theory]
        [InlineData("report.pdf", true)]
        [InlineData("CON.txt", false)]
        [InlineData("com1", false)]
        [InlineData("name.", false)]
        [InlineData("a/b", false)]
        [InlineData("..", false)]
        public void OfferNamesMustBeSafeWindowsLeaves(string name, bool accepted)
        {
            // Record.Exception returns null when Offer accepts the name, so acceptance is compared
            // as error == null.
            var error = Record.Exception(() => FileProtocol.Offer(new FileOffer { id = Id, name = name, size = 10 }));
            Assert.Equal(accepted, error == null);
        }

        [Fact]
        public void ControlMessagesNeedTheExactKeySet()
        {
            var offer = FileProtocol.Control("{\"type\":\"offer\",\"id\":\"" + Id + "\",\"name\":\"a.txt\",\"size\":5}");
            Assert.Equal("a.txt", offer["name"]);
            // The extra key "x" alone makes an otherwise valid offer fail; the next line fails
            // only because size is sent as a string.
            Assert.Throws<InvalidOperationException>(() => FileProtocol.Control("{\"type\":\"offer\",\"id\":\"" + Id + "\",\"name\":\"a.txt\",\"size\":5,\"x\":1}"));
            Assert.Throws<InvalidOperationException>(() => FileProtocol.Control("{\"type\":\"offer\",\"id\":\"" + Id + "\",\"name\":\"a.txt\",\"size\":\"5\"}"));
            Assert.Throws<InvalidOperationException>(() => FileProtocol.Control("{\"type\":\"error\",\"id\":\"" + Id + "\",\"code\":\"bad code\"}"));
            Assert.Throws<InvalidOperationException>(() => FileProtocol.Control("{\"type\":\"rename\",\"id\":\"" + Id + "\"}"));
        }

        [Fact]
        public void ChunksRoundTripAndProgressKeepsOrderAndSize()
        {
            var frame = FileProtocol.EncodeChunk(Id, 0, new byte[] { 1, 2, 3 });
            var chunk = FileProtocol.DecodeChunk(frame);
            Assert.Equal(Id, chunk.id);
            Assert.Equal(new byte[] { 1, 2, 3 }, chunk.bytes);
            // Changing a single byte of the encoded frame must make decoding fail.
            frame[23] = 4;
            Assert.Throws<InvalidOperationException>(() => FileProtocol.DecodeChunk(frame));

            var progress = new FileProgress(new FileOffer { id = Id, name = "a.bin", size = 5 });
            Assert.Throws<InvalidOperationException>(() => progress.Finish());
            // The offer size is 5. The 3-byte chunk returns count 1, and replaying sequence 0
            // fails. A 3-byte sequence 1 would reach 6 and fails, while the 2-byte one reaches
            // exactly 5 and returns 2; only then does Finish succeed.
            Assert.Equal(1u, progress.Chunk(chunk));
            Assert.Throws<InvalidOperationException>(() => progress.Chunk(chunk));
            Assert.Throws<InvalidOperationException>(() => progress.Chunk(new FileChunk { id = Id, sequence = 1, bytes = new byte[3] }));
            Assert.Equal(2u, progress.Chunk(new FileChunk { id = Id, sequence = 1, bytes = new byte[2] }));
            progress.Finish();
        }
    }
}
