/*
 * Defines what Logger forwards each call to, so one logging call can feed several report formats.
 * An implementation holds the test's title, description, result and display flags and the report
 * path. It takes messages as plain, linked, status-tagged or coloured, or through formatted
 * shortcuts per severity. Analyze comes last and produces the report.
 */
using System;

namespace Utils
{
    /// <summary>
    /// A report format behind Logger: XML (ConcreteLogger), text (ConcreteTextLogger) or none (NullLogger).
    /// </summary>
    public interface ILoggerStrategy
    {
        string testTitle { get; set; }
        string testResult { get; set; }
        string testDescription { get; set; }
        Boolean debugMode { get; set; }
        Logger.DebugVerboseModeEnum debugVerboseMode { get; set; }
        bool debugColorMode { get; set; }
        string displayState { get; set; }
        string fileName { get; }

        void LogMessage(string msg, Message.Severity severity);
        void LogMessage(string msg, Message.Severity severity, string link);
        /// <summary>
        /// errorcode gives a status apart from the one the severity implies.
        /// </summary>
        void LogMessage(string msg, Message.Severity severity, StatusCodes._PT_STATUS errorcode);
        void LogMessage(string msg, Message.Severity severity, StatusCodes._PT_STATUS errorcode, string link);
        void LogColoredMessage(string msg, Logger.MessageColor color, Message.Severity severity);
        void AddFailureMessage(string format, params object[] param);
        void AddExceptionMessage(string format, params object[] param);
        void AddWarningMessage(string format, params object[] param);
        void AddInfoMessage(string format, params object[] param);
        void AddColoredInfoMessage(Logger.MessageColor color, string format, params object[] param);
        /// <summary>
        /// Derives the test result and writes the report.
        /// </summary>
        void Analyze();
    }
}
