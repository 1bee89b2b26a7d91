using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using TpmOrdinals.DataEnum;

namespace TpmOrdinals.Tddl
{
    /// <summary>TDDL return codes (TSS 1.2, TDDL layer 0x1000).</summary>
    public class TDDL_ERROR
    {
        public const uint TDDL_E_SUCCESS = 0;

        public enum _TDDL_ERROR : uint { TDDL_E_FAIL = 0x1001, TDDL_E_ALREADY_OPENED = 0x1081 }
    }

    public class DriverDirect
    {
        public enum DRIVER_INTERFACE { BackCompat, Direct }
    }

    /// <summary>
    /// Connection to the TPM. The TPM answers on a TCP command port (a TPM 1.2 emulator such as
    /// swtpm); its control channel, used for locality and power, listens on the next port.
    /// Local pipes find the address ("host:port") in the driver path they are given.
    /// </summary>
    public class TpmPipe
    {
        public enum _PIPETYPE { BACKCOMPAT, VISTA, TCP, REMOTE_PIPE, DEVPLATFORM_PIPE }

        /// <summary>Address of the machine whose TPM receives the commands, when not the configured one.</summary>
        public static string Ip;

        private static readonly Dictionary<string, TpmPipe> _pipes = new Dictionary<string, TpmPipe>();
        private static TpmPipe _lastLocal;

        protected string _host;
        protected int _port;
        private TcpClient _client;
        private byte[] _previousCommand;
        private TimeSpan _lastCommandDuration;

        protected TpmPipe() { }

        public byte[] PreviousCommand { get { return _previousCommand; } }
        public TimeSpan LastCommandDuration { get { return _lastCommandDuration; } }

        public static TpmPipe GetPipe(_PIPETYPE type, string dllPath, int timeout, params string[] remote)
        {
            string address = remote != null && remote.Length >= 2 ? remote[0] + ":" + remote[1] : dllPath;
            TpmPipe pipe;
            lock (_pipes)
            {
                if (!_pipes.TryGetValue(address, out pipe))
                {
                    pipe = new TpmRemotePipe();
                    string[] parts = (address ?? "").Split(':');
                    pipe._host = parts[0];
                    int.TryParse(parts.Length > 1 ? parts[1] : "", out pipe._port);
                    _pipes[address] = pipe;
                }
            }
            if (remote == null || remote.Length < 2) _lastLocal = pipe;
            return pipe;
        }

        public static TpmPipe GetDirectPipe(DriverDirect.DRIVER_INTERFACE driverInterface, string[] remote)
        {
            return remote != null ? GetPipe(_PIPETYPE.TCP, null, 0, remote) : _lastLocal;
        }

        public static void DisposePipe(_PIPETYPE type, string dllPath, int timeout)
        {
            lock (_pipes)
            {
                TpmPipe pipe;
                if (dllPath != null && _pipes.TryGetValue(dllPath, out pipe))
                {
                    pipe.Close();
                    _pipes.Remove(dllPath);
                }
            }
        }

        public uint Open()
        {
            uint rc = (uint)TDDL_ERROR._TDDL_ERROR.TDDL_E_ALREADY_OPENED;
            if (_client == null || !_client.Connected)
            {
                try { _client = new TcpClient(_host, _port) { NoDelay = true }; }
                catch (SocketException) { _client = null; return (uint)TDDL_ERROR._TDDL_ERROR.TDDL_E_FAIL; }
                rc = TDDL_ERROR.TDDL_E_SUCCESS;
            }
            _previousCommand = new byte[0];
            return rc;
        }

        protected void Close()
        {
            if (_client != null) _client.Close();
            _client = null;
            _previousCommand = null;
        }

        /// <summary>Sends one command and returns the TPM's whole response.</summary>
        public byte[] TransmitData(byte[] command)
        {
            if (_client == null || !_client.Connected)
            {
                Close();
                if (Open() != TDDL_ERROR.TDDL_E_SUCCESS) throw new IOException("TDDL_E_FAIL: no TPM at " + _host + ":" + _port);
            }
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                NetworkStream stream = _client.GetStream();
                stream.Write(command, 0, command.Length);
                byte[] header = ReadExactly(stream, 6);
                int size = (header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5];
                byte[] response = new byte[Math.Max(size, 6)];
                Array.Copy(header, response, 6);
                Array.Copy(ReadExactly(stream, response.Length - 6), 0, response, 6, response.Length - 6);
                _previousCommand = command;
                // One connection per command: the TPM serves one connection at a time, and its
                // other client (the TIS register interface) takes its turn between commands.
                _client.Close();
                _client = null;
                return response;
            }
            catch (IOException)
            {
                Close();
                throw;
            }
            finally
            {
                _lastCommandDuration = watch.Elapsed;
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(data, read, count - read);
                if (n <= 0) throw new IOException("TDDL_E_IOERROR: connection closed by the TPM");
            }
            return data;
        }

