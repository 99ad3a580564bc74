/*
 * Moves JSON control messages over a WebSocket relay and checks a UAC lease start request.
 * ReadTextAsync joins the fragments of one text message up to a byte limit and decodes them as
 * strict UTF-8, returning null when the peer closes. SendTextAsync serializes a value, caps it at
 * 8192 bytes and sends it as one frame while holding a shared semaphore. UacStart holds the
 * request's fields and builds an Enrollment and an ApprovedSession from them.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport
{
    public static class SocketIO
    {
        public static async Task<string> ReadTextAsync(WebSocket socket, int limit, CancellationToken token)
        {
            var buffer = new byte[4096];
            using (var stream = new System.IO.MemoryStream())
            {
                while (true)
                {
                    var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (received.MessageType == WebSocketMessageType.Close) return null;
                    // The limit covers bytes already buffered plus this fragment, so with a limit
                    // of 8192 a 5000-byte fragment after 4000 buffered bytes throws before
                    // anything is written.
                    if (received.MessageType != WebSocketMessageType.Text || stream.Length + received.Count > limit) throw new System.IO.InvalidDataException("Invalid relay control frame");
                    stream.Write(buffer, 0, received.Count);
                    // This decoder throws on invalid UTF-8 instead of substituting replacement
                    // characters.
                    if (received.EndOfMessage) return new UTF8Encoding(false, true).GetString(stream.ToArray());
                }
            }
        }
        public static async Task SendTextAsync(ClientWebSocket socket, SemaphoreSlim gate, object value, CancellationToken token)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Write(value));
            if (bytes.Length > 8192) throw new System.IO.InvalidDataException("Relay control frame too large");
            // The size is checked before waiting, so an oversized value never holds the gate; the
            // gate keeps sends on this socket one at a time.
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (socket.State != WebSocketState.Open) throw new System.IO.IOException("Relay disconnected");
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
            }
            finally { gate.Release(); }
        }
    }

    public sealed class UacStart
    {
        public string command, nonce, requestId;
        public string deviceId, deviceCredential, productId, sessionId, dataToken;
        public int counterId;
        public bool controlAllowed;
        /// <summary>
        /// The counter name is "C" followed by counterId, so 7 gives "C7".
        /// </summary>
        public Enrollment Enrollment() { return new Enrollment { relayUrl = "wss://www.support-relay.example:2443/", deviceId = deviceId, deviceCredential = deviceCredential, productId = productId, counterName = "C" + counterId, capability = new string('0', 64) }; }
        public ApprovedSession Permission(CancellationToken token) { return new ApprovedSession { sessionId = sessionId, dataToken = dataToken, counterId = counterId, controlAllowed = controlAllowed, cancellation = token }; }
        public void Validate()
        {
            // Enrollment fields are checked first, then the request's own fields.
            Enrollment().Validate();
            // \A and \z anchor the whole string, so requestId must be exactly 32 lowercase hex
            // characters and a trailing newline fails.
            if (command != "start" || !TelteLin.WindowsSupport.Enrollment.Token(nonce) || !TelteLin.WindowsSupport.Enrollment.Token(sessionId) || !TelteLin.WindowsSupport.Enrollment.Token(dataToken) || counterId < 1 ||
                requestId == null || !System.Text.RegularExpressions.Regex.IsMatch(requestId, "\\A[a-f0-9]{32}\\z")) throw new InvalidOperationException("Invalid UAC lease request");
        }
    }
}
