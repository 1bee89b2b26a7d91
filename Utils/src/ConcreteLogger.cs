using System;
using System.IO;
using System.Web.UI;
using Utils;

namespace Utils
{
	//class which creates and holds an XML report file.
	public class ConcreteLogger : Utils.AbstractFormatLogger
	{
        #region logs names
        private const string M_MESSAGE = "Message";
        private const string M_WARNING = "Warning";
        private const string M_FAILURE = "Failure";
        private const string M_EXCEPTION = "Exception";
        #endregion

        private const string DEF_WORKING_FOLDER = "./";

        //XML file's constants
		private const string XSL_FILE = "../log_stylesheet.xsl";
		/// <summary>
		/// XML_HEADER_1 has no angle brackets because WriteFullBeginTag wraps the name in '&lt;'
		/// and '&gt;', which turns it into the XML declaration line.
		/// </summary>
		private const string XML_HEADER_1 = "?xml version=\"1.0\" encoding=\"UTF-8\"?";
		/// <summary>
		/// The stylesheet path is inserted between this prefix and XML_HEADER_2_CLOSE, and
		/// WriteFullBeginTag adds the enclosing angle brackets.
		/// </summary>
		private const string XML_HEADER_2_OPEN = "?xml-stylesheet type=\"text/xsl\" href=\"";
		private const string XML_HEADER_2_CLOSE = "\"?";
		private const string DEFAULT_LINK = "null";

		//htmlwriter constants
		private const string LOG = "LOG";
		private const string LOG_OBJ = "LogObj";
		private const string TEST_DETAILS="TEST_DETAILS";
		private const string TEST_TITLE = "test_title";
		private const string DETAILS = "details";
        private const string DETAILS_OPEN_TAG = "<details>";
        private const string DETAILS_CLOSE_TAG = "</details>";
		private const string TEST_FINAL_STATUS = "test_final_status";
		private const string TEST_LINK_REPORT = "test_link_report";
		private const string FAIL = "Fail";
		private const string WARNINGS = "Warnings";
        private const string EXCEPTIONS = "Exceptions";
        private const string LINK_TABLE_FAILS = "links_table_fails";
		private const string LINK_TABLE_EXCEPTIONS = "links_table_exceptions";
        private const string FAIL_ITEM = "fail_item";
		private const string EXP_ITEM = "exception_item";
		private const string NUM = "num";
        private const string TIME = "time";
		private const string LINK_TABLE_WARNINGS = "links_table_warnings";
		private const string WARNING_ITEM = "warning_item";
		private const string MESSAGE_LOG = "Messages_Log";
		private const string SEVERITY = "SEVERITY";
		private const string CODE = "CODE";
		private const string LINK = "LINK";

		private const string LINE_TAG = "BR";
		private const string LINE_TAG_OPEN = "<BR>";
		public  const string LINE_TAG_CLOSE = "</BR>";

		//HTML tags constants
		private const string HTML_WARNING_LINK = "<a name=\"warning_";
		private const string HTML_FAILURE_LINK = "<a name=\"failure_";
		private const string HTML_CLOSE_TAG = "\">";
		private const string HTML_CLOSE_LINK = "</a>";
		private const string HTML = "html";
		private const string BODY = "body";
		private const string CENTER = "center";
		private const string HEADING1 = "h1";
		private const string HORIZONTAL_RULES = "hr";
		private const string PARAGRAPH = "p";
		private const string TABLE = "table";
		private const string WIDTH = "width";
		private const string BORDER = "border";
		private const string NO_BORDER = "0";
		private const string SMALL_TABLE ="40";
		private const string BIG_TABLE="800";
		private const string TABLE_ROW ="tr";
		private const string TABLE_HEADING = "th";
		private const string TABLE_DATA = "td";
		private const string ALIGN = "align";
		private const string BG_COLOR = "bgcolor";
		private const string FAILURE_COLOR = "red";
		private const string WARNING_COLOR = "AntiqueWhite";
		private const string PASS_COLOR = "green";
		private const string BOLD = "b";
		private const string FONT = "font";
		private const string SIZE = "size";
		private const string RESULT_SIZE = "+3";
		private const string FONT_COLOR = "color";
		private const string WHITE = "white";
		private const string A_LINK = "a";
		private const string V_ALIGN = "valign";
		private const string TOP = "top";
		private const string HREF = "href";
		private const string FAILURE_LINK = "#failure_";
		private const string WARNING_LINK = "#warning_";
		private const string BORDER_SIZE = "1";
		private const string CAPTION = "caption";
		private const string TABLE_TITLE ="Messages Log";
		
