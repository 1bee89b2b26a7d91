/*
 * Request and response layouts for defining NV index spaces and for reading and writing their
 * data. Plain WriteValue and ReadValue are authorized by the owner, and the Auth variants by the
 * index's own secret. Each write and read names the index, a byte offset into it and a byte count.
 * TPM_NV_ReadValueAuthResp reuses the fields of TPM_NV_ReadValueResp and changes only the ordinal.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

// Owner- or index-authorised; the code also sends DefineSpace, WriteValue and ReadValue with tag
// RQU_COMMAND (no session), which Pack packs without the trailer.
namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_NV_DefineSpaceReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Carries the space's index, PCR restrictions, permissions and data size.
        /// </summary>
        [Sha1]
        public TPM_NV_DATA_PUBLIC PubInfo = new TPM_NV_DATA_PUBLIC();
        /// <summary>
        /// Secret for the new index, sent encrypted with the OSAP shared secret.
        /// </summary>
        [Sha1]
        public TPM_AUTHDATA EncAuth = new TPM_AUTHDATA();

        public TPM_NV_DefineSpaceReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_DefineSpace; }
    }

    public class TPM_NV_WriteValueReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint NvIndex;
        /// <summary>
        /// Byte offset into the index; with Offset 0 and DataSize 8, Data fills bytes 0 to 7 of the
        /// space.
        /// </summary>
        [Sha1]
        public uint Offset;
        [Sha1]
        public uint DataSize;
        [Sha1]
        public byte[] Data = new byte[0];

        public TPM_NV_WriteValueReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_WriteValue; }
    }

    public class TPM_NV_WriteValueAuthReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint NvIndex;
        [Sha1]
        public uint Offset;
        [Sha1]
        public uint DataSize;
        [Sha1]
        public byte[] Data = new byte[0];

        public TPM_NV_WriteValueAuthReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_WriteValueAuth; }
    }

    public class TPM_NV_ReadValueReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint NvIndex;
        [Sha1]
        public uint Offset;
        /// <summary>
        /// Number of bytes wanted, starting at Offset; the reply returns them in Data, with their
        /// count in DataSize.
        /// </summary>
        [Sha1]
        public uint DataSize;

        public TPM_NV_ReadValueReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_ReadValue; }
    }

    public class TPM_NV_ReadValueAuthReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint NvIndex;
        [Sha1]
        public uint Offset;
        [Sha1]
        public uint DataSize;

        public TPM_NV_ReadValueAuthReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_ReadValueAuth; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_NV_DefineSpaceResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_NV_DefineSpaceResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_DefineSpace; }
    }

    public class TPM_NV_WriteValueResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_NV_WriteValueResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_WriteValue; }
    }

    public class TPM_NV_WriteValueAuthResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_NV_WriteValueAuthResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_WriteValueAuth; }
    }

    public class TPM_NV_ReadValueResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// Count of bytes in Data that the TPM returned.
        /// </summary>
        [Sha1]
        public uint DataSize;
        [Sha1]
        public byte[] Data = new byte[0];

        public TPM_NV_ReadValueResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_ReadValue; }
    }

    public class TPM_NV_ReadValueAuthResp : TPM_NV_ReadValueResp
    {
        public TPM_NV_ReadValueAuthResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_NV_ReadValueAuth; }
    }
}
