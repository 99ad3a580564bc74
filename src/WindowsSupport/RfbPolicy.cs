/*
 * Relays an RFB 3.8 session one direction at a time, checking each message against a narrow
 * allow-list before handing it to a send delegate. ClientAsync and ServerAsync each run their own
 * read loop. Both start with Version, use Read for exact-length fields and use Copy for bounded
 * payloads that are either forwarded or discarded. Each loop ends only when a read fails, the
 * token is cancelled or a message is rejected. ClientAsync also diverts clipboard messages to
 * callbacks and uses a clipboard-carried command to release keys and buttons.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport
{
public static class RfbPolicy {
    /// <summary>
    /// Fills a new array of exactly length bytes, looping because ReadAsync may return fewer bytes
    /// than asked. A zero-byte read means the stream ended mid-message and raises
    /// EndOfStreamException; a length of 0 returns an empty array without reading.
    /// </summary>
    static async Task<byte[]> Read(Stream source, int length, System.Threading.CancellationToken token)
    {
        var bytes = new byte[length];
        for(var offset = 0; offset < length;)
        {
            var read = await source.ReadAsync(bytes, offset, length - offset, token).ConfigureAwait(false);
            if(read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return bytes;
    }
    /// <summary>
    /// Big-endian unsigned 16-bit value, as RFB sends it; bytes 0x01 0x2C give 300.
    /// </summary>
    static int U16(byte[] b,int offset) => b[offset] * 256 + b[offset+1];
    /// <summary>
    /// Big-endian 32-bit value; shifting the top byte into bit 31 makes it signed, so bytes FF FF
    /// FF 11 give -239, which the encoding checks rely on.
    /// </summary>
    static int I32(byte[] b,int offset) => (b[offset]<<24) | (b[offset+1]<<16) | (b[offset+2]<<8) | b[offset+3];
    /// <summary>
    /// Lengths outside 0 to 128 MiB are rejected first. Data then streams through a reused 64 KiB
    /// buffer, with each chunk forwarded or dropped when send is null. The buffer is refilled after
    /// each awaited send, so send must be done with it before returning.
    /// </summary>
    static async Task Copy(Stream source, Func<byte[], int, Task> send, long length, System.Threading.CancellationToken token)
    {
        if(length < 0 || length > 134217728) throw new InvalidDataException("Invalid RFB length");
        var buffer = new byte[65536];
        while(length > 0)
        {
            var read = await source.ReadAsync(buffer, 0, (int)Math.Min(length, buffer.Length), token).ConfigureAwait(false);
            if(read == 0) throw new EndOfStreamException();
            if(send != null) await send(buffer, read).ConfigureAwait(false);
            length -= read;
        }
    }
    /// <summary>
    /// Only the exact 12-byte RFB 3.8 version string is accepted, and it is forwarded unchanged.
    /// </summary>
    static async Task Version(Stream source, Func<byte[], int, Task> send, System.Threading.CancellationToken token)
    {
        var version = await Read(source, 12, token).ConfigureAwait(false);
        if(Encoding.ASCII.GetString(version) != "RFB 003.008\n") throw new InvalidDataException("Unsupported RFB version");
        await send(version, version.Length).ConfigureAwait(false);
    }
    // Validates the client handshake and forwards only permitted client messages.
    // Held keys and the last pointer state are tracked so that a reset can release them.
    public static async Task ClientAsync(Stream source, Func<byte[], int, Task> send, System.Threading.CancellationToken token, Func<string, string, Task> paste = null, Func<string, string, Task> store = null, Func<long, Task> reset = null, Func<string, byte[], Task> storeImage = null)
    {
        // held stores distinct keysyms; resetBuf stays null until the first pointer event arrives.
        var held = new HashSet<int>();
        byte[] resetBuf = null;
        await Version(source, send, token).ConfigureAwait(false);
        // Only security type 1 (None) is accepted, matching the single type ServerAsync offers.
        var security = await Read(source, 1, token).ConfigureAwait(false);
        if(security[0] != 1) throw new InvalidDataException("Unsupported RFB authentication");
        await send(security, 1).ConfigureAwait(false);
        // The ClientInit shared flag must be 0 or 1.
        var shared = await Read(source, 1, token).ConfigureAwait(false);
        if(shared[0] > 1) throw new InvalidDataException("Invalid RFB initialization");
        await send(shared, 1).ConfigureAwait(false);
        while(true)
        {
            var type = await Read(source, 1, token).ConfigureAwait(false);
            byte[] packet;
            switch(type[0])
            {
                // SetEncodings is rebuilt rather than forwarded, so the engine only sees encodings
                // ServerAsync can parse.
                case 2:
                    packet = await Read(source, 3, token).ConfigureAwait(false);
                    int encodingCount = U16(packet,1);
                    // Capping the count at 256 bounds the following read to 1024 bytes.
                    if(encodingCount > 256) throw new InvalidDataException("Too many RFB encodings");
                    var encodings = await Read(source, encodingCount * 4, token).ConfigureAwait(false);
                    var kept = new List<byte>();
                    for(int i=0;i<encodingCount;i++)
                    {
                        int encoding = I32(encodings, i * 4);
                        // Keep only ZRLE, CopyRect and the cursor, desktop-size, last-rect and pointer-position pseudo-encodings.
                        if(encoding == 16 || encoding == 1 || encoding == -239 || encoding == -223 || encoding == -224 || encoding == -232) for(int b=0;b<4;b++) kept.Add(encodings[i*4+b]);
                    }
                    // Four zero bytes append Raw (encoding 0), which the filter never keeps, so it
                    // appears once. Listing 16, 5 and -239 keeps 16, -239 and 0, so keptCount is 3
                    // and the reply is 16 bytes.
                    kept.AddRange(new byte[4]);
                    int keptCount = kept.Count / 4;
                    var reply = new byte[4 + kept.Count];
                    reply[0] = 2; reply[2] = (byte)(keptCount >> 8); reply[3] = (byte)keptCount;
                    kept.CopyTo(reply, 4);
                    await send(reply, reply.Length).ConfigureAwait(false);
                    continue;
                case 6:
                    // ClientCutText has three padding bytes and then a signed 32-bit length; these
                    // messages are consumed here and never reach send.
                    var clipboardHeader = await Read(source, 7, token).ConfigureAwait(false);
                    int clipboardLength = I32(clipboardHeader, 3);
                    if(clipboardLength < 0 || clipboardLength > RemoteClipboard.WireLimit) throw new InvalidDataException("Clipboard unavailable or exceeds 5 MB");
                    var clipboardPayload = await Read(source, clipboardLength, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // Only payloads of 40 bytes or fewer are checked for the reset command; longer
                    // ones are treated as clipboard data.
                    string action = clipboardLength <= 40 ? Encoding.ASCII.GetString(clipboardPayload) : "";
                    if(action.StartsWith("TELTELIN-RESET/", StringComparison.Ordinal))
                    {
                        // The command must be TELTELIN-RESET/1: plus 1 to 16 digits without a
                        // leading zero. Substring(17) skips that prefix, so TELTELIN-RESET/1:42
                        // gives version 42. Sixteen digits can exceed 2^53−1, hence the explicit
                        // bound, and a malformed command ends the relay instead of being pasted.
                        if(reset == null || !Regex.IsMatch(action, @"\ATELTELIN-RESET/1:[1-9][0-9]{0,15}\z") || !long.TryParse(action.Substring(17), out long version) || version > 9007199254740991L) throw new InvalidDataException("Invalid reset");
                        // Each held key gets a synthetic KeyEvent with down-flag 0 and the keysym
                        // in bytes 4 to 7.
                        foreach(int keycode in held)
                        {
                            var release = new byte[8];
                            release[0] = 4;
                            release[4] = (byte)(keycode >> 24); release[5] = (byte)(keycode >> 16); release[6] = (byte)(keycode >> 8); release[7] = (byte)keycode;
                            await send(release, release.Length).ConfigureAwait(false);
                        }
                        held.Clear();
                        // Zeroing the button mask in the saved pointer event releases pressed
                        // buttons at the last position.
                        if(resetBuf != null) { resetBuf[1] = 0; await send(resetBuf, resetBuf.Length).ConfigureAwait(false); resetBuf = null; }
                        await reset(version).ConfigureAwait(false);
                        continue;
                    }
                    // RemoteClipboard routes what remains: image payloads go to storeImage and
                    // text to store or paste. A missing delegate for the chosen route ends the
                    // relay.
                    string id = RemoteClipboard.RequestId(clipboardPayload);
                    if(RemoteClipboard.IsImage(clipboardPayload)) { if(storeImage == null) throw new InvalidDataException("Clipboard image operation unavailable"); await storeImage(id, RemoteClipboard.DecodeBytes(clipboardPayload)).ConfigureAwait(false); continue; }
                    string text = RemoteClipboard.Decode(clipboardPayload);
                    Func<string, string, Task> operation = RemoteClipboard.IsStore(clipboardPayload) ? store : paste;
                    if(operation == null) throw new InvalidDataException("Clipboard operation unavailable");
                    await operation(id, text).ConfigureAwait(false);
                    continue;
                default:
                    // Body lengths after the type byte are SetPixelFormat 19,
                    // FramebufferUpdateRequest 9, KeyEvent 7 and PointerEvent 5; other types are
                    // refused.
                    if(type[0] == 0) packet = await Read(source, 19, token).ConfigureAwait(false); else if(type[0] == 3) packet = await Read(source, 9, token).ConfigureAwait(false); else if(type[0] == 4) packet = await Read(source, 7, token).ConfigureAwait(false); else if(type[0] == 5) packet = await Read(source, 5, token).ConfigureAwait(false); else throw new InvalidDataException("RFB extension is disabled");
                    if(type[0] == 4)
                    {
                        // packet[0] is the down flag and bytes 1 and 2 are padding.
                        int keysym = I32(packet, 3);
                        if(packet[0] != 0)
                        {
                            // At most 256 distinct keys are tracked. Pressing an already held key
                            // again is allowed, and releasing an unknown key is ignored.
                            if(held.Count >= 256 && !held.Contains(keysym)) throw new InvalidDataException("Too many held keys");
                            held.Add(keysym);
                        }
                        else held.Remove(keysym);
                    }
                    if(type[0] == 5)
                    {
                        // The event is kept as a full PointerEvent (type, button mask, x, y) so
                        // reset can resend it.
                        resetBuf = new byte[6];
                        resetBuf[0] = 5; Array.Copy(packet,0,resetBuf,1,5);
                    }
                    if(type[0] == 0)
                    {
                        // Bits-per-pixel (packet[3]) must be 32 and true-colour (packet[6]) must
                        // be 1, because ServerAsync sizes raw and cursor pixels at 4 bytes.
                        if(packet[3] != 32 || packet[6] != 1) throw new InvalidDataException("Unsupported pixel format");
                    }
                    await send(type, 1).ConfigureAwait(false);
                    await send(packet, packet.Length).ConfigureAwait(false);
                    break;
            }
        }
    }
    // Completes the engine handshake, then forwards framebuffer updates and bells and drops the engine's clipboard messages.
    public static async Task ServerAsync(Stream source, Func<byte[], int, Task> send, System.Threading.CancellationToken token)
    {
        await Version(source, send, token).ConfigureAwait(false);
        var authCount = await Read(source, 1, token).ConfigureAwait(false);
        // The engine must list 1 to 32 security types, and None (1) must be among them.
        if(authCount[0] == 0 || authCount[0] > 32) throw new InvalidDataException("Unsupported engine authentication");
        var methods = await Read(source, authCount[0], token).ConfigureAwait(false);
        if(Array.IndexOf(methods, (byte)1) < 0) throw new InvalidDataException("Unsupported engine authentication");
        // The client is offered only None, whatever else the engine listed; the client's choice
        // comes back through ClientAsync.
        await send(new byte[]{1,1},2).ConfigureAwait(false);
        var result = await Read(source, 4, token).ConfigureAwait(false);
        // A non-zero SecurityResult means the engine refused the session.
        if(I32(result,0) != 0) throw new InvalidDataException("Engine authentication failed");
        await send(result,4).ConfigureAwait(false);
        var server = await Read(source, 24, token).ConfigureAwait(false);
        // ServerInit holds width, height and a 16-byte pixel format with bits-per-pixel at offset
        // 4, then the name length at offset 20. The name follows the 24 bytes.
        var nameLength = I32(server,20);
        if(server[4] != 32 || nameLength < 0 || nameLength > 8192) throw new InvalidDataException("Invalid engine initialization");
        await send(server,24).ConfigureAwait(false);
        await Copy(source, send, nameLength, token).ConfigureAwait(false);
        while(true)
        {
            var type = await Read(source,1,token).ConfigureAwait(false);
            if(type[0] == 3)
            {
                var header = await Read(source,7,token).ConfigureAwait(false);
                // The length is taken as an absolute value in a long, so -2^31 becomes 2^31
                // without overflow and then fails the 16 MiB check.
                long length = I32(header,3); if(length < 0) length = -length;
                if(length > 16777216) throw new InvalidDataException("Oversized clipboard packet");
                await Copy(source,null,length,token).ConfigureAwait(false);
            }
            else if(type[0] == 2) await send(type,1).ConfigureAwait(false);
            else if(type[0] == 0)
            {
                var header = await Read(source,3,token).ConfigureAwait(false);
                await send(type,1).ConfigureAwait(false); await send(header,3).ConfigureAwait(false);
                // The rectangle count is forwarded as received.
                int rectangles = U16(header,1);
                for(int i=0;i<rectangles;i++)
                {
                    var rect = await Read(source,12,token).ConfigureAwait(false);
                    // Each 12-byte header carries x, y, width, height and a signed encoding; each
                    // branch forwards it and sets the payload size, with CopyRect carrying a
                    // 4-byte source position.
                    int encoding = I32(rect,8); long length;
                    // Raw carries width × height × 4 bytes, so a 100 by 50 rectangle carries 20000
                    // bytes.
                    if(encoding == 0) { length = U16(rect,4) * U16(rect,6) * 4L; await send(rect,12).ConfigureAwait(false); }
                    else if(encoding == 1) { length = 4; await send(rect,12).ConfigureAwait(false); }
                    else if(encoding == 16)
                    {
                        // ZRLE has its own 4-byte length of at most 64 MiB. It is forwarded here,
                        // and continue skips the shared copy below.
                        await send(rect,12).ConfigureAwait(false);
                        var headerLength = await Read(source,4,token).ConfigureAwait(false);
                        length = I32(headerLength,0); if(length < 0 || length > 67108864) throw new InvalidDataException("Invalid compressed framebuffer");
                        await send(headerLength,4).ConfigureAwait(false); await Copy(source,send,length,token).ConfigureAwait(false); continue;
                    }
                    else if(encoding == -239) { length = U16(rect,4) * U16(rect,6) * 4L + ((U16(rect,4) + 7) / 8) * U16(rect,6); await send(rect,12).ConfigureAwait(false); }
                    else if(encoding == -223 || encoding == -232 || encoding == -224) { length = 0; await send(rect,12).ConfigureAwait(false); }
                    else throw new InvalidDataException("Unnegotiated framebuffer encoding");
                    // A 10 by 3 cursor carries 10×3×4 = 120 pixel bytes plus a ((10+7)/8)×3 = 6
                    // byte mask, 126 in all. Desktop-size, pointer-position and last-rect carry
                    // nothing.
                    await Copy(source,send,length,token).ConfigureAwait(false);
                    // LastRect ends the update, so no further rectangles from the header count are
                    // read.
                    if(encoding == -224) break;
                }
            }
            else throw new InvalidDataException("Unsupported engine extension");
        }
    }
}
}
