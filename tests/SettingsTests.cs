/*
 * Exercises three settings stores. The credential store round-trips an enrollment through a
 * protected file and refuses to save one that fails its checks. The startup switch is toggled and
 * then restored. The auto-accept policy is read back from JSON files. Valid builds the baseline
 * enrollment that each case copies and alters, and Saved writes a policy file into a temporary
 * folder before building the policy over it.
 */
using System;
using System.IO;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Returns a new object on each call, so a test can change one field of its copy and still
        /// compare against the untouched values from another call.
        /// </summary>
        internal static Enrollment Valid()
        {
            return new Enrollment
            {
                relayUrl = "wss://www.support-relay.example:2443/",
                deviceId = new string('1', 64),
                deviceCredential = new string('2', 64),
                capability = new string('3', 64),
                productId = "PRODUCT-1",
                counterName = "Counter 1"
            };
        }

        [Fact]
        public void CredentialStoreKeepsAValidEnrollmentAndRefusesAnInvalidOne()
        {
            using (var folder = new TempFolder())
            {
                var store = new CredentialStore(folder.Path);
                // An empty folder has no enrollment file, so Load yields null rather than
                // throwing.
                Assert.Null(store.Load());
                store.Save(Valid());
                // A second store over the same folder shows the data came from disk, not from
                // state held by the first instance.
                var loaded = new CredentialStore(folder.Path).Load();
                Assert.Equal(Valid().deviceCredential, loaded.deviceCredential);
                Assert.Equal("Counter 1", loaded.counterName);
                // The file holds protected bytes, not the credential in clear.
                Assert.DoesNotContain(Valid().deviceCredential, File.ReadAllText(Path.Combine(folder.Path, "enrollment.dat")));
                var invalid = Valid();
                invalid.relayUrl = "wss://elsewhere.example:2443/";
                // Changing only the relay address makes Save throw, and the refused save leaves
                // the earlier enrollment on disk, as the following Load shows.
                Assert.Throws<InvalidOperationException>(() => store.Save(invalid));
                Assert.Equal("PRODUCT-1", store.Load().productId);
            }
        }

        [Fact]
        public void WindowsStartupTurnsOnAndOff()
        {
            var startup = new WindowsStartup();
            // The machine's current setting is captured so the finally block can put it back
            // whatever the assertions do.
            var before = startup.Enabled;
            try
            {
                startup.SetEnabled(true);
                Assert.True(startup.Enabled);
                Assert.True(WindowsStartup.CanResumeFromPos());
                startup.SetEnabled(false);
                Assert.False(startup.Enabled);
                Assert.False(WindowsStartup.CanResumeFromPos());
            }
            finally
            {
                startup.SetEnabled(before);
            }
        }

        static AutoAcceptPolicy Saved(string json, DateTimeOffset now)
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllText(Path.Combine(folder.Path, "auto-accept.json"), json);
                // The folder is deleted as soon as this returns, yet the tests read Always, Active
                // and Remaining afterwards, so the policy must take the file's contents while
                // being constructed.
                return new AutoAcceptPolicy(folder.Path, () => TimeSpan.Zero, () => now);
            }
        }

        [Fact]
        public void AutoAcceptPolicyReadsSavedChoices()
        {
            var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
            Assert.True(Saved("{\"schema\":3,\"hours\":0,\"enabled\":true}", now).Always);
            Assert.False(Saved("{\"schema\":3,\"hours\":0,\"enabled\":false}", now).Active);
            var timed = "{\"schema\":4,\"hours\":8,\"enabled\":true,\"startedAt\":\"" + now.AddHours(-2).ToString("o")
                + "\",\"expiresAt\":\"" + now.AddHours(6).ToString("o") + "\"}";
            // With expiresAt six hours after now, Remaining is exactly six hours; at now plus
            // seven hours that end has passed.
            Assert.Equal(TimeSpan.FromHours(6), Saved(timed, now).Remaining);
            Assert.False(Saved(timed, now.AddHours(7)).Active);
            // A window that does not span exactly eight hours was not written by the helper.
            Assert.False(Saved(timed.Replace(now.AddHours(6).ToString("o"), now.AddHours(9).ToString("o")), now).Active);
        }
    }
}
