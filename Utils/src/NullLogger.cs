/*
 * Implements ILoggerStrategy without producing any output: every logging method and Analyze has an
 * empty body. It can stand in wherever a logger is required but no report should be written. Most
 * setters ignore the assigned value and store a fixed one, so reading a property back does not
 * return what was set; only testResult keeps the value it is given.
 */
using System;

namespace Utils
{
	public class NullLogger : Utils.ILoggerStrategy
	{
        private string _testTitle = "";
        private string _testResult = "";
        private string _testDescription = "";
        private bool _debugMode;
        private Logger.DebugVerboseModeEnum _debugVerboseMode = Logger.DebugVerboseModeEnum.NONE;
        private bool _debugColorMode;
        /// <summary>
        /// Starts as null, unlike the string fields above, and becomes "" only once displayState is
        /// assigned.
        /// </summary>
        private string _displayState;
        private string _fileName =  "";

        #region ILoggerStrategy implemantation

        #region variables of the logger that should be known to ILog

        public string testTitle
        {
            get
            {
                return _testTitle;
            }
            set
            {
                // The incoming value is discarded, so the title stays "" whatever is assigned.
                _testTitle = "";
            }
        }
        public string testResult
        {
            set
            {
                _testResult = value;
            }
            get
            {
                return _testResult;
            }
        }
        public string testDescription
        {
            get
            {
                return _testDescription;
            }
            set
            {
                _testDescription = "";
            }
        }
        public Boolean debugMode
        {
            get
            {
                return _debugMode;
            }
            set
            {
                _debugMode = false;
            }
        }
        public Logger.DebugVerboseModeEnum debugVerboseMode
        {
            get
            {
                return _debugVerboseMode;
            }
            set
            {
                // Any assignment, including NONE, switches the mode to ALL, so after a set the
                // getter no longer reports the NONE it starts with.
                _debugVerboseMode = Logger.DebugVerboseModeEnum.ALL;
            }
        }
        public bool debugColorMode
        {
            get
            {
                return _debugColorMode;
            }
            set
            {
                _debugColorMode = false;
            }
        }
        public string displayState
        {
            get
            {
                return _displayState;
            }
            set
            {
                _displayState = "";
            }
        }
        /// <summary>
        /// Read-only and always "", since nothing in the class assigns _fileName.
        /// </summary>
        public string fileName
        {
            get
            {
                return _fileName;
            }
        }
        #endregion

        /// <summary>
        /// Each overload accepts its arguments and returns at once; nothing is formatted, stored or
        /// counted.
        /// </summary>
        public void LogMessage(string msg, Message.Severity severity)
        {

        }

        public void LogMessage(string msg, Message.Severity severity, string link)
        {

        }

        public void LogMessage(string msg, Message.Severity severity, StatusCodes._PT_STATUS errorcode)
        {

        }

        public void LogMessage(string msg, Message.Severity severity, StatusCodes._PT_STATUS errorcode, string link)
        {

        }

        public void LogColoredMessage(string msg, Logger.MessageColor color, Message.Severity severity)
        {

        }

        /// <summary>
        /// The format and params are never passed to string.Format, so a malformed format string
        /// raises nothing here.
        /// </summary>
        public void AddFailureMessage(string format, params object[] param)
        {

        }

        public void AddExceptionMessage(string format, params object[] param)
        {

        }

        public void AddWarningMessage(string format, params object[] param)
        {

        }

        public void AddInfoMessage(string format, params object[] param)
        {

        }
        public void AddColoredInfoMessage(Logger.MessageColor color, string format, params object[] param)
        {

        }
        /// <summary>
        /// Has no body, so calling it before or after any logging call has no effect.
        /// </summary>
        public void Analyze()
        {

        }
        #endregion
    }
}
