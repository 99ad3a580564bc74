using System;
using System.Threading;

namespace TelteLin.WindowsSupport
{
    /// <summary>
    /// Operations needed to locate, download, inspect and launch point-of-sale updates.
    /// </summary>
    public interface IPosUpdateBackend
    {
        InstalledPos[] FindInstalled();
        PosUpdateResponse Open(Uri uri, CancellationToken token);
        PosInstallerInfo Inspect(string file);
        void Launch(string file);
    }

    public interface ICaptureProcess : IDisposable
    {
        int Id { get; }
        /// <summary>
        /// True when this process owns one end of the loopback connection between the two ports.
        /// </summary>
        bool OwnsLoopbackPeer(int sourcePort, int targetPort);
    }
}
