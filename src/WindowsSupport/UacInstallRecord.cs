using System.Collections.Generic;

namespace TelteLin.WindowsSupport
{
    /// <summary>
    /// The record the elevated setup program writes into the install folder. Files maps each
    /// relative path, with forward slashes, to its lowercase SHA-256 at install time.
    /// </summary>
    public sealed class UacInstallRecord
    {
        public string ownerSid, version;
        public Dictionary<string, string> files;
    }
}
