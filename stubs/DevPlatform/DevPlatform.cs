// Stands in for the dev platform TPM process: the program that TpmGeneral.StartDevPlatform starts (AppName in
// WorkingDir) and StopDevPlatform kills. It becomes Debian's swtpm in TPM 1.2 mode.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace DevPlatform
{
    /// <summary>
    /// Started without arguments in WorkingDir, it reads the test configuration there that names it
    /// (ConfigDevPlatform: IsDevPlatform true, AppName) and replaces itself (execvp) with swtpm: state in
    /// WorkingFlashImage, commands at ConfGeneral.DllPath ("host:port"), control channel on the next port.
    /// Being the same process, swtpm ends when the harness kills it, and it ends with the thread that started
    /// it (the parent-death signal survives the exec). A missing CleanFlashImage is created empty: swtpm
    /// formats an empty image as a new TPM, so BurnFlash gives a TPM as it leaves the factory.
    /// </summary>
    public static class Program
    {
        private const int PR_SET_PDEATHSIG = 1, SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int prctl(int option, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

        [DllImport("libc", SetLastError = true)]
        private static extern int execvp(string file, string[] argv);

        public static int Main()
        {
            string me = Path.GetFileName(typeof(Program).Assembly.Location);
            XmlDocument[] configs = Directory.GetFiles(".", "*.xml").Select(Load)
                .Where(d => d != null && Value(d, "ConfigDevPlatform/IsDevPlatform") == "true" && Value(d, "ConfigDevPlatform/AppName") == me).ToArray();
            if (configs.Length != 1)
            {
                Console.Error.WriteLine(me + ": expected one configuration naming " + me + " in " + Environment.CurrentDirectory + ", found " + configs.Length);
                return 1;
            }
            string[] address = Value(configs[0], "DllPath").Split(':');
            int port = int.Parse(address[1]);
            string clean = Value(configs[0], "ConfigDevPlatform/CleanFlashImage");
            if (!File.Exists(clean)) File.WriteAllBytes(clean, new byte[0]);

            prctl(PR_SET_PDEATHSIG, (IntPtr)SIGTERM, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            execvp("swtpm", new[] { "swtpm", "socket",
                "--tpmstate", "backend-uri=file://" + Path.GetFullPath(Value(configs[0], "ConfigDevPlatform/WorkingFlashImage")),
                "--server", "type=tcp,port=" + port + ",bindaddr=" + address[0],
                "--ctrl", "type=tcp,port=" + (port + 1) + ",bindaddr=" + address[0], "--flags", "not-need-init", null });
            Console.Error.WriteLine(me + ": cannot run swtpm (errno " + Marshal.GetLastWin32Error() + ")");
            return 1;
        }

        private static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            try { doc.Load(file); } catch (XmlException) { return null; }
            return doc.DocumentElement.Name == "TpmConfig" ? doc : null;
        }

        private static string Value(XmlDocument doc, string path)
        {
            return doc.SelectSingleNode("/TpmConfig/ConfGeneral/" + path)?.InnerText.Trim();
        }
    }
}
