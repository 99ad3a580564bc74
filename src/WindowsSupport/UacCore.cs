/*
 * Gathers shared declarations: a version label, enums naming choices and states, and two
 * interfaces that put the VNC engine process and POS update handling behind replaceable seams.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TelteLin.WindowsSupport
{
	public static class HelperVersion
	{
		/// <summary>
		/// Because this is a const, the text is compiled into each assembly that reads it, so those
		/// assemblies must be rebuilt when it changes.
		/// </summary>
		public const string Display = "2026-11 version 1.3.24";
	}

	public enum Consent { Decline, ViewOnly, AllowControl }

	// The seam over the VNC engine process.
	public interface ICaptureProcess : IDisposable
	{
		int Id { get; }
		bool OwnsLoopbackPeer(int sourcePort, int targetPort);
	}

	// The seam over finding, reading and launching POS updates.
	public interface IPosUpdateBackend
	{
		InstalledPos[] FindInstalled();
		PosUpdateResponse Open(Uri uri, CancellationToken token);
		PosInstallerInfo Inspect(string file);
		void Launch(string file);
	}

	public enum UacDesktopState { Allowed, Transition, Denied }
}
