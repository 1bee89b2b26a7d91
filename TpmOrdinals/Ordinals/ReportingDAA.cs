/*
 * Messages for the staged DAA join and sign protocols. The caller repeats one ordinal with
 * successive Stage values against the session at Handle. The two inputs and OutputData mean
 * different things at each stage.
 */
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_DAA_Join: one stage of the DAA join protocol, owner authorized.</summary>
    public class TPM_DAA_JoinReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// DAA session handle; as a handle it carries no Sha1 mark.
        /// </summary>
        public uint Handle;
        [Sha1]
        public byte Stage;
        [Sha1]
        public uint InputSize0;
        [Sha1]
        public byte[] InputData0 = new byte[0];
        [Sha1]
        public uint InputSize1;
        [Sha1]
        public byte[] InputData1 = new byte[0];

        public TPM_DAA_JoinReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DAA_Join; }
    }

    /// <summary>TPM_DAA_Sign: one stage of the DAA sign protocol, owner authorized.</summary>
    public class TPM_DAA_SignReq : TPM_ORD_REQ_AUTH1
    {
        public uint Handle;
        /// <summary>
        /// Picks the protocol step. InputSize0 and InputSize1 must match their arrays, and either
        /// may be zero when a step takes no input.
        /// </summary>
        [Sha1]
        public byte Stage;
        [Sha1]
        public uint InputSize0;
        [Sha1]
        public byte[] InputData0 = new byte[0];
        [Sha1]
        public uint InputSize1;
        [Sha1]
        public byte[] InputData1 = new byte[0];

        public TPM_DAA_SignReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DAA_Sign; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_DAA_JoinResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint OutputSize;
        [Sha1]
        public byte[] OutputData = new byte[0];

        public TPM_DAA_JoinResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DAA_Join; }
    }

    /// <summary>
    /// Reuses the Join layout of OutputSize and OutputData; only the ordinal changes.
    /// </summary>
    public class TPM_DAA_SignResp : TPM_DAA_JoinResp
    {
        public TPM_DAA_SignResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DAA_Sign; }
    }
}