		//regex patterns
		private const string HTML_REGEX_OPEN = "<[a-zA-Z].*?>";
		private const string HTML_REGEX_CLOSE = "</[a-zA-Z].*?>";

		//Parse constants
		private const int NONE = 0;
		private const int NUMBER_OF_COLS = 4;
		private const int LINKS_COL = 2;
		private const int FIRST = 0;
		private const int SECOND = 1;
		private const int THIRD = 2;
		private const int FOURTH = 3;

		
		/// <summary>
		/// This writer is created by InitializeWriter and closed by ClosePage. Every Write helper
		/// below assumes it is open.
		/// </summary>
		private HtmlTextWriter _writer;

		public ConcreteLogger():base("NO TITLE WAS PROVIDED", false, false, Logger.DebugVerboseModeEnum.NONE, "")
		{

		}

        /// <summary>
        /// A constructor to the class with a wanted title and a boolean parameter whether the messages have different colors or not
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="debugcolormode">A Boolean determind whether the messages should have different colors(true) or not(false)</param>
        public ConcreteLogger(string title, bool debugcolormode):base(title, false, debugcolormode, Logger.DebugVerboseModeEnum.NONE, "")
        {
            
        }
        /// <summary>
        /// A constructor to the class with a wanted title and boolean parameters, whether the messages should have different colors and whether the report
        /// should contain debug messages.
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="debugmode">Determine whether debug messages should be in the report(true) or not(false)</param>
        /// <param name="debugcolormode">A Boolean determind whether the messages should have different colors(true) or not(false)</param>
        public ConcreteLogger(string title, bool debugmode, bool debugcolormode):base(title, debugmode, debugcolormode, Logger.DebugVerboseModeEnum.NONE, "")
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
		public ConcreteLogger(string title, bool debugmode, bool debugcolormode, Logger.DebugVerboseModeEnum debugverbosemode):base(title, debugmode, debugcolormode, debugverbosemode, "")
        {
            
        }

        /// <summary>
        /// A constructor to the class with a wanted title and a directory name for the xml report to be stored
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="directory">A string representing the directory in which the xml file will be saved.</param>
		public ConcreteLogger(string title, string directory): base(title, false, false, Logger.DebugVerboseModeEnum.NONE, directory)
		{

		}
        /// <summary>
        /// A constructor to the class with a wanted title, directory for the xml report to be stored and two boolean parameters,
        /// whether the messages should have different colors and whether the report should contain debug messages.
        /// Also, the fourth parameter is the debug verbose mode, which determines what type of debug messages will be shown if debug mode is true.
        /// </summary>
        /// <param name="title">The wanted title of the report</param>
        /// <param name="debugmode">Determine whether debug messages should be in the report(true) or not(false)</param>
        /// <param name="debugcolormode">A Boolean determind whether the messages should have different colors(true) or not(false)</param>
        /// <param name="debugverbosemode">An enum value which determines what type of debug messages will be shown</param>
        /// <param name="directory">A string representing the directory in which the xml file will be saved.</param>
		public ConcreteLogger(string title, bool debugmode, bool debugcolormode, Logger.DebugVerboseModeEnum debugverbosemode, string directory): base(title, debugmode, debugcolormode, debugverbosemode, directory)
        {
            
        }

