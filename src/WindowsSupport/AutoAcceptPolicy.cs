/*
 * Tracks whether incoming sessions are auto-accepted, either always or until a deadline, and
 * stores the choice in auto-accept.json under a root directory. Deadlines are measured on a
 * monotonic clock, which by default is a Stopwatch. For the 8-hour mode the wall-clock expiry is
 * also kept, and Remaining uses whichever of the two ends first. The constructor restores a saved
 * Always setting or an 8-hour window that is still running. Select writes the file and arms the
 * policy, while Arm and Cancel change memory only. One lock guards all deadline state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;

namespace TelteLin.WindowsSupport {
    public sealed class AutoAcceptPolicy {
        private readonly string root; private readonly Func<TimeSpan> clock; private readonly Func<DateTimeOffset> utc;
        /// <summary>
        /// A null deadline means off, TimeSpan.MaxValue means always, and any other value is the
        /// monotonic time at which acceptance ends.
        /// </summary>
        private readonly object gate = new object(); private TimeSpan? deadline;
        /// <summary>
        /// savedExpiry is the wall-clock end of an 8-hour window. timedSelected records that the
        /// 8-hour mode was chosen, and it stays true after that window runs out.
        /// </summary>
        private DateTimeOffset? savedExpiry; private bool timedSelected;
        private sealed class Preferences { public int schema=3; public int hours=8; public bool enabled=true; public string startedAt; public string expiresAt; }
        public AutoAcceptPolicy(string root, Func<TimeSpan> clock = null, Func<DateTimeOffset> utc = null) {
            this.root = Path.GetFullPath(root);
            var watch = Stopwatch.StartNew();
            this.clock = clock ?? (() => watch.Elapsed);
            this.utc = utc ?? (() => DateTimeOffset.UtcNow);
            var path = Path.Combine(this.root, "auto-accept.json");
            try {
                if (!File.Exists(path)) return;
                // A file larger than 1024 bytes is ignored, so the policy starts off.
                if (new FileInfo(path).Length > 1024) return;
                var saved = Json.Read<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(path));
                if (saved == null || !saved.TryGetValue("schema", out object schema)
                    || !saved.TryGetValue("hours", out object hours)
                    || !saved.TryGetValue("enabled", out object enabled)
                    || !Object.Equals(enabled, true)) return;
                // A schema-3 file is restored only when its hours are 0 (Always); any other
                // schema-3 content leaves the policy inactive.
                if (Object.Equals(schema,3) && Object.Equals(hours,0)) { Arm(0); return; }
                var now = this.utc();
                // A saved window is trusted only if it spans exactly 8 hours and does not start in
                // the future.
                if (Object.Equals(schema,4) && Object.Equals(hours,8)
                    && saved.TryGetValue("startedAt", out object started)
                    && saved.TryGetValue("expiresAt", out object ending)
                    && DateTimeOffset.TryParse(started as string, out DateTimeOffset savedStart)
                    && DateTimeOffset.TryParse(ending as string, out DateTimeOffset savedEnd)
                    && savedEnd-savedStart==TimeSpan.FromHours(8) && savedStart<=now) {
                    timedSelected = true;
                    // For example, if the saved end is 3h from now, the deadline becomes
                    // clock()+3h. If the window has already passed, only timedSelected is set.
                    if (now<savedEnd) { deadline=this.clock()+(savedEnd-now); savedExpiry=savedEnd; }
                }
            } catch(IOException) { }
            catch(UnauthorizedAccessException) { }
            catch(ArgumentException) { }
            catch(InvalidOperationException) { }
            catch(FormatException) { }
            catch(OverflowException) { }
        }
        /// <summary>
        /// Returns zero when off and MaxValue for Always. Otherwise it caps the monotonic remainder
        /// by the wall-clock remainder: if 5h remain on the clock but 4h by wall time, it returns
        /// 4h and moves the deadline to clock()+4h. Once the result reaches zero, both deadline
        /// fields are cleared.
        /// </summary>
        public TimeSpan Remaining { get { lock(gate){ if(!deadline.HasValue) return TimeSpan.Zero;
            if(deadline.Value==TimeSpan.MaxValue) return TimeSpan.MaxValue;
            TimeSpan value=deadline.Value-clock(); if(savedExpiry.HasValue){ var wall=savedExpiry.Value-utc();
                if(wall<value){ value=wall; deadline=clock()+value; } }
            if(value<=TimeSpan.Zero){deadline=null;savedExpiry=null;return TimeSpan.Zero;}return value; } } }
        public bool Always { get { lock(gate) return deadline==TimeSpan.MaxValue; } }
        /// <summary>
        /// Because Active reads Remaining, checking it can also clear an expired deadline.
        /// </summary>
        public bool Active { get { return Remaining > TimeSpan.Zero; } }
        static void Validate(int hours) {
            if (hours < 0 || hours > 24)
                throw new ArgumentOutOfRangeException("hours", "Choose Always or 1 to 24 hours");
        }
        /// <summary>
        /// Accepts 0 (Always) to 24 hours and clears savedExpiry, so only the monotonic clock
        /// applies. Nothing is saved to the file.
        /// </summary>
        public void Arm(int hours) {
            Validate(hours);
            lock(gate) {
                savedExpiry=null;
                deadline = hours == 0
                    ? TimeSpan.MaxValue
                    : clock() + TimeSpan.FromHours(hours);
            }
        }
        public void Cancel() { lock(gate) { deadline = null; savedExpiry=null; } }
        /// <summary>
        /// Starts a fresh 8-hour window when that mode was chosen but has lapsed. Active and Select
        /// take the same lock again on this thread, which Monitor allows.
        /// </summary>
        internal void ResumeForEnable() {
            lock(gate) { if(timedSelected && !Active) Select(true, 8); }
        }
        public void Select(bool enabled, int hours) {
            // Only Always (0) and 8 hours can be persisted.
            switch(hours) { case 0: case 8: break; default: throw new ArgumentOutOfRangeException("hours"); }
            lock (gate) {
                if (!enabled) { Cancel(); timedSelected = false; }
                var saved = new Preferences { enabled = enabled, hours = hours };
                // Elapsed time is read before the file write, so the deadline counts from the
                // moment of selection.
                var elapsed = clock();
                DateTimeOffset? ending = null;
                if(enabled && hours==8) {
                    var start = utc(); ending = start.AddHours(8);
                    saved.schema=4; saved.startedAt=start.ToString("O"); saved.expiresAt=ending.Value.ToString("O");
                }
                // If Save throws, an enable leaves memory unchanged, while a disable has already
                // cancelled.
                Save(saved);
                if (enabled) {
                    timedSelected = hours == 8;
                    savedExpiry = ending;
                    deadline = hours == 0 ? TimeSpan.MaxValue : elapsed + TimeSpan.FromHours(hours);
                }
            }
        }
        private void Save(Preferences preferences) {
            Directory.CreateDirectory(root);
            // Refuses a root that is a reparse point.
            if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0) throw new IOException("Invalid preference directory");
            // Replaces the directory ACL with a protected one: no inherited rules, and full
            // control only for the current user, inherited by child files and folders.
            var aces = new DirectorySecurity(); aces.SetAccessRuleProtection(true,false);
            aces.AddAccessRule(new FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User,
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(root, aces);
            var path = Path.Combine(root, "auto-accept.json");
            // The new content goes to a random temporary file and then replaces or becomes the
            // target, so the target is swapped whole. The finally block deletes the temporary file
            // if it is still there.
            var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllText(temporary, Json.Write(preferences));
                if(File.Exists(path)) {
                    if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Invalid preference file");
                    File.Replace(temporary, path, null);
                } else File.Move(temporary, path);
            } finally { if(File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
