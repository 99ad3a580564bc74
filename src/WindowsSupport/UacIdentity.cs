using System;

namespace TelteLin.WindowsSupport
{
    // Who is on the other end of a pipe: the process, its session and its token user.
    public sealed class UacIdentity
    {
        public int pid, session;
        public string sid;
    }
}
