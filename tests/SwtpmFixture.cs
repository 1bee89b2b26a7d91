/*
 * Starts a TPM 1.2 swtpm process per fixture in its own temporary state directory, optionally
 * running swtpm_setup first so the TPM already has an owner and SRK. Two adjacent free loopback
 * ports are chosen: swtpm serves commands on the first and its control channel on the second. The
 * constructor polls both ports until they accept connections, then opens a TCP TpmPipe to the
 * command port. Dispose closes that pipe, kills the process, waits up to five seconds for it to
 * exit and deletes the state directory. OwnedSwtpmFixture differs only in taking the setup path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TpmOrdinals.Tddl;

namespace Tests
{
    /// <summary>
    /// A TPM 1.2 swtpm with a fresh state directory, command port Port and control port Port + 1
    /// (free ports found at run time); killed on Dispose.
    /// </summary>
    public class SwtpmFixture : IDisposable
    {
        private readonly Process _swtpm;
        private readonly string _stateDir = Path.Combine(Path.GetTempPath(), "swtpm-" + Guid.NewGuid().ToString("N"));

        public int Port { get; private set; }
        public TpmPipe Pipe { get; private set; }

        public SwtpmFixture() : this(false) { }

        /// <param name="owned">state prepared by swtpm_setup: EK created, owner and SRK secrets 20 zero bytes</param>
        protected SwtpmFixture(bool owned)
        {
            Directory.CreateDirectory(_stateDir);
            // swtpm_setup has to finish before swtpm starts, because the server loads the state it
            // writes; a nonzero exit code makes Run throw.
            if (owned) Run("swtpm_setup", "--tpmstate " + _stateDir + " --take-ownership --owner-well-known --srk-well-known");
            Port = FreePortPair();
            _swtpm = Process.Start(new ProcessStartInfo("swtpm",
                "socket --tpmstate dir=" + _stateDir +
                " --server type=tcp,port=" + Port + ",bindaddr=127.0.0.1" +
                " --ctrl type=tcp,port=" + (Port + 1) + ",bindaddr=127.0.0.1 --flags not-need-init")
            { UseShellExecute = false });
            // The pipe is opened only after both ports answer; if swtpm has already exited,
            // WaitListening throws at once instead of waiting out its loop.
            WaitListening(Port + 1);
            WaitListening(Port);
            Pipe = TpmPipe.GetPipe(TpmPipe._PIPETYPE.TCP, null, 0, "127.0.0.1", Port.ToString());
        }

        public void Dispose()
        {
            TpmPipe.DisposePipe(TpmPipe._PIPETYPE.TCP, "127.0.0.1:" + Port, 0);
            if (!_swtpm.HasExited) _swtpm.Kill();
            _swtpm.WaitForExit(5000);
            _swtpm.Dispose();
            // An IOException while deleting the directory is ignored, so Dispose still returns
            // after the process is gone.
            try { Directory.Delete(_stateDir, true); } catch (IOException) { }
        }

        private static void Run(string file, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full redirected pipe
                // cannot stall the child.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " failed with code " + p.ExitCode);
            }
        }

        /// <summary>A port P such that P and P + 1 are both free on 127.0.0.1.</summary>
        internal static int FreePortPair()
        {
            for (int attempt = 0; ; attempt++)
            {
                // Port 0 makes the OS pick a free port P, which stays bound while P + 1 is probed.
                TcpListener first = new TcpListener(IPAddress.Loopback, 0);
                first.Start();
                int port = ((IPEndPoint)first.LocalEndpoint).Port;
                TcpListener second = new TcpListener(IPAddress.Loopback, port + 1);
                // If P + 1 is taken, the loop tries a new pair; from attempt 50 on, the
                // SocketException is no longer caught and escapes.
                try
                {
                    second.Start();
                    second.Stop();
                    return port;
                }
                catch (SocketException) when (attempt < 50) { }
                finally { first.Stop(); }
            }
        }

        private void WaitListening(int port)
        {
            // Up to 100 tries 50 ms apart, about five seconds in all, before a TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                if (_swtpm.HasExited) throw new InvalidOperationException("swtpm exited with code " + _swtpm.ExitCode);
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) { Thread.Sleep(50); }
            }
            throw new TimeoutException("swtpm does not listen on port " + port);
        }
    }

    /// <summary>An swtpm with an owner (secret 20 zero bytes) and an SRK: OSAP sessions need the SRK.</summary>
    public class OwnedSwtpmFixture : SwtpmFixture
    {
        public OwnedSwtpmFixture() : base(true) { }
    }
}
