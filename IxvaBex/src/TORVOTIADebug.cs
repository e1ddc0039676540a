using log4net;

namespace IxvaBex
{
    /// <summary>
    /// The program's log: log4net, configured from the application's config file (a log file).
    /// </summary>
    public static class TORVOTIADebug
    {
        public static readonly ILog Logger = Create();

        static ILog Create()
        {
            log4net.Config.XmlConfigurator.Configure();
            return LogManager.GetLogger(typeof(TORVOTIADebug));
        }

        public static void WriteLine(LogLevelEnum level, string message)
        {
            switch (level)
            {
                case LogLevelEnum.debug:
                    Logger.Debug(message);
                    break;
                case LogLevelEnum.info:
                    Logger.Info(message);
                    break;
                default:
                    Logger.Error(message);
                    break;
            }
        }

        public static void Debug(string message) => Logger.Debug(message);

        public static void Info(string message) => Logger.Info(message);

        public static void Warn(string message) => Logger.Warn(message);

        public static void Error(string message) => Logger.Error(message);
    }
}
