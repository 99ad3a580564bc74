using TelteLin.WindowsSupport;

namespace TelteLin.UacSupport
{
    /// <summary>
    /// What the broker hands a capture agent: the install owner, the session to capture and the
    /// owner's validated start request.
    /// </summary>
    internal sealed class AgentStart
    {
        public string ownerSid;
        public int session;
        public UacStart request;
    }
}
