using TpmOrdinals.DataStructure;

// Vendor ordinals of the Intel TPM; other TPMs answer them with TPM_BAD_ORDINAL.
namespace TpmOrdinals.Ordinals.Request
{
    public class VEN_SetFIPSReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public byte State;

        public VEN_SetFIPSReq() { Ordinal = (uint)TPM_ORD.Ordinals.VEN_ORD_SetFIPS; }
    }

    /// <summary>Echo test: the TPM answers MyArray reversed, after waiting MyDelay.</summary>
    public class VEN_TestReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint MySize;
        [Sha1]
        public byte[] MyArray = new byte[0];
        [Sha1]
        public uint MyDelay;

        public VEN_TestReq() { Ordinal = (uint)TPM_ORD.Ordinals.VEN_ORD_Test; }
    }

    /// <summary>Returns the running transport log digest of a transport session (test only).</summary>
    public class VEN_GetTransportLogReq : TPM_ORD_GEN_REQ
    {
        public uint TransHandle;

        public VEN_GetTransportLogReq() { Ordinal = (uint)TPM_ORD.Ordinals.VEN_ORD_GetTransportLog; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class VEN_SetFIPSResp : TPM_ORD_GEN_RESP
    {
        public VEN_SetFIPSResp() { Ordinal = (uint)TPM_ORD.Ordinals.VEN_ORD_SetFIPS; }
    }

    public class VEN_TestResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public uint MySize;
        [Sha1]
        public byte[] MyArray; // stays null on an error reply (CompareOrdinals relies on it)

        public VEN_TestResp() { Ordinal = (uint)TPM_ORD.Ordinals.VEN_ORD_Test; }
    }

    public class VEN_GetTransportLogResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public TPM_NONCE LogDigest = new TPM_NONCE();

        public VEN_GetTransportLogResp() { Ordinal = (uint)TPM_ORD.Ordinals.VEN_ORD_GetTransportLog; }
    }
}
