/*
 * Reports two facts about the current process: whether its Windows identity is in the built-in
 * Administrators role, and whether the desktop now receiving user input can be opened and is named
 * "Default".
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace TelteLin.WindowsSupport
{
    public static class DesktopContext
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr desktop);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserObjectInformation(
            IntPtr handle, int index, StringBuilder result, int length, out int needed);

        public static bool IsElevated()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsInteractive()
        {
            var desktop = OpenInputDesktop(0, false, 1);
            // If the input desktop cannot be opened with this access, the process is treated as
            // not interactive.
            if (desktop == IntPtr.Zero) return false;
            try
            {
                var length = 0;
                var name = new StringBuilder(128);
                // The length argument is in bytes, so the 128-character buffer is passed as 256; a
                // failed query or any other desktop name yields false.
                var ok = GetUserObjectInformation(
                    desktop, 2, name, name.Capacity * 2, out length);
                return ok && name.ToString() == "Default";
            }
            finally
            {
                // Closing in finally releases the desktop handle on every return path.
                CloseDesktop(desktop);
            }
        }
    }
}
