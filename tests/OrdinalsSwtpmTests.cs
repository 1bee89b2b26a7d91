/*
 * Sends TPM 1.2 request objects, serialized by Pack.ToBuffer, through the fixture's pipe to a
 * software TPM and parses the answers back with Pack.ToObject. The abstract base holds the fixture
 * and the helpers; Boot (power cycle, then TPM_Startup) runs first in most tests, and
 * PhysicalEnable follows it where presence matters. The fixture is shared by every test of a
 * class, so each test sets up the state it needs rather than relying on another test's. One class
 * uses a TPM without owner; the other takes an owned fixture for its OSAP session.
 */
using System;
using System.Linq;
using TpmOrdinals;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Tddl;
using TpmOrdinals.Utils;
using Xunit;

namespace Tests
{
    /// <summary>Admin, session and NV ordinals of TpmOrdinals sent to a real swtpm through TpmPipe and Pack.</summary>
    public abstract class OrdinalsSwtpmBase
    {
        // TPM 1.2 constants (Part 2).
        protected const ushort TPM_ST_CLEAR = 1, PP_CMD_ENABLE = 0x0020, PP_PRESENT = 0x0008;
        protected const uint TPM_CAP_FLAG = 4, TPM_CAP_FLAG_PERMANENT = 0x108, TPM_CAP_FLAG_VOLATILE = 0x109, TPM_CAP_VERSION_VAL = 0x1A;
        /// <summary>
        /// NV_INDEX is the space defined, written and read in NvSpaceAndOiapSession; the two error
        /// codes are compared with TPM return codes.
        /// </summary>
        protected const uint TPM_RT_AUTH = 2, TPM_NV_PER_PPWRITE = 1, TPM_BAD_ORDINAL = 0x0A, TPM_INVALID_POSTINIT = 0x26, NV_INDEX = 0x00011101;

        /// <summary>
        /// One instance per test class through IClassFixture, so TPM state carries over between
        /// that class's tests.
        /// </summary>
        protected readonly SwtpmFixture _tpm;

        protected OrdinalsSwtpmBase(SwtpmFixture tpm) { _tpm = tpm; }

        /// <summary>
        /// Returns the raw response bytes without parsing, which lets a test cut them short.
        /// </summary>
        protected byte[] Transmit(TPM_ORD_GEN_REQ req) { return _tpm.Pipe.TransmitData(Pack.ToBuffer(req)); }

        /// <summary>Sends req, parses the answer into resp (which must succeed) and returns the TPM's return code.</summary>
        protected uint Send(TPM_ORD_GEN_REQ req, TPM_ORD_GEN_RESP resp)
        {
            // Only the parse must succeed (0); a TPM error code still parses and is returned, so
            // callers can expect codes such as TPM_INVALID_POSTINIT.
            Assert.Equal(0u, Pack.ToObject(Transmit(req), resp));
            return resp.ReturnCode;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the fixture's pipe is not a TpmRemotePipe.
        /// </summary>
        protected void PowerCycle()
        {
            ((TpmRemotePipe)_tpm.Pipe).PerformPowerTransaction(TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE.POWER_TRANSACTION_G3);
        }

        /// <summary>Power cycle and TPM_Startup(CLEAR): every test starts from the same volatile state.</summary>
        protected void Boot()
        {
            PowerCycle();
            // Without this startup every command after the power cycle gets TPM_INVALID_POSTINIT,
            // as PowerCycleNeedsStartup checks.
            Assert.Equal(0u, Send(new TPM_StartupReq { StartupType = TPM_ST_CLEAR }, new TPM_StartupResp()));
        }

        /// <summary>Physical presence asserted by command, then TPM_PhysicalEnable.</summary>
        protected void PhysicalEnable()
        {
            // Command-based presence is enabled first, then asserted; TPM_PhysicalEnable is sent
            // only after both succeed.
            Assert.Equal(0u, Send(new TSC_PhysicalPresenceReq { PhysicalPresence = PP_CMD_ENABLE }, new TSC_PhysicalPresenceResp()));
            Assert.Equal(0u, Send(new TSC_PhysicalPresenceReq { PhysicalPresence = PP_PRESENT }, new TSC_PhysicalPresenceResp()));
            Assert.Equal(0u, Send(new TPM_PhysicalEnableReq(), new TPM_PhysicalEnableResp()));
        }

        /// <summary>
        /// Only subCap[0] is used and any further values are ignored; with none, SubCap and
        /// SubCapSize are left unset.
        /// </summary>
        protected TPM_GetCapabilityResp GetCapability(uint capArea, params uint[] subCap)
        {
            TPM_GetCapabilityReq req = new TPM_GetCapabilityReq { CapArea = capArea };
            if (subCap.Length > 0)
            {
                req.SubCap = Pack.ToBuffer(subCap[0]);
                // The size field is taken from the packed length, so the two always agree.
                req.SubCapSize = (uint)req.SubCap.Length;
            }
            TPM_GetCapabilityResp resp = new TPM_GetCapabilityResp();
            Assert.Equal(0u, Send(req, resp));
            // The response's declared size must match the bytes actually parsed.
            Assert.Equal(resp.RespSize, (uint)resp.Resp.Length);
            return resp;
        }

        /// <summary>
        /// Parses the flag capability's payload into a new T; the test fails if parsing fails.
        /// </summary>
        protected T Flags<T>(uint subCap) where T : new()
        {
            T flags = new T();
            Assert.Equal(0u, Pack.ToObject(GetCapability(TPM_CAP_FLAG, subCap).Resp, flags));
            return flags;
        }

        /// <summary>
        /// True when at least one byte is nonzero, showing that the TPM filled the nonce.
        /// </summary>
        protected static bool NonZero(TPM_NONCE nonce) { return nonce.Nonce.Any(b => b != 0); }

        /// <summary>
        /// The resource type marks the handle as an auth session; the TPM code is returned so a
        /// second flush can be expected to fail.
        /// </summary>
        protected uint Flush(uint handle)
        {
            return Send(new TPM_FlushSpecificReq { Handle = handle, ResourceType = TPM_RT_AUTH }, new TPM_FlushSpecificResp());
        }
    }

