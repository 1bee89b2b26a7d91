// Stand-in for the TPM's TIS 1.2 register interface (the HIM registers), a device no machine here
// has. It keeps the registers' state for localities 0..4 (locality n at base + 0x1000 * n; the base
// is 64 KiB aligned, so the low 16 address bits pick the register), hands each command completed
// in the data FIFO to the TPM (swtpm, over its command port) and serves the response back through
// the FIFO. VEN_Test, the chip's own echo command, it answers itself.
// Start: mono TisDevice.exe PORT TPMHOST:TPMPORT (listens on 127.0.0.1:PORT, prints "ready").
// Protocol (TpmPipe's register calls): 10-byte requests op ('R' or 'W'), width (1, 2, 4), address,
// value (big-endian), each answered with 4 bytes: the value read, or 1 for a write.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TpmOrdinals.Tddl;

namespace TisDevice
{
    public class TisDevice
    {
        private enum State { Idle, Ready, Reception, Execution, Completion }

        // Register offsets in a locality's 4 KiB page.
        private const uint ACCESS = 0x00, INT_STATUS = 0x10, STS = 0x18, DATA_FIFO = 0x24, DID_VID = 0xF00, RID = 0xF04;
        // TPM_ACCESS bits (tpmEstablishment 1: no trusted process established).
        private const uint ESTABLISHMENT = 0x01, REQUEST_USE = 0x02, PENDING_REQUEST = 0x04, SEIZE = 0x08,
            BEEN_SEIZED = 0x10, ACTIVE_LOCALITY = 0x20, REG_VALID_STS = 0x80;
        // TPM_STS bits; the burst count sits in bits 8..23.
        private const uint EXPECT = 0x08, DATA_AVAIL = 0x10, TPM_GO = 0x20, COMMAND_READY = 0x40, STS_VALID = 0x80;
        // TPM_INT_STATUS bits, set whatever TPM_INT_ENABLE says; writing 1 clears them.
        private const uint DATA_AVAIL_INT = 0x01, LOCALITY_CHANGE_INT = 0x04, COMMAND_READY_INT = 0x80;
        private const int FIFO_SIZE = 64;
        private const uint DID_VID_VALUE = 0x00011234, RID_VALUE = 0x01;   // the stand-in's own ids
        private const uint TPM_BAD_PARAMETER = 3;

        private TpmPipe _tpm;
        private int _active = -1;   // -1: no locality active
        private readonly bool[] _requestUse = new bool[5], _beenSeized = new bool[5];
        private uint _intStatus;
        private State _state;
        private readonly List<byte> _command = new List<byte>();
        private byte[] _response = new byte[0];
        private int _read;
        private int _execution;     // counts commands started and aborts: an aborted command's answer is dropped

