/*
 * Declares request and response classes for taking and clearing ownership, and for reading the EK
 * or SRK public key under owner authorization. Owner-authorised commands use the AUTH1 bases.
 * TPM_ForceClear and TPM_DisableForceClear use the general bases, since in TPM 1.2 they depend on
 * physical presence rather than a session.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_TakeOwnershipReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// ProtocolID is TPM_PID_OWNER (5). EncOwnerAuth and EncSrkAuth are the owner and SRK
        /// secrets encrypted with the EK public key, so with a 2048-bit EK each size field is 256.
        /// </summary>
        [Sha1]
        public ushort ProtocolID;
        [Sha1]
        public uint EncOwnerAuthSize;
        [Sha1]
        public byte[] EncOwnerAuth = new byte[0];
        [Sha1]
        public uint EncSrkAuthSize;
        [Sha1]
        public byte[] EncSrkAuth = new byte[0];
        /// <summary>
        /// The declared type TPM_KEY_GEN allows another key form to be assigned in place of the
        /// TPM_KEY12 created here.
        /// </summary>
        [Sha1]
        public TPM_KEY_GEN SrkParams = new TPM_KEY12();

        public TPM_TakeOwnershipReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_TakeOwnership; }
    }

    public class TPM_OwnerClearReq : TPM_ORD_REQ_AUTH1
    {
        public TPM_OwnerClearReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerClear; }
    }

    public class TPM_ForceClearReq : TPM_ORD_GEN_REQ
    {
        public TPM_ForceClearReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ForceClear; }
    }

    public class TPM_DisableOwnerClearReq : TPM_ORD_REQ_AUTH1
    {
        public TPM_DisableOwnerClearReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DisableOwnerClear; }
    }

    public class TPM_DisableForceClearReq : TPM_ORD_GEN_REQ
    {
        public TPM_DisableForceClearReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DisableForceClear; }
    }

    /// <summary>TPM_OwnerReadInternalPub: KeyHandle is TPM_KH_EK or TPM_KH_SRK, a parameter (2S).</summary>
    public class TPM_OwnerReadInternalPubReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Accepts TPM_KH_EK (0x40000006) or TPM_KH_SRK (0x40000000).
        /// </summary>
        [Sha1]
        public uint KeyHandle;

        public TPM_OwnerReadInternalPubReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerReadInternalPub; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_TakeOwnershipResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// Holds the SRK's public part as a TPM_KEY, returned without the private portion.
        /// </summary>
        [Sha1]
        public TPM_KEY SrkPub = new TPM_KEY();

        public TPM_TakeOwnershipResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_TakeOwnership; }
    }

    public class TPM_OwnerClearResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_OwnerClearResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerClear; }
    }

    public class TPM_ForceClearResp : TPM_ORD_GEN_RESP
    {
        public TPM_ForceClearResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ForceClear; }
    }

    public class TPM_DisableOwnerClearResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_DisableOwnerClearResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DisableOwnerClear; }
    }

    public class TPM_DisableForceClearResp : TPM_ORD_GEN_RESP
    {
        public TPM_DisableForceClearResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DisableForceClear; }
    }
}
