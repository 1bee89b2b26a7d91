/*
 * A single shared instance, reached through GetInstance, fans each logging call out to an array of
 * strategies, so one test can write several reports. It keeps no messages itself: storage,
 * filtering and the final report belong to the strategies. SetStrategy must come before logging,
 * since earlier messages reach only the initial NullLogger.
 */
namespace Utils
{
    /// <summary>
    /// The process-wide logger. It hands every message to its strategies (report formats);
    /// until SetStrategy is called it has a single NullLogger.
    /// </summary>
    public class Logger
    {
        public enum DebugVerboseModeEnum
        {
            NONE,
            ALL
        }

        public enum MessageColor
        {
            Blue,
            LightBlue,
            Cyan,
            LightCyan,
            Green,
            Yellow,
            White,
            Magenta,
            Brown,
            Red
        }

        private static readonly Logger _instance = new Logger();
        /// <summary>
        /// Calls made before SetStrategy still have a target.
        /// </summary>
        private ILoggerStrategy[] _strategies = { new NullLogger() };

        private Logger()
        {
        }

        public static Logger GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Replaces the report formats every message goes to.
        /// </summary>
        public void SetStrategy(params ILoggerStrategy[] strategies)
        {
            // Replaces the whole array: earlier strategies stop receiving messages and keep what
            // they collected. Called with no arguments, the array is empty and messages go
            // nowhere.
            _strategies = strategies;
        }

        public void LogMessage(string msg)
        {
            LogMessage(msg, Message.Severity.Informational);
        }

        public void LogMessage(string msg, Message.Severity severity)
        {
            foreach (ILoggerStrategy s in _strategies) s.LogMessage(msg, severity);
        }

        public void LogColoredMessage(string msg, MessageColor color)
        {
            LogColoredMessage(msg, color, Message.Severity.Informational);
        }

        public void LogColoredMessage(string msg, MessageColor color, Message.Severity severity)
        {
            foreach (ILoggerStrategy s in _strategies) s.LogColoredMessage(msg, color, severity);
        }

        public void AddFailureMessage(string format, params object[] param)
        {
            foreach (ILoggerStrategy s in _strategies) s.AddFailureMessage(format, param);
        }

        public void AddExceptionMessage(string format, params object[] param)
        {
            foreach (ILoggerStrategy s in _strategies) s.AddExceptionMessage(format, param);
        }

        public void AddInfoMessage(string format, params object[] param)
        {
            foreach (ILoggerStrategy s in _strategies) s.AddInfoMessage(format, param);
        }

        public void AddColoredInfoMessage(MessageColor color, string format, params object[] param)
        {
            foreach (ILoggerStrategy s in _strategies) s.AddColoredInfoMessage(color, format, param);
        }

        /// <summary>
        /// Each strategy derives the test result and writes its report.
        /// </summary>
        public void Analyze()
        {
            // Reports are written in the array order given to SetStrategy.
            foreach (ILoggerStrategy s in _strategies) s.Analyze();
        }
    }
}
