/*
 * Exercises the Utils logger and its reports. A small TestTemplate subclass runs a body of logger
 * calls; when the template is disposed, XML and text reports appear under logs/ in the current
 * directory, and the tests reload them to check counts, final status, message order and escaping.
 * Each instance works in its own temporary directory, which the constructor makes current and
 * Dispose restores and deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Xsl;
using Utils;
using Xunit;

namespace Tests
{
    public class UtilsTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives every test instance a separate directory, so reports from
        /// different runs never share files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "utils-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _cwd = Environment.CurrentDirectory;

        public UtilsTests()
        {
            Directory.CreateDirectory(_dir);
            // Reports are written relative to the current directory, so this sends logs/ into the
            // temporary folder.
            Environment.CurrentDirectory = _dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _cwd;
            // The logger is a shared singleton whose strategy outlives this instance, so it is
            // reset to a null strategy before the folder is removed.
            Logger.GetInstance().SetStrategy(new NullLogger());
            Directory.Delete(_dir, true);
        }

        private class SampleTest : TestTemplate
        {
            private readonly Action<Logger> _body;

            /// <summary>
            /// The description contains markup characters, and "tpm.config" is passed to the base
            /// template as its configuration name.
            /// </summary>
            public SampleTest(string name, Action<Logger> body) : base(name, "A <sample> test", "tpm.config")
            {
                _body = body;
            }

            public override void Execute()
            {
                _body(Logger.GetInstance());
            }
        }

        /// <summary>
        /// The result is read only after the using block ends, once the template's Dispose has run.
        /// </summary>
        private static StatusCodes._PT_STATUS Run(string name, Action<Logger> body)
        {
            SampleTest t = new SampleTest(name, body);
            using (t)
            {
                t.Execute();
                // Added after the body, so this entry comes last in the message log, as the "last"
                // expected at the end of msgs shows.
                t.AddMessage("last", Message.Severity.Informational);
            }
            return t.Result;
        }

        [Fact]
        public void XmlReportCountsAndStatusFollowTheMessages()
        {
            // As the assertions below show, the Error message and AddFailureMessage count as two
            // failures, the Warning as one, and AddExceptionMessage as one; the Debug message is
            // left out of Messages_Log.
            StatusCodes._PT_STATUS result = Run("Mixed", log =>
            {
                log.LogMessage("plain");
                log.LogMessage("a < b & c", Message.Severity.Error);
                log.AddFailureMessage("failed {0}");
                log.LogMessage("careful", Message.Severity.Warning);
                log.AddExceptionMessage("boom");
                log.LogColoredMessage("blue", Logger.MessageColor.Blue);
                log.LogMessage("hidden", Message.Severity.Debug);
            });

            Assert.Equal(StatusCodes._PT_STATUS.FAIL, result);
            XDocument doc = XDocument.Load(Path.Combine(_dir, "logs", "Mixed.xml"));
            XElement details = doc.Root.Element("TEST_DETAILS");
            Func<string, string> text = n => details.Descendants(n).Single().Value.Trim();
            Assert.Equal("FAIL", text("test_final_status"));
            Assert.Equal(new[] { "2", "1", "1" }, new[] { text("Fail"), text("Warnings"), text("Exceptions") });
            string[] msgs = doc.Root.Element("Messages_Log").Elements("Message").Select(m => m.Element("details").Value.Trim()).ToArray();
            Assert.Equal(new[] { "plain", "a < b & c", "failed {0}", "careful", "boom", "blue", "last" }, msgs);

            // The shipped stylesheet sits beside logs/ and renders the report.
            XslCompiledTransform xsl = new XslCompiledTransform();
            xsl.Load(Path.Combine(_dir, "log_stylesheet.xsl"));
            StringWriter html = new StringWriter();
            xsl.Transform(doc.CreateReader(), null, html);
            Assert.Contains("Final status: FAIL", html.ToString());
            // The XML holds the raw text "a < b & c", and the HTML output escapes it again as
            // entities.
            Assert.Contains("a &lt; b &amp; c", html.ToString());

            // A test with no failure, warning or exception passes; both reports are written.
            Assert.Equal(StatusCodes._PT_STATUS.PASS, Run("Clean", l => l.AddInfoMessage("ok")));
            Assert.True(File.Exists(Path.Combine(_dir, "logs", "Clean.xml")));
            Assert.Contains("TEST RESULTS: PASS", File.ReadAllText(Path.Combine(_dir, "logs", "Clean.txt")));

            // A title with markup characters is written as text.
            Run("R&D <1>", l => { });
            // The report file name keeps the title's characters unchanged.
            Assert.Equal("R&D <1>", XDocument.Load(Path.Combine(_dir, "logs", "R&D <1>.xml")).Root.Element("TEST_DETAILS").Element("test_title").Value.Trim());
        }

        [Fact]
        public void TextReportIsWritten()
        {
            // This logger writes straight into _dir, not logs/, naming the file after its title.
            ConcreteTextLogger text = new ConcreteTextLogger("Text run", _dir);
            Logger.GetInstance().SetStrategy(text);
            Logger log = Logger.GetInstance();
            log.LogColoredMessage("coloured <x>", Logger.MessageColor.Green);
            log.LogMessage("mind this", Message.Severity.Warning);
            // With one warning and no failure, the report status is WARNING.
            log.Analyze();

            string report = File.ReadAllText(Path.Combine(_dir, "Text run.txt"));
            Assert.Contains("TEST RESULTS: WARNING", report);
            Assert.Contains("TOTAL FAILURES:0  TOTAL WARNINGS:1  TOTAL EXCEPTIONS:0", report);
            Assert.Contains("coloured <x>", report);
        }

        [Fact]
        public void NullLoggerWritesNothing()
        {
            Logger.GetInstance().SetStrategy(new NullLogger());
            Logger.GetInstance().AddFailureMessage("lost");
            Logger.GetInstance().Analyze();
            // Even after a failure message and Analyze, the null strategy creates no file or
            // folder.
            Assert.Empty(Directory.GetFileSystemEntries(_dir));
        }
    }
}
