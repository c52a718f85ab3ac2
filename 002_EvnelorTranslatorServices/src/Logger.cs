using log4net;
using log4net.Config;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// The program's log, configured from the log4net section of the application config.
    /// </summary>
    public static class Logger
    {
        public static ILog Log { get; }

        static Logger()
        {
            XmlConfigurator.Configure();
            Log = LogManager.GetLogger("Translator");
        }
    }
}
