/*
 * Provides one static lookup table that code can use to compare a file's computed digest with the
 * value expected for its relative path.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace TelteLin.UacSupport
{
	// Expected SHA-256 hashes of the shipped files, keyed by path relative to the install folder.
	static class ReleaseHashes
	{
		/// <summary>
		/// Lookups use the default case-sensitive comparer, and the engine entries use forward
		/// slashes, so callers must build keys in that same form. The three config entries share
		/// one digest, so those files are expected to be identical.
		/// </summary>
		public static readonly Dictionary<string, string> Files = new Dictionary<string, string>() {
    { "TELTELIN-Remote-Helper.exe", "1efba3a7edbdfe9fd4a3a1ccc05e4454002695522a52a5ec337fd94fef9c1a60" },
    { "TELTELIN-Remote-Helper.exe.config", "101b10e64d19be853f0ee2e94476a70c3e1d9c316a24ecebc753b074d9676db7" },
    { "TELTELIN-UAC-Service.exe", "efcdc8dd03df9920d715eaee6bcd213e2aea7a782acdb0b8ef99dca47d03fa3e" },
    { "TELTELIN-UAC-Service.exe.config", "101b10e64d19be853f0ee2e94476a70c3e1d9c316a24ecebc753b074d9676db7" },
    { "TELTELIN-UAC-Setup.exe.config", "101b10e64d19be853f0ee2e94476a70c3e1d9c316a24ecebc753b074d9676db7" },
    { "engine/winvnc.exe", "9ebd1ec90ba1274d4a183f5bf6588374700052da907fa764a2ae7072e8ae19fe" },
    { "engine/ddengine64.dll", "b131ea39ca40544e6805246057213faa9ed86e49b5b1cac0029bc9532386cb75" },
    { "engine/vnchooks.dll", "8eb6f0f2d25f3d9fa075c311c6ad6f4d18cd4309d497f0d2a0e60b84f1fb19eb" }          };
	}
}
