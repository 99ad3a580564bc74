using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace TelteLin.WindowsSupport
{
    public static class UacPipe
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

        const int MaxMessage = 65536;
        // Strict decoding throws on malformed UTF-8 instead of substituting characters, so a
        // corrupted frame never reaches the JSON reader as different text.
        static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        public static NamedPipeServerStream Create(string name, string sid)
        {
            var security = new PipeSecurity();
            // Protection is on and inherited rules are dropped, so only the expected peer and
            // LocalSystem can open the pipe. The peer gets ReadWrite, which excludes creating
            // further instances of the name.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-18"), PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, MaxMessage, MaxMessage, security);
        }

        public static int ClientId(NamedPipeServerStream pipe)
        {
            uint pid;
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out pid)) throw new Win32Exception();
            return (int) pid;
        }

        public static int ServerId(NamedPipeClientStream pipe)
        {
            uint pid;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)) throw new Win32Exception();
            return (int) pid;
        }

        public static async Task<string> ReadAsync(PipeStream pipe, CancellationToken token)
        {
            var header = new byte[4];
            await Fill(pipe, header, token).ConfigureAwait(false);
            int length = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
            // The length is checked before allocating, so a hostile peer cannot make this side
            // reserve more than one 64 KiB message.
            if (length < 0 || length > MaxMessage) throw new InvalidDataException("Pipe message length is out of range");
            var body = new byte[length];
            await Fill(pipe, body, token).ConfigureAwait(false);
            return Strict.GetString(body);
        }

        public static async Task WriteAsync(PipeStream pipe, object value, CancellationToken token)
        {
            var body = Strict.GetBytes(Json.Write(value));
            if (body.Length > MaxMessage) throw new InvalidDataException("Pipe message length is out of range");
            // Header and body go out in one write, so a concurrent reader never sees a header
            // without its body from a partially failed send.
            var frame = new byte[4 + body.Length];
            frame[0] = (byte) (body.Length >> 24);
            frame[1] = (byte) (body.Length >> 16);
            frame[2] = (byte) (body.Length >> 8);
            frame[3] = (byte) body.Length;
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            await pipe.WriteAsync(frame, 0, frame.Length, token).ConfigureAwait(false);
            await pipe.FlushAsync(token).ConfigureAwait(false);
        }

        static async Task Fill(Stream pipe, byte[] buffer, CancellationToken token)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = await pipe.ReadAsync(buffer, offset, buffer.Length - offset, token).ConfigureAwait(false);
                // A zero read means the peer closed; a frame cut short is an error, not a
                // shorter message.
                if (read == 0) throw new EndOfStreamException("The pipe closed");
                offset += read;
            }
        }
    }
}
