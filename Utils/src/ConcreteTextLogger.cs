using System;
using System.IO;

namespace Utils
{
	//class which creates and holds a text report file.
	public class ConcreteTextLogger :Utils.AbstractFormatLogger
	{
        #region logs names
        private const string M_MESSAGE = "Message";
        private const string M_WARNING = "Warning";
        private const string M_FAILURE = "Failure";
        private const string M_EXCEPTION = "Exception";
        #endregion

        private const string DEF_WORKING_FOLDER = "./";

        //System constants
        private const string TEST_RESULTS = "TEST RESULTS:";
        private const string TOTAL_FAILURES = "TOTAL FAILURES:";
        private const string TOTAL_WARNINGS = "TOTAL WARNINGS:";
        private const string TOTAL_EXCEPTIONS = "TOTAL EXCEPTIONS:";
        private const string TIMES_FAILURES = "TIMES OF FAILURES:";
        private const string TIMES_WARNINGS = "TIMES OF WARNINGS:";
        private const string TIMES_EXCEPTIONS = "TIMES OF EXCEPTIONS:";
        private const string MESSAGE_LOG = "MESSAGES LOGS:";
        private const string LOG = "LOG";
        
        //regex patterns
        private const string HTML_REGEX_OPEN = "<[a-zA-Z].*?>";
        private const string HTML_REGEX_CLOSE = "</[a-zA-Z].*?>";

		//Parse constants
		private const int NONE = 0;    
        private const int LINE_LENGTH = 78;
        private const int MAX_TIMES_IN_LINE = 7;
		
		private System.IO.TextWriter _writer;

		public ConcreteTextLogger():base("NO TITLE WAS PROVIDED", false, false, Logger.DebugVerboseModeEnum.NONE, "")
		{

		}

        /// <summary>
        /// A constructor to the class with a wanted title and a boolean parameter whether the messages have different colors or not
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="debugcolormode">A Boolean determind whether the messages should have different colors(true) or not(false)</param>
        public ConcreteTextLogger(string title, bool debugcolormode):base(title, false, debugcolormode, Logger.DebugVerboseModeEnum.NONE, "")
        {
            
        }

        /// <summary>
        /// A constructor to the class with a wanted title and boolean parameters, whether the messages should have different colors and whether the report
        /// should contain debug messages.
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="debugmode">Determine whether debug messages should be in the report(true) or not(false)</param>
        /// <param name="debugcolormode">A Boolean determind whether the messages should have different colors(true) or not(false)</param>
		public ConcreteTextLogger(string title, bool debugmode, bool debugcolormode):base(title, debugmode, debugcolormode, Logger.DebugVerboseModeEnum.NONE, "")
        {
            
        }
       
        /// <summary>
        /// A constructor to the class with a wanted title and two boolean parameters, whether the messages should have different colors and whether the report
        /// should contain debug messages.
        /// Also, the third parameter is the debug verbose mode, which determines what type of debug messages will be shown if debug mode is true.
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="debugmode">Determine whether debug messages should be in the report(true) or not(false)</param>
        /// <param name="debugcolormode">A Boolean determind whether the messages should have different colors(true) or not(false)</param>
        /// <param name="debugverbosemode">An enum value which determines what type of debug messages will be shown</param>
		public ConcreteTextLogger(string title, bool debugmode, bool debugcolormode, Logger.DebugVerboseModeEnum debugverbosemode):base(title, debugmode, debugcolormode, debugverbosemode, "")
        {
            
        }

        /// <summary>
        /// A constructor to the class with a wanted title and a directory name for the text report to be stored
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="directory">A string representing the directory in which the text file will be saved.</param>
		public ConcreteTextLogger(string title, string directory): base(title, false, false, Logger.DebugVerboseModeEnum.NONE, directory)
		{
            
        }

        /// <summary>
        /// A constructor to the class with a wanted title, directory for the text report to be stored and two boolean parameters,
        /// whether the messages should have different colors and whether the report should contain debug messages.
        /// Also, the fourth parameter is the debug verbose mode, which determines what type of debug messages will be shown if debug mode is true.
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="debugmode">Determine whether debug messages should be in the report(true) or not(false)</param>
        /// <param name="debugcolormode">A Boolean determind whether the messages should have different colors(true) or not(false)</param>
        /// <param name="debugverbosemode">An enum value which determines what type of debug messages will be shown</param>
        /// <param name="directory">A string representing the directory in which the text file will be saved.</param>
		public ConcreteTextLogger(string title, bool debugmode, bool debugcolormode, Logger.DebugVerboseModeEnum debugverbosemode, string directory): base(title, debugmode, debugcolormode, debugverbosemode,directory)
        {
            
        }

        public ConcreteTextLogger(string title, string directory, string fileName) : base(title, directory, fileName)
        {
           
        }
        #region methods to implement
		/// <summary>
        /// Initializing the writer.
		/// </summary>
		protected override void InitializeWriter()
		{
			// StreamWriter overwrites any existing file and writes UTF-8.
			_writer = new StreamWriter(this.fileName);
		}

        protected override void CreateFileHeader(string xsl_file)
        {
            //nothing
        }
        
        protected override string GetFileNameSuffix()
        {
            return ".txt";
        }

