/*
 * Request and response layouts for reading a 20-byte DIR register and for writing it with owner
 * authorization, both addressed by dirIndex.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_DirReadReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint dirIndex;

        public TPM_DirReadReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DirRead; }
    }

    public class TPM_DirWriteAuthReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint dirIndex;
        /// <summary>
        /// New 20-byte value for the register; the reply carries only the session trailer, with no
        /// output field.
        /// </summary>
        [Sha1]
        public TPM_DIGEST newContents = new TPM_DIGEST();

        public TPM_DirWriteAuthReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DirWriteAuth; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_DirReadResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public TPM_DIGEST dirContent = new TPM_DIGEST();

        public TPM_DirReadResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DirRead; }
    }

    public class TPM_DirWriteAuthResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_DirWriteAuthResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DirWriteAuth; }
    }
}