        public ConcreteLogger(string title, string directory, string fileName) : base(title, directory, fileName)
        {
        }
        #region methods to implement
        /// <summary>
        /// Initializing the writer.
        /// </summary>
        protected override void InitializeWriter()
        {
            // File.CreateText overwrites any existing file at fileName and writes UTF-8, which
            // matches the encoding named in the XML declaration.
            _writer = new HtmlTextWriter(File.CreateText(fileName));
        }
        /// <summary>
        /// Specific class creates its header of the file and test body itself.
        /// </summary>
        /// <param name="xsl_file"></param>
        protected override void CreateFileHeader(string xsl_file)
        {
            // The declaration and stylesheet instruction must come before any element. Otherwise
            // the file is not well-formed XML and the stylesheet is not applied.
            WriteXMLHeaderTag(xsl_file);
            //write 'LogObj' element
            WriteFullTag(LOG_OBJ);
        }

        protected override string GetFileNameSuffix()
        {
            return ".xml";
        }

        /// <summary>
        /// Writing of the test details in the class itself
        /// </summary>
        protected override void WriteTestDetatils()
        {
            //write 'TEST_DETAILS' tag
            WriteFullTag(TEST_DETAILS);
            //write the tag of test title
            WriteFullTag(TEST_TITLE);
            // The title is encoded, so '<' or '&' in it is written as an entity reference in the
            // XML.
            _writer.WriteEncodedText(this.testTitle);
            WriteEndTag(TEST_TITLE);
            

            //write the 'DETAILS' tag
            WriteFullTag(DETAILS);
            // The description passes through TestDescriptionFixString before it is written. The
            // message text in LogSingleMessage is written as given.
            WriteString(TestDescriptionFixString(this.testDescription));
            WriteEndTag(DETAILS);


            // The final status and then the counts with their time tables stay inside
            // TEST_DETAILS, in that order.
            CreateResultTable();
            CreateLinksTable();

            WriteEndTag(TEST_DETAILS);

        }

        /// <summary>
        /// Gets a specific message and writes it to the file
        /// </summary>
        /// <param name="msg">Message to log</param>
        protected override void LogSingleMessage(Message msg)
        {
            // Each Message element holds time, severity, details, code, link and num, in that
            // order.
            WriteFullTag(M_MESSAGE); //write "Message <"

            //write the time tag
            WriteFullTag(TIME);
            WriteString(msg.time);
            WriteEndTag(TIME);

            //printing the Message's severity
            WriteFullTag(SEVERITY);
            WriteString(msg.severity);
            WriteEndTag(SEVERITY);

            //printing the Message detatails
            WriteFullTag(DETAILS);

            // Message text is written raw, so any HTML tags it contains become child elements of
            // details.
            WriteString(msg.logMsg);
            WriteEndTag(DETAILS);

            //printing the Message code
            WriteFullTag(CODE);
            // This uses the _PT_STATUS overload, so the code is written through
            // HtmlTextWriter.Write(object), which uses the enum's ToString.
            WriteNumber(msg.errorCode);
            WriteEndTag(CODE);

            //printing the Message link
            WriteFullTag(LINK);
            WriteString(msg.link);
            WriteEndTag(LINK);

            //printing the Message number
            WriteFullNumTag(NUM);
            WriteNumber(msg.num);
            WriteEndNumTag(NUM);

            //write /Message>"
            WriteEndTag(M_MESSAGE);
        }

        /// <summary>
        /// Writes LogTable's header of the file
        /// </summary>
        protected override void WriteLogTableHeader() 
        {
            WriteFullTag(MESSAGE_LOG);
        }

        /// <summary>
        /// Writes LogTable's footer of the file
        /// </summary>
        protected override void WriteLogTableFooter() 
        {
            WriteEndTag(MESSAGE_LOG);
        }