        /// <summary>
        /// Header title of the file
        /// </summary>
	    protected override void WriteTestDetatils()
		{
            //write the title
            WriteCenteredLine(this.testTitle);
            // The extra newline after the centred title leaves a blank line before the separator.
            this.WriteString(Environment.NewLine);
            this.WriteSeparator();

            //write details
            this.WriteCenteredLine(this.testDescription);
            this.WriteString(Environment.NewLine);
            this.WriteSeparator();

            CreateResultTable();
            CreateTimesTable();

		}
        /// <summary>
        /// Gets a specific message and writes it to the file
        /// </summary>
        /// <param name="msg">Message to log</param>
        protected override void LogSingleMessage(Message msg)
        {
            // This dash line is 79 characters, the same width as WriteSeparator's line.
            WriteString("-------------------------------------------------------------------------------");
            WriteString(Environment.NewLine);

            //print the message's time and severity and code
            WriteString(msg.time + " : " + msg.severity + " : " + msg.errorCode + " :" + Environment.NewLine);

            //if the message's state has been set, write it's state.
            if (displayState != null && !displayState.Equals(string.Empty))
            {
                WriteString("--" + displayState + "--" + Environment.NewLine);
            }

            //print the message's details
            WriteString(RemoveHTMLCode(msg.logMsg) + Environment.NewLine);       
     
        }

        /// <summary>
        /// Writes the messages log sub-header
        /// </summary>
        protected override void WriteLogTableHeader() 
        {
            WriteString(Environment.NewLine);
            WriteCenteredLine(MESSAGE_LOG);	
            WriteString(Environment.NewLine);
        }
        /// <summary>
        /// End of the messages log
        /// </summary>
        protected override void WriteLogTableFooter() 
        {
            WriteSeparator();
        }
        /// <summary>
        /// Closing function of the class
        /// </summary>
        protected override void ClosePage()
        {
            _writer.Flush();
            _writer.Close();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Writes the final result of the test.
        /// </summary>
        private void CreateResultTable()
        {
            WriteCenteredLine(TEST_RESULTS +" "+testResult);
            WriteSeparator();
        }
       
        /// <summary>
        /// Create the table containing the times that failures,warnings & exceptions occurred.
        /// </summary>
        private void CreateTimesTable()
        {
            // Example: 2 failures, 0 warnings and 1 exception give "TOTAL FAILURES:2  TOTAL
            // WARNINGS:0  TOTAL EXCEPTIONS:1", which is 53 characters, so it is indented by 12
            // spaces.
            WriteCenteredLine(TOTAL_FAILURES+ numOfFailures+
                              "  "+TOTAL_WARNINGS + numOfWarnings+
                              "  "+TOTAL_EXCEPTIONS + numOfExceptions);
            WriteSeparator();

            //save all numbers times
            string[] failTimes = getFailuresTimes();
            string[] warnTimes = getWarningsTimes();
            string[] excepTimes = getExceptionsTimes();
           
            //write failure times
            if (numOfFailures>0)
            {
                WriteCenteredLine(TIMES_FAILURES);
                for(int i=0;i<numOfFailures;i++)
                {
                    // A new line starts before entries 0, 7, 14 and so on, giving at most 7 times
                    // per line. Every entry, including the last, is followed by a comma.
                    if (i%MAX_TIMES_IN_LINE==0)
                    {
                        WriteString(Environment.NewLine);
                    }
                    WriteString(failTimes[i]+",");
                }
                WriteString(Environment.NewLine);
                WriteSeparator();
            }

            //write warnings times
            if (numOfWarnings>0)
            {
                WriteCenteredLine(TIMES_WARNINGS);
                for(int i=0;i<numOfWarnings;i++)
                {
                    if (i%MAX_TIMES_IN_LINE==0)
                    {
                        WriteString(Environment.NewLine);
                    }
                    WriteString(warnTimes[i]+",");
                }
                WriteString(Environment.NewLine);
                WriteSeparator();
            }

            //write exceptions times
            if (numOfExceptions > 0)
            {
                WriteCenteredLine(TIMES_EXCEPTIONS);
                for (int i = 0; i < numOfExceptions; i++)
                {
                    if (i % MAX_TIMES_IN_LINE == 0)
                    {
                        WriteString(Environment.NewLine);
                    }
                    WriteString(excepTimes[i] + ",");
                }
                WriteString(Environment.NewLine);
                WriteSeparator();
            }
        }

        /// <summary>
        /// Seperator problems per failure/warning etc..
        /// </summary>
        private void WriteSeparator()
        {
            WriteString("===============================================================================");
            WriteString(Environment.NewLine);
        }
        /// <summary>
        /// Write a string to the file
        /// </summary>
        /// <param name="strToWrite">The string we want to write to the file</param>
        private void WriteString(string strToWrite)
        {
            _writer.Write(strToWrite);
        }

        /// <summary>
        /// Write a string to the center of the line
        /// </summary>
        /// <param name="strToWrite">The string we want to write to the cetner line</param>
        private void WriteCenteredLine(string strToWrite)
        {
            // A string of 78 or more characters is written without padding. A null string throws
            // here.
            if (strToWrite.Length<LINE_LENGTH)
            {
                // The padding is half the free width, rounded down. Example: a 10-character string
                // gets (78-10)/2 = 34 spaces.
                int numDashes = (LINE_LENGTH-strToWrite.Length)/2;
                string dashes = "";
                for (int i=0;i<numDashes;i++)
                {
                    dashes += " ";
                }
                WriteString(dashes+strToWrite);

            }
            else
            {
                WriteString(strToWrite);
            }
            WriteString(Environment.NewLine);
        }
        #endregion
        
    }
}
