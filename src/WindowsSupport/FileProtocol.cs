/*
 * Defines and checks the file-transfer wire format: JSON control messages restricted to a fixed
 * set of types with exact key sets, and binary chunk frames carrying a file id, sequence number
 * and payload. Most checks go through Require, which throws one InvalidOperationException.
 * LeafName and Offer reject doubtful incoming names, while SafeComponent rewrites arbitrary text
 * into a usable name instead. FileProgress then enforces, per offer, that chunks arrive in
 * sequence and never exceed the offered size, and that Finish happens once, at exactly that size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TelteLin.WindowsSupport
{
    // Values are downstream wire DTOs; their public field names are protocol
    // names, not local variable names.
    public sealed class FileOffer
    {
        public string id, name; public long size;
    }

    public sealed class FileChunk
    {
        public string id; public uint sequence; public byte[] bytes;
    }

    public static class FileProtocol
    {
        /// <summary>
        /// Offers and sent files are capped at 1 GiB, and chunk payloads at 64 KiB.
        /// </summary>
        public const long MaxFile = 1024L * 1024 * 1024;
        public const int ChunkSize = 64 * 1024, Window = 4, QueueLimit = 20;
        /// <summary>
        /// Control messages are capped at 8 KiB of UTF-8, both when decoding bytes and when parsing
        /// text.
        /// </summary>
        public const int ControlSize = 8 * 1024;
        public const int IdleMs = 45000;

        /// <summary>
        /// No BOM, and the second argument makes invalid byte sequences throw rather than be
        /// replaced, so malformed input in DecodeText fails.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Matches a reserved device name alone or followed by a dot, ignoring case, e.g. "con" and
        /// "COM1.txt" but not "CONSOLE" or "com0".
        /// </summary>
        static readonly Regex Reserved = new Regex(
            @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Characters Windows forbids in file names, including both path separators and control
        /// characters 0x00 to 0x1F.
        /// </summary>
        static readonly Regex Invalid = new Regex(@"[<>:""/\\|?*\x00-\x1f]");

        public static void Require(bool value)
        {
            if (!value) throw new InvalidOperationException("Invalid file protocol");
        }

        public static string Id(string id)
        {
            // Ids are exactly 32 lowercase hex digits; \z also rejects a trailing newline.
            Require(id != null && Regex.IsMatch(id, @"\A[a-f0-9]{32}\z"));
            return id;
        }

        public static string LeafName(string value)
        {
            // Rejects rather than repairs: empty or dot names, forbidden characters, a trailing
            // dot or space, or a reserved device name. The byte limit applies after NFC
            // normalisation, so 90 two-byte characters (180 bytes) pass and 91 fail.
            Require(!string.IsNullOrEmpty(value) && value != "." && value != ".." &&
                    !Invalid.IsMatch(value) && !Regex.IsMatch(value, @"[. ]$") &&
                    !Reserved.IsMatch(value));
            var normalized = value.Normalize(NormalizationForm.FormC);
            Require(Utf8.GetByteCount(normalized) <= 180);
            return normalized;
        }

        // Sender-controlled metadata may contain path separators, drive markers,
        // NUL/control bytes, or reserved device names. Keep it inert before it
        // becomes diagnostics or an operator-selected leaf name.
        public static string SafeComponent(string value, int maxUnits = 80)
        {
            // Unlike LeafName this never rejects: null becomes empty, forbidden characters become
            // underscores, and trailing dots and spaces are dropped.
            var safe = Invalid.Replace((value ?? "")
                .Normalize(NormalizationForm.FormC), "_").TrimEnd(' ', '.');
            if (safe.Length > maxUnits) safe = safe.Substring(0, maxUnits);
            // Cutting at maxUnits UTF-16 units can split a surrogate pair, so a dangling high
            // surrogate is removed before trimming again.
            if (safe.Length > 0 && char.IsHighSurrogate(safe[safe.Length - 1]))
                safe = safe.Substring(0, safe.Length - 1);
            safe = safe.TrimEnd(' ', '.');
            // An empty result becomes "Unnamed", and a reserved name gets a leading underscore,
            // e.g. "NUL.txt" becomes "_NUL.txt", which can push the length one past maxUnits.
            if (safe.Length == 0) safe = "Unnamed";
            if (Reserved.IsMatch(safe)) safe = "_" + safe;
            if (safe.Length <= maxUnits) return safe;
            // Like the first cut, the clamp must not leave an orphan high surrogate, a dot or a space last.
            safe = safe.Substring(0, char.IsHighSurrogate(safe[maxUnits - 1]) ? maxUnits - 1 : maxUnits);
            return safe.TrimEnd(' ', '.');
        }

        public static FileOffer Offer(FileOffer offer)
        {
            Require(offer != null && offer.size >= 0 && offer.size <= MaxFile);
            // Returns a new validated copy holding the normalised name; the input object is not
            // changed.
            return new FileOffer { id = Id(offer.id), name = LeafName(offer.name), size = offer.size };
        }

        // Reject oversized text before JSON parsing to bound allocations.
        public static Dictionary<string, object> DecodeText(byte[] bytes)
        {
            Require(bytes.Length <= ControlSize);
            return Control(Utf8.GetString(bytes));
        }

        public static long Number(object value, long max)
        {
            // Only boxed int or long pass, so a double or numeric string fails; with max set to
            // uint.MaxValue the range is 0 to 4294967295.
            Require(value is int || value is long);
            var number = Convert.ToInt64(value);
            Require(number >= 0 && number <= max);
            return number;
        }

        public static Dictionary<string, object> Control(string text)
        {
            Require(text != null && Utf8.GetByteCount(text) <= ControlSize);
            var result = Json.Read<Dictionary<string, object>>(text);
            Require(result != null && result.ContainsKey("type") && result["type"] is string);
            var kind = (string)result["type"];
            // show_panel must carry the type key and nothing else, not even an id.
            if (kind == "show_panel") { Require(result.Count == 1); return result; }
            // Each type has an exact key set; the count-and-contains check below fails on extra or
            // missing keys, e.g. an ack with an added name key has 4 keys against 3 expected.
            var expected = new List<string> { "type", "id" };
            if (kind == "offer") expected.AddRange(new[] { "name", "size" });
            else if (kind == "ack") expected.Add("nextSequence");
            else if (kind == "finish") expected.Add("sha256");
            else if (kind == "error") expected.Add("code");
            else Require(kind == "accept" || kind == "complete" || kind == "cancel");
            Require(result.Count == expected.Count && expected.All(result.ContainsKey));
            // A missing or non-string id becomes null through as, which Id rejects.
            Id(result["id"] as string);
            if (kind == "offer")
            {
                var offer = Offer(new FileOffer { id = result["id"] as string,
                    name = result["name"] as string, size = Number(result["size"], MaxFile) });
                // The stored name is replaced with its normalised form so callers read the
                // validated value.
                result["name"] = offer.name;
            }
            // The sequence is only range-checked to fit a uint; the stored value is left as
            // parsed.
            if (kind == "ack") Number(result["nextSequence"], uint.MaxValue);
            if (kind == "finish") Require(result["sha256"] is string &&
                Regex.IsMatch((string)result["sha256"], @"\A[a-f0-9]{64}\z"));
            if (kind == "error") Require(result["code"] is string &&
                Regex.IsMatch((string)result["code"], @"\A[A-Z0-9_]{1,64}\z"));
            return result;
        }

        static uint Read(byte[] bytes, int at)
        {
            // Big-endian 32-bit read at a byte offset, matching the frame layout; Write below is
            // its inverse.
            return (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]);
        }
        static void Write(byte[] bytes, int at, uint value)
        {
            bytes[at] = (byte)(value >> 24);
            bytes[at + 1] = (byte)(value >> 16);
            bytes[at + 2] = (byte)(value >> 8);
            bytes[at + 3] = (byte)value;
        }

        // 16-byte file id + big-endian sequence + length + payload.
        public static byte[] EncodeChunk(string id, uint sequence, byte[] bytes)
        {
            // Empty payloads are rejected, so the smallest frame is 25 bytes.
            Id(id); Require(bytes != null && bytes.Length > 0 && bytes.Length <= ChunkSize);
            var frame = new byte[24 + bytes.Length];
            // Each pair of hex digits in the 32-character id becomes one of the 16 leading bytes.
            for (var i = 0; i < 16; i++) frame[i] = Convert.ToByte(id.Substring(i * 2, 2), 16);
            Write(frame, 16, sequence); Write(frame, 20, (uint)bytes.Length);
            Buffer.BlockCopy(bytes, 0, frame, 24, bytes.Length);
            return frame;
        }

        public static FileChunk DecodeChunk(byte[] frame)
        {
            // The length field at offset 20 must equal the actual payload length, e.g. a 100-byte
            // frame must declare 76.
            Require(frame != null && frame.Length >= 25 && frame.Length <= 24 + ChunkSize &&
                    Read(frame, 20) == frame.Length - 24);
            var payload = new byte[frame.Length - 24];
            Buffer.BlockCopy(frame, 24, payload, 0, payload.Length);
            return new FileChunk
            {
                id = BitConverter.ToString(frame, 0, 16).Replace("-", "").ToLowerInvariant(),
                sequence = Read(frame, 16), bytes = payload
            };
        }
    }

    /// <summary>
    /// Chunk accepts only the expected sequence for this offer's id, adds its length and returns
    /// the next sequence, e.g. 1 after chunk 0. Finish succeeds once, when received bytes equal the
    /// offered size, so a zero-byte offer finishes with no chunks.
    /// </summary>
    public sealed class FileProgress
    {
        public readonly FileOffer Offer;
        public long Bytes { get; private set; }
        public uint NextSequence { get; private set; }
        private bool finished;

        public FileProgress(FileOffer offer) { Offer = FileProtocol.Offer(offer); }

        public uint Chunk(FileChunk chunk)
        {
            FileProtocol.Require(!finished && chunk.id == Offer.id &&
                chunk.sequence == NextSequence && chunk.bytes.Length > 0 &&
                chunk.bytes.Length <= FileProtocol.ChunkSize &&
                Bytes + chunk.bytes.Length <= Offer.size);
            Bytes += chunk.bytes.Length;
            return ++NextSequence;
        }

        public void Finish()
        {
            FileProtocol.Require(!finished && Bytes == Offer.size);
            finished = true;
        }
    }
}
