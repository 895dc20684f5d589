using log4net;
using log4net.Config;

namespace SelraNia.Common.Logging
{
    public static class Log
    {
        // Configured from the log4net section of the program's configuration file.
        public static readonly ILog ServerLog = Configure();

        static ILog Configure()
        {
            XmlConfigurator.Configure();
            return LogManager.GetLogger("ServerLog");
        }
    }
}