        /// <summary>
        /// Closing function of the class
        /// </summary>
        protected override void ClosePage()
        {
            //Close "LogObj" element
            WriteEndTag(LOG_OBJ);

            // Flush before Close so that buffered output reaches the file. After this the writer
            // cannot be reused.
            _writer.Flush();
            _writer.Close();
        }
        #endregion

        #region private methods
        /// <summary>
		/// Writing XML tags.
		/// </summary>
		private void WriteXMLHeaderTag(string xsl_file)
		{
			_writer.WriteFullBeginTag(XML_HEADER_1);
			_writer.WriteLine();
			_writer.WriteFullBeginTag(XML_HEADER_2_OPEN + xsl_file + XML_HEADER_2_CLOSE);
			_writer.WriteLine();
		}
		/// <summary>
		/// Create a table of the number of warnings, failures and exceptions.
		/// </summary>
		private void CreateResultTable()
		{
            // write Test_result
		    WriteFullTag(TEST_FINAL_STATUS);
		    WriteString(this.testResult);
		    WriteEndTag(TEST_FINAL_STATUS);
        }
        /// <summary>
        /// Creates a table with links to the failure, warning and exceptions messages.
        /// </summary>
        private void CreateLinksTable()
        {
            WriteFullTag(TEST_LINK_REPORT);

            //write Num of failures
            WriteFullTag(FAIL);
            // Concatenating with "" turns the int count into its decimal text.
            WriteString("" + numOfFailures);
            WriteEndTag(FAIL);

            //write Num of warnings
            WriteFullTag(WARNINGS);
            WriteString("" + numOfWarnings);
            WriteEndTag(WARNINGS);

            //write Num of exceptions
            WriteFullTag(EXCEPTIONS);
            WriteString("" + numOfExceptions);
            WriteEndTag(EXCEPTIONS);

            //save all number times
            string[] failTimes = getFailuresTimes();
            string[] warnTimes = getWarningsTimes();
            string[] excepTimes = getExceptionsTimes();
		
            //write failure links
            WriteFullTag(LINK_TABLE_FAILS);
            for (int n = 0; n < numOfFailures; n++)
            {
                WriteFullTag(FAIL_ITEM);
                // The failure item number uses the inline num tag pair. The warning and exception
                // loops use the indented pair, so they lay out differently but their nesting is
                // the same.
                WriteFullNumTag(NUM);
                // Item numbers start at 0 and restart for each table, so "#failure_0" refers to
                // the first failure.
                WriteString("" + n);
                WriteEndNumTag(NUM);

                WriteFullTag(TIME);
                WriteString(failTimes[n]);
                WriteEndTag(TIME);

                WriteEndTag(FAIL_ITEM);
            }
            WriteEndTag(LINK_TABLE_FAILS);

            //write warning links
            WriteFullTag(LINK_TABLE_WARNINGS);
            for (int n = 0; n < numOfWarnings; n++)
            {
            	WriteFullTag(WARNING_ITEM);
                WriteFullTag(NUM);
                WriteString("" + n);
                WriteEndTag(NUM);

                WriteFullTag(TIME);
                WriteString(warnTimes[n]);
                WriteEndTag(TIME);

                WriteEndTag(WARNING_ITEM);
            }
            WriteEndTag(LINK_TABLE_WARNINGS);

            //write exception links
            WriteFullTag(LINK_TABLE_EXCEPTIONS);
            for (int n = 0; n < numOfExceptions; n++)
            {
            	WriteFullTag(EXP_ITEM);

                WriteFullTag(NUM);
                WriteString("" + n);
                WriteEndTag(NUM);

                WriteFullTag(TIME);
                WriteString(excepTimes[n]);
                WriteEndTag(TIME);

                WriteEndTag(EXP_ITEM);
            }
            WriteEndTag(LINK_TABLE_EXCEPTIONS);
            WriteEndTag(TEST_LINK_REPORT);
        }

