using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using TPMConfig;
using TpmUtils;

namespace Tests
{
    /// <summary>
    /// The dev platform (stubs/DevPlatform, a fresh emulator state) started from a new directory made the current one,
    /// holding DevPlatform.exe and its configuration on free ports: activation changes restart the platform.
    /// The shared settings and the current directory are restored on Dispose.
    /// </summary>
    public class DevPlatformFixture : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "states-" + Guid.NewGuid().ToString("N"));
        private readonly string _cwd = Environment.CurrentDirectory;
        private readonly TpmConfig _config = TpmConfig.GetInstance();
        private readonly TpmGeneralConfig _general;

        public DevPlatformFixture()
        {
            Prepare(_dir);
            Environment.CurrentDirectory = _dir;
            // The shipped dev platform settings (platform and operator secret) in the settings the singletons share.
            TpmConfig shipped;
            using (XmlReader reader = XmlReader.Create("TpmConfigDevPlatform.xml"))
                shipped = (TpmConfig)new XmlSerializer(typeof(TpmConfig)).Deserialize(reader);
            _general = _config.ConfGeneral;
            _config.ConfGeneral = shipped.ConfGeneral;
            _config.ConfAdmin.OperatorAuthData = shipped.ConfAdmin.OperatorAuthData;
            TpmGeneral.StartDevPlatform();
            JobLog.CreateSingletons();
        }

        /// <summary>A new directory with DevPlatform.exe and the shipped dev platform configuration on free ports.</summary>
        internal static void Prepare(string dir)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(bin, "DevPlatform.exe"), Path.Combine(dir, "DevPlatform.exe"));
            XDocument xml = XDocument.Load(Path.Combine(bin, "TpmConfigDevPlatform.xml"));
            xml.Root.Element("ConfGeneral").Element("DllPath").Value = "127.0.0.1:" + SwtpmFixture.FreePortPair();
            xml.Save(Path.Combine(dir, "TpmConfigDevPlatform.xml"));
        }

        public void Dispose()
        {
            TpmGeneral.StopDevPlatform();
            _config.ConfGeneral = _general;
            Environment.CurrentDirectory = _cwd;
            Directory.Delete(_dir, true);
        }
    }
}
