using System;

namespace Utils
{
    /// <summary>
    /// One logged message as the report loggers write it.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Message levels. The loggers count Error as a failure, Warning as a warning and
        /// Exception as an exception; Debug is kept only in debug mode.
        /// </summary>
        public enum Severity
        {
            Debug,
            Informational,
            Warning,
            Error,
            Exception
        }

        public string time;
        public string severity;
        public string logMsg;
        public StatusCodes._PT_STATUS errorCode;
        public string link;
        public int num;

        public Message(string logMsg, Severity sev, StatusCodes._PT_STATUS errorCode, string link, int num)
        {
            this.time = DateTime.Now.ToString("HH:mm:ss");
            this.severity = sev.ToString();
            this.logMsg = logMsg;
            this.errorCode = errorCode;
            this.link = link;
            this.num = num;
        }
    }
}