        /// <summary>
        /// Write a specfic tag to the file
        /// </summary>
        /// <param name="tagName">The tag name we want to write</param>
        private void WriteFullTag(string tagName)
        {
            // Each begin tag raises the indent by one. It must be matched by WriteEndTag, which
            // lowers it, or every following line is indented wrong.
            _writer.WriteFullBeginTag(tagName);
            _writer.WriteLine();
            IncreaseIndent();
        }

        /// <summary>
        /// Write a specfic numeric tag to the file
        /// </summary>
        /// <param name="tagName">The tag name we want to write</param>
        private void WriteFullNumTag(string tagName)
        {
            // This does not add a newline or change the indent, so it has to be paired with
            // WriteEndNumTag, not WriteEndTag.
            _writer.WriteFullBeginTag(tagName);
        }

        /// <summary>
        /// Write a specfic self-closing tag to the file
        /// </summary>
        /// <param name="tagName">The tag name we want to write</param>
        private void WriteStandAloneTag(string tagName)
        {
            _writer.WriteFullBeginTag(tagName);
            _writer.WriteLine();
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
        /// Write a number to the file
        /// </summary>
        /// <param name="numToWrite">The number we want to write to the file</param>
        private void WriteNumber(StatusCodes._PT_STATUS numToWrite)
        {
            _writer.Write(numToWrite);
        }
        /// <summary>
        /// Write a number to the file
        /// </summary>
        /// <param name="numToWrite">The number we want to write to the file</param>
        private void WriteNumber(int numToWrite)
        {
            _writer.Write(numToWrite);
        }

        /// <summary>
        /// Write a specfic tag that ends to the file
        /// </summary>
        /// <param name="tagName">The tag name we want to write</param>
        private void WriteEndTag(string tagName)
        {
            // The indent is lowered before the newline, so the closing tag lines up with its
            // opening tag.
            DecreaseIndent();
            _writer.WriteLine();
            _writer.WriteEndTag(tagName);
            _writer.WriteLine();
        }

        /// <summary>
        /// Write a specfic numeric end tag to the file
        /// </summary>
        /// <param name="tagName">The tag name we want to write</param>
        private void WriteEndNumTag(string tagName)
        {
            _writer.WriteEndTag(tagName);
            _writer.WriteLine();
        }

        /// <summary>
        /// Write a specfic tag that is about to end
        /// </summary>
        /// <param name="tagName">The tag name we want to write</param>
        private void WriteBeginTag(string tagName)
        {
            _writer.WriteBeginTag(tagName);
        }

        /// <summary>
        /// Write a specfic attribute to the file
        /// </summary>
        /// <param name="attName">The attribute name we want to write</param>
        /// <param name="attValue">The attribute value we want to write</param>
        private void WriteAttribute(string attName, string attValue)
        {
            _writer.WriteAttribute(attName, attValue);
        }

        /// <summary>
        /// Add a specific style attribute to the file (e.g. a specific color)
        /// <param name="key">The attribute type</param>
        /// <param name="kValue">The attribute value</param>
        /// </summary>
        private void AddStyleAttribute(HtmlTextWriterStyle key, string kValue)
        {
            _writer.AddStyleAttribute(key, kValue);
        }

        /// <summary>
        /// Closing the file's tag
        /// </summary>
        private void CloseTag()
        {
            // This finishes a tag started with WriteBeginTag, after its attributes are written,
            // and raises the indent like WriteFullTag does.
            _writer.Write('>');
            _writer.WriteLine();
            this.IncreaseIndent();
        }

        /// <summary>
        /// Increases the level of indentation by one.
        /// </summary>
        private void IncreaseIndent()
        {
            _writer.Indent++;
        }

        /// <summary>
        /// Decreases the level of indentation by one.
        /// </summary>
        private void DecreaseIndent()
        {
            // The Indent setter of HtmlTextWriter rejects negative values, so an unmatched end tag
            // at depth 0 throws.
            _writer.Indent--;
        }
        #endregion
	}
}
