/*
 * Provides the shared parts of a per-user Windows helper: a single-instance mutex, a local
 * named-pipe control channel, JSON message types and a child process owned through a job object.
 * The mutex and the pipe take their names from the same string, which is derived from the current
 * user's SID and logon session, so each user session has its own helper and its clients can find
 * it. LocalControl.RunAsync serves one newline-terminated JSON ControlRequest per connection,
 * checks its id, capability and command, passes it to the supplied handler and writes back one
 * ControlResponse. SendAsync is the client side of that exchange.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelteLin.WindowsSupport
{
    /// <summary>
    /// Plain data holder whose public fields carry session details, including a token and a reset
    /// revision number.
    /// </summary>
    public sealed class FileSession
    {
        public string sessionId;
        public string captureId;
        public string token;
        public string companyName;
        public string counterName;
        public string expiresAt;
        public long resetRevision;
        public int idleTimeoutVersion;
    }
    
    /// <summary>
    /// Built once, on first access. It uses the icon associated with the running assembly's file
    /// and falls back to the generic application icon when extraction yields null.
    /// </summary>
    public static class HelperIcon { public static readonly System.Drawing.Icon Image = System.Drawing.Icon.ExtractAssociatedIcon(typeof(HelperIcon).Assembly.Location) ?? System.Drawing.SystemIcons.Application; }
    /// <summary>
    /// Holds a named mutex for single-instance detection. A non-null result from TryAcquire means
    /// this process now owns the name until Dispose.
    /// </summary>
    public sealed class HostMutex : IDisposable
    {
        private Mutex mutex;
        private HostMutex(Mutex value) { mutex = value; }
        public static HostMutex TryAcquire() { return TryAcquire(@"Local\" + LocalControl.PipeName); }
        /// <summary>
        /// Uses a zero timeout, so the call never blocks. A mutex held by another owner yields
        /// null, and the unowned Mutex handle is disposed before returning.
        /// </summary>
        public static HostMutex TryAcquire(string name)
        {
            var created = new Mutex(false, name);
            bool acquired;
            // An AbandonedMutexException still grants ownership, because the previous holder ended
            // without releasing the mutex, so it counts as acquired.
            try { acquired = created.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) { created.Dispose(); return null; }
            return new HostMutex(created);
        }
        /// <summary>
        /// Probes by acquiring the mutex. When that succeeds, the using block releases it at once,
        /// and the method returns false because no other holder exists.
        /// </summary>
        public static bool IsRunning() { using (var candidate = TryAcquire()) return candidate == null; }
        /// <summary>
        /// ReleaseMutex has to run on the thread that acquired the mutex. Nulling the field makes a
        /// second Dispose do nothing.
        /// </summary>
        public void Dispose() { if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; } }
    }

    public sealed class LocalControl
    {
        private readonly string name;
        private readonly Func<string> capability;
        private readonly Func<ControlRequest, ControlResponse> handle;
        /// <summary>
        /// Hashes the user's SID with SHA-256 and keeps the first 24 hex characters (12 bytes) of
        /// the digest, then appends the process's session id. The same user therefore gets a
        /// different name in each session, and the SID itself never appears in the name.
        /// </summary>
        public static string PipeName
        {
            get
            {
                string sid;
                using (var identity = WindowsIdentity.GetCurrent()) sid = identity.User.Value;
                byte[] digest;
    using (var hash = SHA256.Create()) digest = hash.ComputeHash(Encoding.UTF8.GetBytes(sid));
                string principal = BitConverter.ToString(digest).Replace("-", "").Substring(0, 24);
                int session;
                using (var current = Process.GetCurrentProcess()) session = current.SessionId;
                return "TELTELIN.RemoteSupport." + principal + "." + session;
            }
        }
        /// <summary>
        /// The capability callback returns this helper's stored capability token, or null when none
        /// exists. The handle callback produces the response for a request that has passed
        /// validation.
        /// </summary>
        public LocalControl(string name, Func<string> capability, Func<ControlRequest, ControlResponse> handle)
        { this.name = name; this.capability = capability; this.handle = handle; }

        /// <summary>
        /// Serves connections one at a time until the token is cancelled. Each loop iteration
        /// creates a fresh single-instance pipe, serves exactly one request line and one response
        /// line on it, and disposes it.
        /// </summary>
        public async Task RunAsync(CancellationToken token)
        {
            var security = new PipeSecurity();
            // Protects the descriptor from inherited rules and grants full control only to the
            // current user, so the pipe accepts no other principal.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            while (!token.IsCancellationRequested)
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(
                    name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
            {
                // Timeouts and client faults end only the current connection.
                // OperationCanceledException or ObjectDisposedException exits the loop only when
                // the outer token was cancelled; otherwise the loop continues with a new pipe.
                try
                {
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                    using (linked.Token.Register(pipe.Dispose))
                    {
                        // Allows five seconds per connection. On expiry the registration disposes
                        // the pipe, which aborts the blocking ReadLine and the write.
                        linked.CancelAfter(5000);
                        using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true))
                        {
                            // ReadLine is synchronous, so it runs on a pool thread. A disposed
                            // pipe makes it throw instead of hanging.
                            string request = await Task.Run(() => ReadLine(reader)).ConfigureAwait(false);
                            ControlResponse response;
                            ControlRequest message = null;
                            try
                            {
                                message = Json.Read<ControlRequest>(request);
                                // The requestId must have 1 to 128 characters from letters,
                                // digits, underscore and hyphen. Because the pattern uses \A and
                                // \z, a trailing newline fails the match.
                                if (message == null || message.requestId == null || !Regex.IsMatch(message.requestId, @"\A[a-zA-Z0-9_-]{1,128}\z")) throw new InvalidOperationException("Unauthorized");
                                string local = capability();
                                // Before enrollment (no local capability), only "open" is accepted
                                // without a capability. Every other case needs a match through
                                // Match, and that check runs before the command whitelist.
                                if (!(message.command == "open" && local == null) && !Match(message.capability, local)) throw new InvalidOperationException("Unauthorized");
                                // Rejects any command outside this list before the handler runs.
                                if (Array.Exists(new[] { "provision", "status", "enable", "disable", "open", "resume-pos-startup" }, v => v == message.command) == false) throw new InvalidOperationException("Unknown command");
                                response = handle(message);
                            }
                            catch { response = new ControlResponse { success = false, errorCode = "CONTROL_REJECTED" }; }
                            // Echoes the id only when the request parsed. A client receives null
                            // for a message that did not parse, and a rejection of a parsed
                            // message still carries its id.
                            response.requestId = message == null ? null : message.requestId;
                            // Writes UTF-8 without a BOM and ends with "\n", the terminator
                            // ReadLine expects. The leaveOpen arguments let the pipe's own using
                            // block close it.
                            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true, NewLine = "\n" }) await writer.WriteLineAsync(Json.Write(response)).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) { if (token.IsCancellationRequested) break; }
                catch (ObjectDisposedException) { if (token.IsCancellationRequested) break; }
                catch (IOException) { }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
            }
        }
        /// <summary>
        /// Reads one character at a time and stops at '\n' or end of stream, trimming trailing
        /// '\r'. The loop runs 16385 times, so a line can hold at most 16384 characters; a 16385th
        /// non-newline character throws.
        /// </summary>
        public static string ReadLine(TextReader reader)
        {
            var sb = new StringBuilder();
            for (int i = 0; i <= 16384; i++) { int value = reader.Read(); if (value < 0 || value == '\n') return sb.ToString().TrimEnd(new[] { '\r' }); sb.Append((char)value); }
            throw new InvalidOperationException("Control message too large");
        }
        /// <summary>
        /// Both values must be 64 lowercase hex characters. A null or malformed value never
        /// matches, so a null local capability fails here.
        /// </summary>
        private static bool Match(string a, string b)
        {
            if (!Enrollment.Token(a) || !Enrollment.Token(b)) return false;
            // ORs the XOR of all 64 character pairs without exiting early. Any differing position
            // leaves diff nonzero, and the time taken does not depend on where the first
            // difference is.
            int diff = 0; for (int i = 0; i < 64; i++) diff |= (a[i] ^ b[i]);
            return diff == 0;
        }
        /// <summary>
        /// Client for RunAsync. It sends one JSON line and reads one JSON line back, all within a
        /// five-second overall limit.
        /// </summary>
        public static async Task<ControlResponse> SendAsync(string name, ControlRequest request, CancellationToken token)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
            using (linked.Token.Register(pipe.Dispose))
            {
                linked.CancelAfter(5000);
                // Connection is bounded at three seconds, and the linked five-second token also
                // covers the following write and read. Disposing the pipe on cancellation unblocks
                // ReadLine.
                await pipe.ConnectAsync(3000, linked.Token).ConfigureAwait(false);
                using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true, NewLine = "\n" })
                await writer.WriteLineAsync(Json.Write(request)).ConfigureAwait(false);
                using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true))
                {
                    string response = await Task.Run(() => ReadLine(reader)).ConfigureAwait(false);
                    var result = Json.Read<ControlResponse>(response);
                    // The server echoes null when it could not parse the request, so a rejected or
                    // malformed exchange throws here rather than returning.
                    if (result.requestId != request.requestId) throw new InvalidOperationException("Helper response mismatch");
                    return result;
                }
            }
        }
    }
    public static class Json
    {
        public static string Write(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 16384 }.Serialize(value);
        }
        /// <summary>
        /// Rejects null text, and text longer than 16384 characters, before parsing. This matches
        /// both ReadLine's limit and the serializer's MaxJsonLength.
        /// </summary>
        public static T Read<T>(string text)
        {
            if (text == null || text.Length > 16384) throw new InvalidOperationException("Invalid control message");
            return new JavaScriptSerializer { MaxJsonLength = 16384 }.Deserialize<T>(text);
        }
    }
    /// <summary>
    /// Holds enrollment data that arrives as the payload of a request. Validate throws on the first
    /// violation and does not return a result.
    /// </summary>
    public sealed class Enrollment
    {
        public string relayUrl, deviceId, deviceCredential, capability, productId, counterName;
        public void Validate()
        {
            Uri uri;
            // Accepts only an absolute wss URI with the exact host and port shown, a root path and
            // no user info, query or fragment.
            if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out uri) || uri.Scheme != "wss" || uri.Host != "www.support-relay.example" || uri.Port != 2443 || uri.AbsolutePath != "/" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") throw new InvalidOperationException("Untrusted relay endpoint");
            // The three tokens must each pass Token. productId (up to 80 characters) and
            // counterName (up to 40) must not be whitespace-only and must not contain control
            // characters 0x00–0x1F.
            if (!Token(deviceId) || !Token(deviceCredential) || !Token(capability) || string.IsNullOrWhiteSpace(productId) || productId.Length>80 || Regex.IsMatch(productId,"[\\x00-\\x1f]") || string.IsNullOrWhiteSpace(counterName) || counterName.Length>40 || Regex.IsMatch(counterName,"[\\x00-\\x1f]")) throw new InvalidOperationException("Invalid helper enrollment");
        }
        /// <summary>
        /// Exactly 64 lowercase hex characters, so uppercase or surrounding whitespace fails.
        /// </summary>
        public static bool Token(string value) { return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z"); }
    }
    /// <summary>
    /// Defaults to installed and trusted with protocol 1, a fixed version and a disabled message.
    /// The remaining flags start false.
    /// </summary>
    public sealed class HelperStatus
    {
        public bool installed = true, trusted = true, configured, enabled, connected, elevated;
        public int protocol = 1; public string version = "1.3.24", message = "Remote Control disabled";
    }
    /// <summary>
    /// Fields are public so JavaScriptSerializer can set them. payload carries an Enrollment, and
    /// enabled is a flag carried with the request.
    /// </summary>
    public sealed class ControlRequest
    {
        public string requestId, command, capability, posEdition; public Enrollment payload; public bool enabled;
    }
    public sealed class ControlResponse
    {
        public string requestId, errorCode; public bool success; public HelperStatus status;
    }
    /// <summary>
    /// Wraps a started child process together with a job object that owns it. The lock in Dispose
    /// guards teardown.
    /// </summary>
    public sealed class OwnedProcess : ICaptureProcess, IDisposable
    {
        private readonly object gate = new object();
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int type, ref ExtendedLimits info, int length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
        /// <summary>
        /// Mirrors the Win32 JOBOBJECT_BASIC_LIMIT_INFORMATION layout field by field. UIntPtr gives
        /// SIZE_T the correct width on 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits
        {
            public long ProcessTime, JobTime;
            public uint Flags;
            public UIntPtr MinimumWorkingSet, MaximumWorkingSet;
            public uint ActiveProcesses;
            public UIntPtr Affinity;
            public uint Priority, Scheduling;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
        }
        /// <summary>
        /// Mirrors JOBOBJECT_EXTENDED_LIMIT_INFORMATION. Marshal.SizeOf of this struct is the
        /// length passed to SetInformationJobObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public BasicLimits Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
        }
        private IntPtr job;
        private Process child;
        public int Id { get { return child.Id; } }
        /// <summary>
        /// Reports true as soon as any process with this name exists. Only the first Process object
        /// found is examined.
        /// </summary>
        public static bool HasConflict()
        {
            var servers = Process.GetProcessesByName("winvnc");
            foreach (var server in servers)
            {
                server.Dispose(); return true;
            }
            return false;
        }
        /// <summary>
        /// Order matters. The job exists and is configured before the child starts, and the child
        /// is assigned to it right after. The catch disposes the partly built object, killing the
        /// child and closing the job, and then rethrows.
        /// </summary>
        public static OwnedProcess Start(string exe, string args, string directory)
        {
            if (HasConflict()) throw new InvalidOperationException("Another Windows VNC server is running. Stop it before enabling TELTELIN support.");
            var result = new OwnedProcess();
            result.job = CreateJobObject(IntPtr.Zero, null);
            try
            {
                // 0x2000 is JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE. With it, closing the last job
                // handle, including when this process exits, terminates the child.
                var limits = new ExtendedLimits(); limits.Basic.Flags = 0x2000;
                // Information class 9 is JobObjectExtendedLimitInformation, matching the
                // ExtendedLimits struct.
                if (result.job == IntPtr.Zero || !SetInformationJobObject(result.job, 9, ref limits, Marshal.SizeOf(limits))) throw new InvalidOperationException("Cannot protect the helper child process");
                result.child = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory });
                if (!AssignProcessToJobObject(result.job, result.child.Handle)) throw new InvalidOperationException("Cannot own the helper child process");
                return result;
            }
            catch { result.Dispose(); throw; }
        }
        public bool OwnsLoopbackPeer(int sourcePort, int targetPort) { return OwnsLoopbackPeer(Id, sourcePort, targetPort); }
        /// <summary>
        /// Matches only on local port, remote port and owning process id in the IPv4 TCP table. Any
        /// failure or unexpected size returns false.
        /// </summary>
        public static bool OwnsLoopbackPeer(int processId, int sourcePort, int targetPort)
        {
            // The first call passes a null buffer only to learn the required size. Family 2 is
            // AF_INET and class 5 is TCP_TABLE_OWNER_PID_ALL.
            int size = 0; GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0);
            // Caps the buffer at 16 MiB. If the table grows between the two calls, the second call
            // fails and the method returns false.
            if (size <= 0 || size > 16 * 1024 * 1024) return false;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buffer, ref size, false, 2, 5, 0) != 0) return false;
                int count = Marshal.ReadInt32(buffer);
                // Each MIB_TCPROW_OWNER_PID row is 24 bytes and follows a 4-byte count, so a count
                // that the buffer cannot hold is rejected.
                if (count < 0 || count > (size - 4) / 24) return false;
                for (int i = 0; i < count; i++)
                {
                    IntPtr row = IntPtr.Add(buffer, 4 + i * 24);
                    // Within a row, offset 8 is the local port, 16 the remote port and 20 the
                    // owning pid. Ports are stored in network byte order.
                    int local = Port(Marshal.ReadInt32(row, 8)), remote = Port(Marshal.ReadInt32(row, 16));
                    int owner = Marshal.ReadInt32(row, 20);
                    if (local == sourcePort && remote == targetPort && owner == processId) return true;
                }
                return false;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Swaps the two low bytes from network order. For port 8080 (0x1F90), the bytes are 0x1F
        /// then 0x90, giving (0x1F&lt;&lt;8)|0x90 = 8080.
        /// </summary>
        private static int Port(int raw) { byte[] b = BitConverter.GetBytes(raw); return (b[0] << 8) | b[1]; }
        public void Dispose()
        {
            // The lock prevents concurrent shutdown paths from closing the same
            // native handle or double-killing/disposing the child process.
            lock (gate)
            {
                // Closing the job handle first already ends the child through kill-on-close.
                // Zeroing the handle makes repeated calls do nothing.
                if (job != IntPtr.Zero)
            {
                CloseHandle(job); job = IntPtr.Zero;
            }
            if (child != null)
            {
                try
                {
                    // Waits up to three seconds after Kill. InvalidOperationException (no
                    // associated or already exited process) and Win32Exception (kill refused or
                    // already terminating) are ignored, and the Process object is released in
                    // every case.
                    if (!child.HasExited) { child.Kill(); child.WaitForExit(3000); }
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                finally { child.Dispose(); child = null; }
            }
            }
        }
    }
}