    /// <summary>A TPM without owner (fresh state).</summary>
    public class OrdinalsSwtpmTests : OrdinalsSwtpmBase, IClassFixture<SwtpmFixture>
    {
        public OrdinalsSwtpmTests(SwtpmFixture tpm) : base(tpm) { }

        [Fact]
        public void PowerCycleNeedsStartup()
        {
            // Power cycled without startup: the same capability request is refused, then accepted
            // once TPM_Startup has run.
            PowerCycle();
            TPM_GetCapabilityReq req = new TPM_GetCapabilityReq { CapArea = TPM_CAP_VERSION_VAL };
            Assert.Equal(TPM_INVALID_POSTINIT, Send(req, new TPM_GetCapabilityResp()));
            Assert.Equal(0u, Send(new TPM_StartupReq { StartupType = TPM_ST_CLEAR }, new TPM_StartupResp()));
            Assert.Equal(0u, Send(req, new TPM_GetCapabilityResp()));
            // The pipe must also accept a change to locality 0 afterwards.
            Assert.Equal(0u, _tpm.Pipe.SetLocality(0));
        }

        [Fact]
        public void CapabilityRandomAndPhysicalPresence()
        {
            Boot();
            TPM_CAP_VERSION_INFO version = new TPM_CAP_VERSION_INFO();
            Assert.Equal(0u, Pack.ToObject(GetCapability(TPM_CAP_VERSION_VAL).Resp, version));
            // The first two version bytes must be 1 and 2.
            Assert.Equal(new byte[] { 1, 2 }, version.Version.Take(2)); // TPM 1.2
            Assert.Equal(4, version.TpmVendorID.Length);

            TPM_GetRandomReq random = new TPM_GetRandomReq { bytesRequested = 16 };
            TPM_GetRandomResp randomResp = new TPM_GetRandomResp();
            Assert.Equal(0u, Send(random, randomResp));
            Assert.Equal(16u, randomResp.RandomBytesSize);
            Assert.Equal(16, randomResp.RandomBytes.Length);

            // Truncated: the header size no longer matches, or (size patched) the data runs short.
            byte[] cut = Transmit(random).Take(10 + 4 + 15).ToArray();
            // The response is 10 header bytes, a 4-byte size and 16 random bytes, 30 bytes in all;
            // cut to 29, the header still declares 30, so parsing fails.
            Assert.Equal(1u, Pack.ToObject(cut, new TPM_GetRandomResp()));
            // Offset 5 is the low byte of the big-endian size at offsets 2 to 5; setting it to 29
            // makes the header match, yet the 16 declared random bytes no longer fit in the 15
            // left.
            cut[5] = (byte)cut.Length;
            Assert.Equal(1u, Pack.ToObject(cut, new TPM_GetRandomResp()));

            PhysicalEnable();
            // Physical presence was just enabled, so the permanent and volatile flags should show
            // it.
            TPM_PERMANENT_FLAGS permanent = Flags<TPM_PERMANENT_FLAGS>(TPM_CAP_FLAG_PERMANENT);
            Assert.Equal(1, permanent.PhysicalPresenceCMDEnable);
            Assert.Equal(0, permanent.Disable);
            TPM_STCLEAR_FLAGS volatileFlags = Flags<TPM_STCLEAR_FLAGS>(TPM_CAP_FLAG_VOLATILE);
            Assert.Equal(1, volatileFlags.PhysicalPresence);
            Assert.Equal(0, volatileFlags.PhysicalPresenceLock);
        }

