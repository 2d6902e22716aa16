// Stand-in for Topshelf.Log4Net: sends the host's own messages to log4net.
using log4net;
using Topshelf.HostConfigurators;

namespace Topshelf.Log4Net;

public static class Log4NetConfiguratorExtensions
{
    public static void UseLog4Net(this HostConfigurator configurator)
    {
        configurator.Log = LogManager.GetLogger("Topshelf").Info;
    }
}
