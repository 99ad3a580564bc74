using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport {

public sealed class ClipboardSnapshot {
    public string Kind;
    public string Revision;
    public string Text;
    public string Reason;
}

public static class RemoteClipboard {
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
    public const int Limit = 5000000;
    /// <summary>
    /// 6666718 is the largest payload that can carry Limit bytes: 5000000 bytes encode to 1666667 ×
    /// 4 = 6666668 base64 characters, plus the 50-byte header.
    /// </summary>
    public const int WireLimit = 6666718;
    private const string PastePrefix = "TELTELIN-PASTE/1:";
    private const string StorePrefix = "TELTELIN-STORE/1:";
    private const string ImagePrefix = "TELTELIN-IMAGE/1:";
    /// <summary>
    /// Made once per process and put in front of every revision, so a revision from an earlier run
    /// never matches and never reports "unchanged".
    /// </summary>
    private static readonly string Epoch = Guid.NewGuid().ToString("N");
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    /// <summary>
    /// RequestId runs first so that a malformed payload throws InvalidDataException instead of
    /// returning false.
    /// </summary>
    public static bool IsStore(byte[] payload) {
        RequestId(payload);
        return Encoding.ASCII.GetString(payload, 0, 17) == StorePrefix;
    }
    public static bool IsImage(byte[] payload) {
        return payload.Length >= 50 && Encoding.ASCII.GetString(payload, 0, 17) == ImagePrefix;
    }
    /// <summary>
    /// Checks only the first 50 bytes. The 32 characters from offset 17 must be lowercase hex, so
    /// uppercase is rejected.
    /// </summary>
    public static string RequestId(byte[] payload) {
        if (payload == null || payload.Length < 50 || payload.Length > WireLimit) throw new InvalidDataException("Invalid clipboard command size");
        string header = Encoding.ASCII.GetString(payload, 0, 50);
        if (!(header.StartsWith(PastePrefix, StringComparison.Ordinal) || header.StartsWith(StorePrefix, StringComparison.Ordinal) || header.StartsWith(ImagePrefix, StringComparison.Ordinal)) || header[49] != ':') throw new InvalidDataException("Unsupported clipboard command");
        string id = header.Substring(17, 32);
        foreach (char c in id) { if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) throw new InvalidDataException("Invalid clipboard request"); }
        return id;
    }
    public static string Decode(byte[] payload) {
        // Image commands are turned away before their base64 is decoded as text.
        if (payload != null && IsImage(payload)) throw new InvalidDataException("Expected clipboard text");
        // The strict decoder throws on invalid UTF-8 instead of substituting characters. Embedded
        // NULs are rejected as well.
        try { string text = new UTF8Encoding(false, true).GetString(DecodeBytes(payload)); if (text.IndexOf('\0') >= 0) throw new InvalidDataException("Invalid clipboard text"); return text; }
        catch (DecoderFallbackException) { throw new InvalidDataException("Invalid clipboard UTF-8"); }
    }
    internal static byte[] DecodeBytes(byte[] payload) {
        if (payload == null || payload.Length > WireLimit) throw new InvalidDataException("Clipboard exceeds 5 MB");
        // Any byte above 127 is rejected, so the ASCII decoding below cannot silently turn bytes
        // into '?'.
        for (int i = 0; i < payload.Length; i++) if (payload[i] > 127) throw new InvalidDataException("Invalid clipboard command");
        RequestId(payload);
        try {
            string base64 = Encoding.ASCII.GetString(payload, 50, payload.Length - 50);
            var data = Convert.FromBase64String(base64);
            // The round-trip comparison rejects base64 that FromBase64String tolerates but that is
            // not canonical, such as whitespace.
            if (data.Length > Limit || Convert.ToBase64String(data) != base64) throw new InvalidDataException("Invalid clipboard size or encoding");
            return data;
        } catch (FormatException) { throw new InvalidDataException("Invalid clipboard encoding"); }
    }
    private static int PngInt(byte[] data, int offset) { return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]; }
    internal static Bitmap LoadPng(byte[] data) {
        // 33 bytes is the smallest header that can be checked: 8 signature, 4 length, 4 type, 13
        // IHDR data, 4 CRC.
        if (data == null || data.Length < 33 || data.Length > Limit) throw new InvalidDataException("Invalid clipboard PNG size");
        for (int i = 0; i < PngSignature.Length; i++) if (data[i] != PngSignature[i]) throw new InvalidDataException("Invalid clipboard PNG signature");
        int width = PngInt(data, 16), height = PngInt(data, 20);
        // The product is taken in long so sizes like 50000 × 50000 do not overflow. Width or
        // height with the top bit set reads as negative and fails the <= 0 test.
        if (PngInt(data, 8) != 13 || Encoding.ASCII.GetString(data, 12, 4) != "IHDR" || width <= 0 || height <= 0 || (long)width * height > 25000000L) throw new InvalidDataException("Clipboard PNG dimensions are invalid or exceed 25 megapixels");
        try {
            using (var stream = new MemoryStream(data, false))
            using (var decoded = Image.FromStream(stream, false, true)) {
                // The decoded image must be PNG and match the header dimensions that were checked
                // above.
                if (!ImageFormat.Png.Equals(decoded.RawFormat) || decoded.Width != width || decoded.Height != height) throw new InvalidDataException("Invalid clipboard PNG");
                // The copy does not depend on the stream, which is disposed when this block exits.
                return new Bitmap(decoded);
            }
        } catch (ArgumentException) { throw new InvalidDataException("Invalid clipboard PNG"); }
        catch (OutOfMemoryException) { throw new InvalidDataException("Invalid clipboard PNG"); }
    }
    public static Task<string> ReadAsync(CancellationToken token) {
        var result = new TaskCompletionSource<string>();
        // The Windows Forms clipboard needs an STA thread. Making it a background thread keeps it
        // from holding the process open.
        Thread thread = new Thread(() => {
            try {
                token.ThrowIfCancellationRequested();
                if (!UacNative.Unlocked(Process.GetCurrentProcess().SessionId) || !DesktopContext.IsInteractive()) throw new InvalidOperationException("Clipboard requires the unlocked user desktop");
                if (!Clipboard.ContainsText(TextDataFormat.UnicodeText)) throw new InvalidOperationException("Copy plain text on the client first");
                string text = Clipboard.GetText(TextDataFormat.UnicodeText);
                if (new UTF8Encoding(false, true).GetByteCount(text) > Limit || text.IndexOf('\0') >= 0) throw new InvalidDataException("Invalid clipboard text");
                token.ThrowIfCancellationRequested();
                // The desktop is checked again in case it switched while the clipboard was being
                // read.
                if (!DesktopContext.IsInteractive()) throw new InvalidOperationException("Clipboard desktop changed");
                result.SetResult(text);
            } catch (Exception caught) { result.SetException(caught); }
        });
        thread.IsBackground = true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
        return result.Task;
    }
    public static Task<ClipboardSnapshot> ReadSnapshotAsync(string afterRevision, CancellationToken token) {
        var result = new TaskCompletionSource<ClipboardSnapshot>();
        Thread thread = new Thread(() => {
            try {
                Guard(token);
                ClipboardSnapshot snapshot = ReadStableSnapshot(afterRevision, GetClipboardSequenceNumber, delegate {
                    return Clipboard.ContainsText(TextDataFormat.UnicodeText) ? Clipboard.GetText(TextDataFormat.UnicodeText) : null;
                }, token);
                Guard(token);
                result.SetResult(snapshot);
            } catch (Exception caught) { result.SetException(caught); }
        });
        thread.IsBackground = true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
        return result.Task;
    }
    /// <summary>
    /// The revision is Epoch followed by the sequence as 8 hex digits; sequence 255 gives Epoch +
    /// "000000ff". It makes at most 3 attempts, and a read counts only if the sequence did not
    /// change around it.
    /// </summary>
    internal static ClipboardSnapshot ReadStableSnapshot(string afterRevision, Func<uint> sequence, Func<string> read, CancellationToken token) {
        for (int i = 0; i < 3; i++) {
            token.ThrowIfCancellationRequested();
            uint before = sequence();
            string revision = Epoch + before.ToString("x8");
            if (revision == afterRevision) return new ClipboardSnapshot { Kind = "unchanged", Revision = revision };
            string raw = read();
            token.ThrowIfCancellationRequested();
            if (before != sequence()) continue; // changed under us: the read may be torn, retry.
            // Limits are checked only once the read is known to be stable.
            if (raw != null && (new UTF8Encoding(false, true).GetByteCount(raw) > Limit || raw.IndexOf('\0') >= 0)) throw new InvalidDataException("Invalid clipboard text");
            return new ClipboardSnapshot { Kind = string.IsNullOrEmpty(raw) ? "empty" : "text", Revision = revision, Text = string.IsNullOrEmpty(raw) ? null : raw };
        }
        throw new InvalidOperationException("Clipboard is changing; try again");
    }
    private static void Guard(CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if (!UacNative.Unlocked(Process.GetCurrentProcess().SessionId) || !DesktopContext.IsInteractive()) throw new InvalidOperationException("Clipboard requires the unlocked user desktop");
    }
    public static Task PasteAsync(string text, CancellationToken token, string ownerSid = null) { return ApplyTextAsync(text, token, ownerSid, true); }
    public static Task StoreAsync(string text, CancellationToken token, string ownerSid = null) { return ApplyTextAsync(text, token, ownerSid, false); }
    private static Task ApplyTextAsync(string text, CancellationToken token, string ownerSid, bool paste) {
        return ApplyAsync(delegate {
            if (new UTF8Encoding(false, true).GetByteCount(text) > Limit || text.IndexOf('\0') >= 0) throw new InvalidDataException("Invalid clipboard text");
            // An empty string leaves the clipboard as it was and still succeeds. The read-back
            // ignores CRLF versus LF differences, and Ctrl+V is sent only after it matches.
            if (text.Length > 0) { Clipboard.SetText(text, TextDataFormat.UnicodeText); Guard(token); if (Clipboard.GetText(TextDataFormat.UnicodeText).Replace("\r\n", "\n") != text.Replace("\r\n", "\n")) throw new InvalidOperationException("Clipboard write could not be verified"); if (paste) SendKeys.SendWait("^v"); }
        }, token, ownerSid);
    }
    public static Task StoreImageAsync(byte[] data, CancellationToken token, string ownerSid = null) {
        return ApplyAsync(delegate {
            // The PNG is fully validated before the clipboard is touched.
            using (var image = LoadPng(data)) { Guard(token); Clipboard.SetImage(image); Guard(token); if (!Clipboard.ContainsImage()) throw new InvalidOperationException("Clipboard image write could not be verified"); }
        }, token, ownerSid);
    }
    private static Task ApplyAsync(Action apply, CancellationToken token, string ownerSid) {
        var result = new TaskCompletionSource<bool>();
        Thread thread = new Thread(() => {
            try {
                token.ThrowIfCancellationRequested();
                int session = Process.GetCurrentProcess().SessionId;
                if (!UacNative.Unlocked(session) || !DesktopContext.IsInteractive()) throw new InvalidOperationException("Clipboard paste requires the unlocked user desktop");
                // Impersonation happens only when the process runs as SYSTEM; otherwise both
                // resources are null, and using does nothing with null. The impersonation is
                // undone before the identity is disposed.
                using (WindowsIdentity owner = WindowsIdentity.GetCurrent().IsSystem ? UacNative.ClipboardOwner(session, ownerSid) : null)
                using (owner == null ? null : owner.Impersonate()) {
                    token.ThrowIfCancellationRequested(); if (!DesktopContext.IsInteractive()) throw new InvalidOperationException("Clipboard desktop changed"); apply();
                }
                result.SetResult(true);
            } catch (Exception caught) { result.SetException(caught); }
        });
        thread.IsBackground = true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
        return result.Task;
    }
}
}
