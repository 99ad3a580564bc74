using System.ServiceProcess;
using TelteLin.WindowsSupport;

namespace TelteLin.UacSupport
{
    // TELTELIN-UAC-Service.exe: the broker service and the SYSTEM capture agents it starts.
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--service")
            {
                ServiceBase.Run(new Broker(UacInstallation.Read(true)));
                return 0;
            }
            if (args.Length == 2 && (args[0] == "--agent" || args[0] == "--sign-in-agent"))
            {
                try
                {
                    var record = UacInstallation.Read(true);
                    if (args[0] == "--agent")
                    {
                        return Agent.Run(record, args[1]).GetAwaiter().GetResult();
                    }
                    BootPresence.RunAgent(record, args[1]).GetAwaiter().GetResult();
                    return 0;
                }
                catch
                {
                    // An agent that cannot start or ends in error only reports it through its exit
                    // code; the broker watches the pipe.
                    return 1;
                }
            }
            return 1;
        }
    }
}