        /// <summary>Sends one request on the TPM's control channel; returns its result code.</summary>
        protected uint Control(uint command, byte[] payload)
        {
            try
            {
                using (TcpClient ctrl = new TcpClient(_host, _port + 1))
                {
                    NetworkStream stream = ctrl.GetStream();
                    byte[] request = new byte[4 + payload.Length];
                    Array.Copy(Utils.Pack.ToBuffer(command), request, 4);
                    Array.Copy(payload, 0, request, 4, payload.Length);
                    stream.Write(request, 0, request.Length);
                    return Utils.Pack.ToUInt32(ReadExactly(stream, 4));
                }
            }
            catch (Exception)
            {
                return (uint)TDDL_ERROR._TDDL_ERROR.TDDL_E_FAIL;
            }
        }

        public uint SetLocality(uint locality)
        {
            return Control(CMD_SET_LOCALITY, new byte[] { (byte)locality });
        }

        /// <summary>
        /// Port of the TPM's TIS register interface on the TPM's host, from the settings
        /// (TPMConfig sets it to read ConfHim.RegisterPort); 0: the TPM has none.
        /// </summary>
        public static Func<int> RegisterPort = () => 0;
        private TcpClient _registers;
        private int _registersPort;

        public virtual uint ReadDword(uint address) { return Register('R', 4, address, 0); }
        public virtual ushort ReadWord(uint address) { return (ushort)Register('R', 2, address, 0); }
        public virtual byte ReadByte(uint address) { return (byte)Register('R', 1, address, 0); }
        public virtual bool WriteDword(uint address, uint value) { return Register('W', 4, address, value) == 1; }
        public virtual bool WriteWord(uint address, ushort value) { return Register('W', 2, address, value) == 1; }
        public virtual bool WriteByte(uint address, byte value) { return Register('W', 1, address, value) == 1; }

        /// <summary>
        /// One register access: op ('R' or 'W'), width in bytes, address and value (big-endian);
        /// the interface answers 4 bytes: the value read, or 1 when the write is done.
        /// </summary>
        private uint Register(char op, byte width, uint address, uint value)
        {
            int port = RegisterPort();
            if (port == 0) throw new IOException("TDDL_E_FAIL: no register interface");
            try
            {
                if (_registers == null || _registersPort != port)
                {
                    if (_registers != null) _registers.Close();
                    _registers = new TcpClient(_host, _registersPort = port) { NoDelay = true };
                }
                byte[] request = new byte[10];
                request[0] = (byte)op;
                request[1] = width;
                Array.Copy(Utils.Pack.ToBuffer(address), 0, request, 2, 4);
                Array.Copy(Utils.Pack.ToBuffer(value), 0, request, 6, 4);
                NetworkStream stream = _registers.GetStream();
                stream.Write(request, 0, request.Length);
                return Utils.Pack.ToUInt32(ReadExactly(stream, 4));
            }
            catch (Exception)
            {
                if (_registers != null) _registers.Close();
                _registers = null;
                throw;
            }
        }

        // Control channel commands of the emulator.
        protected const uint CMD_INIT = 2;
        protected const uint CMD_SET_LOCALITY = 5;
        protected const uint CMD_STOP = 14;
        protected const uint CMD_SET_STATEBLOB = 13;
    }

    /// <summary>Pipe to a TPM on another machine, with its power control.</summary>
    public class TpmRemotePipe : TpmPipe
    {
        /// <summary>Loads the driver on the remote side: here, a fresh connection.</summary>
        public void InitRemotePipe(string dllPathOnRemoteMachine)
        {
            Close();
        }

        /// <summary>Every power transaction ends in a TPM reset: power off, then on.</summary>
        public void PerformPowerTransaction(TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE type)
        {
            Close();
            Control(CMD_INIT, new byte[4]);
        }

        /// <summary>Replaces the TPM's permanent state with the image file's, then powers it on.</summary>
        public void BurnFlashImageOnRemoteHost(string imagePath)
        {
            byte[] image = File.ReadAllBytes(imagePath);
            Close();
            Control(CMD_STOP, new byte[0]);
            byte[] payload = new byte[12 + image.Length];
            Array.Copy(Utils.Pack.ToBuffer((uint)1), 0, payload, 4, 4);
            Array.Copy(Utils.Pack.ToBuffer((uint)image.Length), 0, payload, 8, 4);
            Array.Copy(image, 0, payload, 12, image.Length);
            uint rc = Control(CMD_SET_STATEBLOB, payload);
            Control(CMD_INIT, new byte[4]);
            if (rc != 0) throw new IOException("Burning the image failed: " + rc);
        }
    }
}