        [Fact]
        public void NvSpaceAndOiapSession()
        {
            Boot();
            PhysicalEnable();

            // No owner and nvLocked FALSE: define, write and read need no authorization.
            TPM_NV_DefineSpaceReq define = new TPM_NV_DefineSpaceReq { Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND };
            // Data size, index and permission make up the public info of the space.
            define.PubInfo.NvIndex = NV_INDEX;
            define.PubInfo.DataSize = 8;
            define.PubInfo.Permission.Attributes = TPM_NV_PER_PPWRITE; // some write permission is required
            // 20 bytes, the length of a SHA-1 digest.
            define.EncAuth = new TPM_AUTHDATA(Enumerable.Repeat((byte)0x5A, 20).ToArray());
            Assert.Equal(0u, Send(define, new TPM_NV_DefineSpaceResp()));

            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // DataSize must equal the 8 bytes supplied; the tag is the plain one, so no
            // authorization block is sent.
            TPM_NV_WriteValueReq write = new TPM_NV_WriteValueReq { NvIndex = NV_INDEX, DataSize = 8, Data = data, Tag = define.Tag };
            Assert.Equal(0u, Send(write, new TPM_NV_WriteValueResp()));
            TPM_NV_ReadValueResp read = new TPM_NV_ReadValueResp();
            // Offset 2 with size 6 returns bytes 3 to 8, which is data.Skip(2).
            Assert.Equal(0u, Send(new TPM_NV_ReadValueReq { NvIndex = NV_INDEX, Offset = 2, DataSize = 6, Tag = define.Tag }, read));
            Assert.Equal(6u, read.DataSize);
            Assert.Equal(data.Skip(2), read.Data);

            TPM_OIAPResp oiap = new TPM_OIAPResp();
            Assert.Equal(0u, Send(new TPM_OIAPReq(), oiap));
            // A successful OIAP must yield a nonzero handle and a nonzero even nonce.
            Assert.NotEqual(0u, oiap.AuthHandle);
            Assert.True(NonZero(oiap.NonceEven));
            Assert.Equal(0u, Flush(oiap.AuthHandle));
            // After the first flush the handle no longer exists, so flushing it again must fail.
            Assert.NotEqual(0u, Flush(oiap.AuthHandle));
        }

        [Fact]
        public void VendorOrdinalIsRejected()
        {
            Boot();
            // MySize matches the 10 bytes of MyArray.
            VEN_TestReq req = new VEN_TestReq { MySize = 10, MyArray = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray() };
            VEN_TestResp resp = new VEN_TestResp();
            Assert.Equal(TPM_BAD_ORDINAL, Send(req, resp));
            // The refusal carries no payload, so MyArray stays null after parsing.
            Assert.Null(resp.MyArray);
        }
    }

    /// <summary>libtpms opens OSAP sessions only once an SRK exists, hence an owned TPM.</summary>
    public class OrdinalsSwtpmOwnedTests : OrdinalsSwtpmBase, IClassFixture<OwnedSwtpmFixture>
    {
        private const ushort TPM_ET_OWNER = 0x0002;
        private const uint TPM_KH_OWNER = 0x40000001;

        public OrdinalsSwtpmOwnedTests(OwnedSwtpmFixture tpm) : base(tpm) { }

        [Fact]
        public void OsapSession()
        {
            Boot();
            TPM_OSAPReq req = new TPM_OSAPReq { EntityType = TPM_ET_OWNER, EntityValue = TPM_KH_OWNER };
            // The odd nonce is filled with random bytes in the array the request already holds.
            new Random().NextBytes(req.NonceOddOSAP.Nonce);
            TPM_OSAPResp osap = new TPM_OSAPResp();
            Assert.Equal(0u, Send(req, osap));
            Assert.NotEqual(0u, osap.AuthHandle);
            // Both even nonces, the session's and the OSAP one, must be filled.
            Assert.True(NonZero(osap.NonceEven) && NonZero(osap.NonceEvenOSAP));
            Assert.Equal(0u, Flush(osap.AuthHandle));
            // A flushed session handle is gone, so a second flush fails.
            Assert.NotEqual(0u, Flush(osap.AuthHandle));
        }
    }
}
