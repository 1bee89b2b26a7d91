/*
 * Request and response layouts for saving a loaded resource to an external context blob and
 * loading it back, with no authorization session.
 */
using TpmOrdinals.DataStructure;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_SaveContextReq : TPM_ORD_GEN_REQ
    {
        public uint Handle;
        [Sha1]
        public uint ResourceType;
        /// <summary>
        /// Fixed 16-byte label, sent as is, that the TPM keeps inside the saved context.
        /// </summary>
        [Sha1, Size(16)]
        public byte[] Label = new byte[16];

        public TPM_SaveContextReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SaveContext; }
    }

    public class TPM_LoadContextReq : TPM_ORD_GEN_REQ
    {
        public uint EntityHandle;
        [Sha1]
        public byte KeepHandle;
        [Sha1]
        public uint ContextSize;
        /// <summary>
        /// Null until set or read; ContextSize gives its byte length on the wire, and the blob from
        /// a TPM_SaveContextResp can be passed here unchanged.
        /// </summary>
        [Sha1, Size("ContextSize")]
        public TPM_CONTEXT_BLOB ContextBlob;

        public TPM_LoadContextReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_LoadContext; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_SaveContextResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public uint ContextSize;
        [Sha1, Size("ContextSize")]
        public TPM_CONTEXT_BLOB ContextBlob;

        public TPM_SaveContextResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SaveContext; }
    }

    public class TPM_LoadContextResp : TPM_ORD_GEN_RESP
    {
        public uint Handle;

        public TPM_LoadContextResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_LoadContext; }
    }
}
