namespace TelteLin.WindowsSupport
{
    /// <summary>
    /// Numeric values are explicit so stored or transmitted values stay stable.
    /// </summary>
    public enum Consent { Decline = 0, ViewOnly = 1, AllowControl = 2 }

    public enum UacDesktopState
    {
        Allowed = 0,
        /// <summary>
        /// A state between allowed and denied.
        /// </summary>
        Transition = 1,
        Denied = 2
    }

    public static class HelperVersion
    {
        public const string Display = "2026-11 version 1.3.24";
    }
}
