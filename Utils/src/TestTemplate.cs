using System;
using System.IO;

namespace Utils
{
    /// <summary>
    /// Base of a test: its messages go to an XML and a text report, written at Dispose into the
    /// "logs" folder under the current directory (named after the test). log_stylesheet.xsl is
    /// placed beside that folder, where the XML report looks for it.
    /// </summary>
    public abstract class TestTemplate : IDisposable
    {
        private const string LOGS_FOLDER = "logs";
        private const string STYLESHEET = "log_stylesheet.xsl";

        private readonly ConcreteLogger _xmlLogger;

        /// <summary>
        /// The configuration file named by the running test.
        /// </summary>
        public static string ConfigurationFileName { get; private set; }

        protected TestTemplate(string testName, string testDescription, string configurationFileName)
        {
            ConfigurationFileName = configurationFileName;
            string logs = Path.Combine(Environment.CurrentDirectory, LOGS_FOLDER);
            _xmlLogger = new ConcreteLogger(testName, false, true, Logger.DebugVerboseModeEnum.NONE, logs);
            ConcreteTextLogger textLogger = new ConcreteTextLogger(testName, logs);
            _xmlLogger.testDescription = testDescription;
            textLogger.testDescription = testDescription;
            Logger.GetInstance().SetStrategy(_xmlLogger, textLogger);
        }

        /// <summary>
        /// The test result, known after Dispose.
        /// </summary>
        public StatusCodes._PT_STATUS Result
        {
            get { return _xmlLogger.Result; }
        }

        public void AddMessage(string msg, Message.Severity severity)
        {
            Logger.GetInstance().LogMessage(msg, severity);
        }

        public void AddColoredMessage(string msg, Logger.MessageColor color, Message.Severity severity)
        {
            Logger.GetInstance().LogColoredMessage(msg, color, severity);
        }

        public abstract void Execute();

        public virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Runs the test's teardown, then writes the reports.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                Logger.GetInstance().Analyze();
                string xsl = Path.Combine(Environment.CurrentDirectory, STYLESHEET);
                string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, STYLESHEET);
                if (!File.Exists(xsl) && File.Exists(shipped))
                {
                    File.Copy(shipped, xsl);
                }
            }
        }
    }
}
