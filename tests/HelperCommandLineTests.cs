/*
 * Runs the built helper executable under mono as a child process, writing stdin and capturing
 * stdout, with HOME pointed at a temporary folder. The tests check its status reply without
 * enrollment and the handler command it registers. Run is shared by the first two tests, while the
 * third calls ControllerLaunch directly to check the control-folder link format.
 */
using System.Diagnostics;
using System.IO;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class HelperCommandLineTests
    {
        static string Run(string arguments, string input, string home, out int exitCode)
        {
            // The helper executable is expected next to the test assembly.
            var helper = Path.Combine(Path.GetDirectoryName(typeof(HelperCommandLineTests).Assembly.Location), "TELTELIN-Remote-Helper.exe");
            var start = new ProcessStartInfo("mono", "\"" + helper + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // A fresh data folder keeps the run away from any saved enrollment of this machine.
            start.EnvironmentVariables["XDG_DATA_HOME"] = home;
            start.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(start))
            {
                // Closing stdin after writing signals end of input, so a helper that reads until
                // end does not wait forever.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Output is read to the end before waiting. A child that filled the stdout pipe
                // would otherwise block, and the 60-second wait would expire.
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Fact]
        public void StatusWithoutEnrollmentAnswersNotConfigured()
        {
            using (var home = new TempFolder())
            {
                int exitCode;
                // Success together with errorCode NOT_CONFIGURED is the expected reply for a
                // machine with no enrollment, not a failure.
                var response = Json.Read<ControlResponse>(Run("--command status", "{}\n", home.Path, out exitCode).Trim());
                Assert.Equal(0, exitCode);
                Assert.True(response.success);
                Assert.Equal("NOT_CONFIGURED", response.errorCode);
                Assert.False(response.status.configured);
            }
        }

        [Fact]
        public void RegisterControlFolderWritesTheHandlerCommand()
        {
            using (var home = new TempFolder())
            {
                int exitCode;
                Run("--register-control-folder", "", home.Path, out exitCode);
                Assert.Equal(0, exitCode);
                // Mono keeps HKCU as files under the home folder.
                var command = File.ReadAllText(Path.Combine(home.Path, ".mono", "registry", "CurrentUser", "software",
                    "classes", "teltelin-remote-folder", "shell", "open", "command", "values.xml"));
                // The file is XML, so the quotes around %1 appear escaped as &quot;.
                Assert.Contains("--control-folder &quot;%1&quot;", command);
            }
        }

        [Fact]
        public void ControlFolderLinkOfTheRegisteredSchemeIsAccepted()
        {
            var session = new string('a', 64);
            var ticket = new string('b', 64);
            // Session and ticket are 64-character values, and the link must use the registered
            // scheme; the next line shows another scheme being refused.
            var launch = ControllerLaunch.Parse("teltelin-remote-folder://open?session=" + session + "&ticket=" + ticket);
            Assert.Equal(session, launch.SessionId);
            Assert.Equal(ticket, launch.Ticket);
            Assert.Throws<System.ArgumentException>(() => ControllerLaunch.Parse("other-remote-folder://open?session=" + session + "&ticket=" + ticket));
            // A trailing newline makes the whole link invalid rather than being trimmed.
            Assert.Throws<System.ArgumentException>(() => ControllerLaunch.Parse("teltelin-remote-folder://open?session=" + session + "&ticket=" + ticket + "\n"));
        }
    }
}
