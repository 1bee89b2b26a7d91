/*
 * Collects a test's messages in memory and writes them only when Analyze runs. Every logging
 * overload ends in Add, which gets XML-escaped text, drops Debug messages unless debugMode is set,
 * numbers messages in arrival order and records the time of each error, warning and exception.
 * Analyze picks the result from those counts, creates the directory, then calls the abstract hooks
 * in a fixed order: writer, header, details, table header, one call per message, table footer,
 * close. Subclasses only choose the format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;

namespace Utils
{
    /// <summary>
    /// Keeps the messages of one test run and, at Analyze, derives the result and writes the
    /// report through the subclass hooks. Message text is stored XML-escaped; a coloured message
    /// (in colour mode) is wrapped in a font element.
    /// </summary>
    public abstract class AbstractFormatLogger : ILoggerStrategy
    {
        private const string STYLESHEET = "../log_stylesheet.xsl";

        private readonly List<Message> _messages = new List<Message>();
        /// <summary>
        /// HH:mm:ss times taken from Message; the list counts decide Result.
        /// </summary>
        private readonly List<string> _failuresTimes = new List<string>();
        private readonly List<string> _warningsTimes = new List<string>();
        private readonly List<string> _exceptionsTimes = new List<string>();
        private readonly string _directory;
        private readonly string _name;
        private string _fileName;

        /// <summary>
        /// Passes the title as file name, so the report is named after the test. The debug flags
        /// decide whether Debug messages are kept and whether colours get markup.
        /// </summary>
        protected AbstractFormatLogger(string title, bool debugmode, bool debugcolormode, Logger.DebugVerboseModeEnum debugverbosemode, string directory)
            : this(title, directory, title)
        {
            debugMode = debugmode;
            debugColorMode = debugcolormode;
            debugVerboseMode = debugverbosemode;
        }

        /// <param name="fileName">Report file name without suffix (GetFileNameSuffix is appended).</param>
        protected AbstractFormatLogger(string title, string directory, string fileName)
        {
            testTitle = title;
            testDescription = "";
            // With null or empty, Path.Combine yields a bare file name and Analyze creates no
            // directory.
            _directory = directory ?? "";
            _name = fileName;
        }

        public string testTitle { get; set; }
        public string testResult { get; set; }
        public string testDescription { get; set; }
        public Boolean debugMode { get; set; }
        public Logger.DebugVerboseModeEnum debugVerboseMode { get; set; }
        public bool debugColorMode { get; set; }
        public string displayState { get; set; }

        /// <summary>
        /// directory/name + suffix, where characters not allowed in file names become '_'.
        /// </summary>
        public string fileName
        {
            get
            {
                if (_fileName == null)
                {
                    string name = _name;
                    // Replaces each character the platform forbids in file names with '_'. '/' is
                    // one of them, so a title "A/B" becomes "A_B" and the file stays inside
                    // _directory.
                    foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                    _fileName = Path.Combine(_directory, name + GetFileNameSuffix());
                }
                return _fileName;
            }
        }

        /// <summary>
        /// The test result set by Analyze: FAIL on any failure or exception, else WARNING on any warning.
        /// </summary>
        public StatusCodes._PT_STATUS Result { get; private set; }

        protected int numOfFailures { get { return _failuresTimes.Count; } }
        protected int numOfWarnings { get { return _warningsTimes.Count; } }
        protected int numOfExceptions { get { return _exceptionsTimes.Count; } }

        protected string[] getFailuresTimes() { return _failuresTimes.ToArray(); }
        protected string[] getWarningsTimes() { return _warningsTimes.ToArray(); }
        protected string[] getExceptionsTimes() { return _exceptionsTimes.ToArray(); }

        #region hooks
        /// <summary>
        /// Analyze calls each once, except LogSingleMessage, once per kept message;
        /// GetFileNameSuffix is used only by the fileName getter.
        /// </summary>
        protected abstract void InitializeWriter();
        protected abstract void CreateFileHeader(string xsl_file);
        protected abstract string GetFileNameSuffix();
        protected abstract void WriteTestDetatils();
        protected abstract void LogSingleMessage(Message msg);
        protected abstract void WriteLogTableHeader();
        protected abstract void WriteLogTableFooter();
        protected abstract void ClosePage();
        #endregion

        public void LogMessage(string msg, Message.Severity severity)
        {
            LogMessage(msg, severity, StatusOf(severity), "");
        }

        public void LogMessage(string msg, Message.Severity severity, string link)
        {
            LogMessage(msg, severity, StatusOf(severity), link);
        }

        /// <summary>
        /// The errorcode is stored with the message, but the counts behind Result still follow
        /// severity.
        /// </summary>
        public void LogMessage(string msg, Message.Severity severity, StatusCodes._PT_STATUS errorcode)
        {
            LogMessage(msg, severity, errorcode, "");
        }

        public void LogMessage(string msg, Message.Severity severity, StatusCodes._PT_STATUS errorcode, string link)
        {
            // Escaping makes markup in msg show literally; only LogColoredMessage adds real tags.
            Add(Escape(msg), severity, errorcode, link);
        }

        public void LogColoredMessage(string msg, Logger.MessageColor color, Message.Severity severity)
        {
            string text = Escape(msg);
            if (debugColorMode)
            {
                // The colour is the lower-cased enum name, e.g. LightBlue gives "lightblue".
                text = "<font color=\"" + color.ToString().ToLowerInvariant() + "\">" + text + "</font>";
            }
            Add(text, severity, StatusOf(severity), "");
        }

        public void AddFailureMessage(string format, params object[] param)
        {
            LogMessage(Format(format, param), Message.Severity.Error);
        }

        public void AddExceptionMessage(string format, params object[] param)
        {
            LogMessage(Format(format, param), Message.Severity.Exception);
        }

        public void AddWarningMessage(string format, params object[] param)
        {
            LogMessage(Format(format, param), Message.Severity.Warning);
        }

        public void AddInfoMessage(string format, params object[] param)
        {
            LogMessage(Format(format, param), Message.Severity.Informational);
        }

        public void AddColoredInfoMessage(Logger.MessageColor color, string format, params object[] param)
        {
            LogColoredMessage(Format(format, param), color, Message.Severity.Informational);
        }

        public void Analyze()
        {
            // Failures and exceptions outrank warnings: one error with five warnings gives FAIL, a
            // single warning alone gives WARNING, none gives PASS. Debug and Informational
            // messages never count.
            Result = numOfFailures + numOfExceptions > 0 ? StatusCodes._PT_STATUS.FAIL
                   : numOfWarnings > 0 ? StatusCodes._PT_STATUS.WARNING : StatusCodes._PT_STATUS.PASS;
            testResult = Result.ToString();
            if (_directory.Length > 0)
            {
                Directory.CreateDirectory(_directory);
            }
            InitializeWriter();
            CreateFileHeader(STYLESHEET);
            WriteTestDetatils();
            WriteLogTableHeader();
            foreach (Message m in _messages)
            {
                LogSingleMessage(m);
            }
            WriteLogTableFooter();
            ClosePage();
        }

        /// <summary>
        /// The description as XML text.
        /// </summary>
        protected string TestDescriptionFixString(string description)
        {
            return Escape(description);
        }

        /// <summary>
        /// Plain text of a logged message: tags removed, entities decoded.
        /// </summary>
        protected string RemoveHTMLCode(string text)
        {
            // Strips anything shaped like an opening or closing tag starting with a letter, then
            // decodes entities: "<font color=\"red\">a &amp; b</font>" becomes "a & b". Escaped
            // text holds no raw '<', so only the font tags go.
            return WebUtility.HtmlDecode(Regex.Replace(text, "</?[a-zA-Z].*?>", ""));
        }

        private void Add(string text, Message.Severity severity, StatusCodes._PT_STATUS errorcode, string link)
        {
            // Dropped before numbering, so num stays consecutive over kept messages; debugMode
            // must be set before logging.
            if (severity == Message.Severity.Debug && !debugMode)
            {
                return;
            }
            Message m = new Message(text, severity, errorcode, link, _messages.Count);
            _messages.Add(m);
            if (severity == Message.Severity.Error) _failuresTimes.Add(m.time);
            else if (severity == Message.Severity.Warning) _warningsTimes.Add(m.time);
            else if (severity == Message.Severity.Exception) _exceptionsTimes.Add(m.time);
        }

        private static StatusCodes._PT_STATUS StatusOf(Message.Severity severity)
        {
            switch (severity)
            {
                case Message.Severity.Error:
                case Message.Severity.Exception:
                    return StatusCodes._PT_STATUS.FAIL;
                case Message.Severity.Warning:
                    return StatusCodes._PT_STATUS.WARNING;
                default:
                    return StatusCodes._PT_STATUS.PASS;
            }
        }

        private static string Format(string format, object[] param)
        {
            // Without arguments string.Format is skipped, so text with braces such as "{x}" is
            // logged as is.
            return param == null || param.Length == 0 ? format : string.Format(format, param);
        }

        private static string Escape(string text)
        {
            // Null becomes empty; SecurityElement.Escape turns <, >, &, quote and apostrophe into
            // XML entities.
            return SecurityElement.Escape(text ?? "");
        }
    }
}
