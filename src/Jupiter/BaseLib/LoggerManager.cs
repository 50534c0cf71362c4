using NLog;

namespace Jupiter.BaseLib {
    /// <summary>
    /// Hands out NLog loggers by name; where they write is up to the NLog configuration of the
    /// program that loads the library.
    /// </summary>
    public class LoggerManager {
        public static LoggerManager Instance { get; } = new LoggerManager();

        public Logger GetLogger(string name) {
            return LogManager.GetLogger(name);
        }
    }
}
