using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TelteLin.WindowsSupport
{
    // Decides whether the input desktop of a session may be shown to the remote side.
    public static class UacDesktop
    {
        private const uint ReadObjects = 0x0001;
        private const int NameIndex = 2;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")]
        static extern bool CloseDesktop(IntPtr desktop);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder result, int length, out int needed);

        public static UacDesktopState State(int session, string sid)
        {
            if (!UacNative.SessionOwner(session, sid) || !UacNative.Unlocked(session))
                return UacDesktopState.Denied;
            var name = InputDesktop();
            // The UAC prompt runs on the Winlogon secure desktop of the unlocked owner session.
            return Named(name, "Default") || Named(name, "Winlogon")
                ? UacDesktopState.Allowed
                : UacDesktopState.Transition;
        }

        public static bool Allowed(int session, string sid)
        {
            return State(session, sid) == UacDesktopState.Allowed;
        }

        public static UacDesktopState SignInState(int session, string sid)
        {
            // Remote sign-in covers only the sign-in screen, never a signed-in user's desktop.
            if (!UacNative.PreLogonSession(session) || !BootPresence.RemoteSignInAllowed(sid))
                return UacDesktopState.Denied;
            return Named(InputDesktop(), "Winlogon") ? UacDesktopState.Allowed : UacDesktopState.Transition;
        }

        private static string InputDesktop()
        {
            // Null while the input desktop is switching or cannot be read from here.
            var desktop = OpenInputDesktop(0, false, ReadObjects);
            if (desktop == IntPtr.Zero) return null;
            try
            {
                int needed;
                var name = new StringBuilder(128);
                // The length is in bytes, two per character.
                return GetUserObjectInformation(desktop, NameIndex, name, name.Capacity * 2, out needed)
                    ? name.ToString()
                    : null;
            }
            finally { CloseDesktop(desktop); }
        }

        private static bool Named(string name, string expected)
        {
            // Desktop names are case-insensitive in Windows.
            return string.Equals(name, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