        public static void Main(string[] args)
        {
            string[] tpm = args[1].Split(':');
            TisDevice device = new TisDevice { _tpm = TpmPipe.GetPipe(TpmPipe._PIPETYPE.TCP, null, 0, tpm[0], tpm[1]) };
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("ready");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => device.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] request = new byte[10];
                while (ReadAll(stream, request))
                {
                    uint address = Be(request, 2), answer = 1;
                    lock (this)
                    {
                        if (request[0] == 'R') answer = Read(address, request[1]);
                        else Write(address, request[1], Be(request, 6));
                    }
                    byte[] reply = new byte[4];
                    PutBe(reply, 0, answer);
                    stream.Write(reply, 0, 4);
                }
            }
            catch (System.IO.IOException) { }   // the client went away
        }

        private uint Read(uint address, int width)
        {
            int locality = (int)(address & 0xFFFF) >> 12;
            uint offset = address & 0xFFF, ones = width == 4 ? 0xFFFFFFFF : (1u << 8 * width) - 1;
            if (locality > 4) return ones;
            switch (offset)
            {
                case ACCESS:
                    bool othersWait = false;
                    for (int l = 0; l < 5; l++) othersWait |= l != locality && _requestUse[l];
                    return REG_VALID_STS | ESTABLISHMENT | (_active == locality ? ACTIVE_LOCALITY : 0) |
                        (_requestUse[locality] ? REQUEST_USE : 0) | (_beenSeized[locality] ? BEEN_SEIZED : 0) |
                        (othersWait ? PENDING_REQUEST : 0);
                case INT_STATUS: return _intStatus & ones;
                case DID_VID: return DID_VID_VALUE & ones;
                case RID: return RID_VALUE;
                case STS:
                case DATA_FIFO:
                    break;
                default: return 0;
            }
            // TPM_STS and the FIFO answer the active locality only.
            if (locality != _active) return ones;
            bool dataAvail = _state == State.Completion && _read < _response.Length;
            if (offset == STS)
            {
                uint sts = STS_VALID | (_state == State.Ready ? COMMAND_READY : 0) | (dataAvail ? DATA_AVAIL : 0) |
                    (_state == State.Reception && Expecting() ? EXPECT : 0);
                // Burst: room left in the FIFO, or the response bytes it holds; none while executing.
                int burst = _state == State.Execution ? 0 : dataAvail ?
                    Math.Min(FIFO_SIZE - _read % FIFO_SIZE, _response.Length - _read) : FIFO_SIZE - _command.Count % FIFO_SIZE;
                return (sts | (uint)burst << 8) & ones;
            }
            uint data = 0;
            for (int i = 0; i < width; i++)
            {
                data |= (uint)(_state == State.Completion && _read < _response.Length ? _response[_read++] : 0xFF) << 8 * i;
            }
            return data;
        }

        private void Write(uint address, int width, uint value)
        {
            int locality = (int)(address & 0xFFFF) >> 12;
            uint offset = address & 0xFFF;
            if (locality > 4) return;
            if (offset == ACCESS)
            {
                Access(locality, value);
                return;
            }
            // The other registers take writes from the active locality only.
            if (locality != _active) return;
            if (offset == INT_STATUS)
            {
                _intStatus &= ~value;
            }
            else if (offset == STS)
            {
                if ((value & COMMAND_READY) != 0 && _state == State.Idle)
                {
                    _state = State.Ready;
                    _intStatus |= COMMAND_READY_INT;
                }
                else if ((value & COMMAND_READY) != 0 && _state != State.Ready)
                {
                    Idle();   // abort, or the response is done with
                }
                if ((value & TPM_GO) != 0 && _state == State.Reception && !Expecting()) Execute();
            }
            else if (offset == DATA_FIFO && (_state == State.Ready || _state == State.Reception))
            {
                _state = State.Reception;
                // Bytes past the command's size (its header says it) are dropped.
                for (int i = 0; i < width && Expecting(); i++) _command.Add((byte)(value >> 8 * i));
            }
        }

        private void Access(int locality, uint value)
        {
            if ((value & BEEN_SEIZED) != 0) _beenSeized[locality] = false;
            if ((value & SEIZE) != 0 && _active >= 0 && _active < locality)
            {
                _beenSeized[_active] = true;
                Activate(locality, true);
            }
            if ((value & REQUEST_USE) != 0 && _active != locality)
            {
                if (_active < 0) Activate(locality, false);
                else _requestUse[locality] = true;
            }
            if ((value & ACTIVE_LOCALITY) != 0)
            {
                if (_active == locality)
                {
                    // Relinquished: the highest waiting locality takes over.
                    _active = -1;
                    Idle();
                    for (int l = 4; l >= 0 && _active < 0; l--)
                    {
                        if (_requestUse[l]) Activate(l, true);
                    }
                }
                else
                {
                    _requestUse[locality] = false;   // a waiting request is withdrawn
                }
            }
        }

        private void Activate(int locality, bool change)
        {
            _active = locality;
            _requestUse[locality] = false;
            Idle();
            if (change) _intStatus |= LOCALITY_CHANGE_INT;
        }

        private void Idle()
        {
            _state = State.Idle;
            _command.Clear();
            _response = new byte[0];
            _read = 0;
            _execution++;
        }

        /// <summary>More bytes due: fewer than a header, or fewer than the header's size.</summary>
        private bool Expecting()
        {
            return _command.Count < 6 || _command.Count < (_command[2] << 24 | _command[3] << 16 | _command[4] << 8 | _command[5]);
        }

        private void Execute()
        {
            byte[] command = _command.ToArray();
            _command.Clear();
            _state = State.Execution;
            int execution = ++_execution;
            new Thread(() =>
            {
                byte[] response = Answer(command);
                lock (this)
                {
                    if (execution != _execution) return;
                    _response = response;
                    _read = 0;
                    _state = State.Completion;
                    _intStatus |= DATA_AVAIL_INT;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// VEN_Test (size, array, optional delay in ms) is answered with the array reversed after
        /// the delay; every other command goes to the TPM.
        /// </summary>
        private byte[] Answer(byte[] command)
        {
            if (command.Length < 14 || Be(command, 6) != (uint)TpmOrdinals.TPM_ORD.Ordinals.VEN_ORD_Test)
            {
                lock (_tpm) return _tpm.TransmitData(command);
            }
            uint size = Be(command, 10);
            if (size > command.Length - 14) return Reply(TPM_BAD_PARAMETER, new byte[0]);
            byte[] echo = new byte[4 + size];
            PutBe(echo, 0, size);
            for (int i = 0; i < size; i++) echo[4 + i] = command[13 + size - i];
            if (command.Length >= 18 + size) Thread.Sleep((int)Be(command, 14 + (int)size));
            return Reply(0, echo);
        }

        private static byte[] Reply(uint returnCode, byte[] data)
        {
            byte[] reply = new byte[10 + data.Length];
            reply[1] = 0xC4;   // TPM_TAG_RSP_COMMAND
            PutBe(reply, 2, (uint)reply.Length);
            PutBe(reply, 6, returnCode);
            Array.Copy(data, 0, reply, 10, data.Length);
            return reply;
        }

        private static bool ReadAll(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0) return false;
            }
            return true;
        }

        private static uint Be(byte[] b, int i)
        {
            return (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
        }

        private static void PutBe(byte[] b, int i, uint v)
        {
            for (int k = 0; k < 4; k++) b[i + k] = (byte)(v >> 24 - 8 * k);
        }
    }
}
