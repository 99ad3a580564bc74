using System.Diagnostics;
using Microsoft.Win32;

namespace TelteLin.WindowsSupport
{
    // The user's choice to run the helper after Windows login.
    public sealed class WindowsStartup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "TELTELIN Remote Helper";

        public bool Enabled
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    return key != null && key.GetValue(ValueName) != null;
                }
            }
        }

        public void SetEnabled(bool value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (!value)
                {
                    key.DeleteValue(ValueName, false);
                    return;
                }
                // The installed copy is preferred, as Program does, so login starts the verified host.
                var executable = UacInstallation.MatchingHost() ?? Process.GetCurrentProcess().MainModule.FileName;
                key.SetValue(ValueName, "\"" + executable + "\" --startup");
            }
        }

        /// <summary>
        /// A start by the POS resumes remote control only when the user chose to run the helper
        /// after Windows login.
        /// </summary>
        public static bool CanResumeFromPos()
        {
            return new WindowsStartup().Enabled;
        }
    }
}
