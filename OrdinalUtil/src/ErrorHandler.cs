/*
 * Writes header-prefixed error messages to standard error, optionally tracing an exception's
 * source and stack trace, and can end the process with a given exit code after reporting.
 */
using System;

namespace OrdinalUtil
{
    /// <summary>
    /// Encapsulates the error handling.
    /// </summary>
    class ErrorHandler
    {
        private const String ERROR_HEADER = "[Error]";

        public const int EXITCODE_SUCCESS = 0;
        public const int EXITCODE_GENERALERROR = 1;

        /// <summary>
        /// Private so no instance is created, since every member is static.
        /// </summary>
        private ErrorHandler()
        {
        }

        public static void DisplayMsg(String msg)
        {
            DisplayMsg(msg, null);
        }

        public static void DisplayMsg(String msg, Exception ex)
        {
            String display = String.Format("{0} {1}", ERROR_HEADER, msg);
            // Exception details go only to trace listeners; the console gets just the headed
            // message.
            if (ex != null)
            {
                System.Diagnostics.Trace.WriteLine(display);
                System.Diagnostics.Trace.WriteLine(ex.Source);
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
            Console.Error.WriteLine(display);
        }

        public static void DisplayMsgAndExit(String msg, int errorCode)
        {
            DisplayMsgAndExit(msg, errorCode, null);
        }

        public static void DisplayMsgAndExit(String msg, int errorCode, Exception ex)
        {
            DisplayMsg(msg, ex);
            Console.Error.WriteLine(String.Format("{0} Exit with errorcode {1}", ERROR_HEADER, errorCode));
            // Terminates the process, so the caller's following code never runs.
            Environment.Exit(errorCode);
        }
    }

}
