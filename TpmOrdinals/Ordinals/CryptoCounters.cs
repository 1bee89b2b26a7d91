/*
 * Request and response bodies for the TPM 1.2 monotonic counter ordinals, with each constructor
 * setting its ordinal. Fields marked Sha1 are the command parameters, in TPM order. The CountID in
 * TPM_CreateCounterResp is the value that the increment, read and release requests pass. Only
 * ReadCounter goes without an authorization trailer.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_CreateCounter: owner-authorised (OSAP/DSAP), EncAuth is the ADIP-encrypted counter secret.</summary>
    public class TPM_CreateCounterReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public TPM_AUTHDATA EncAuth = new TPM_AUTHDATA();
        /// <summary>
        /// Size(4) fixes Label at the TPM's four-byte label field, so the array should keep exactly
        /// four entries.
        /// </summary>
        [Sha1, Size(4)]
        public byte[] Label = new byte[4];

        public TPM_CreateCounterReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateCounter; }
    }

    /// <summary>TPM_IncrementCounter: authorised with the counter secret.</summary>
    public class TPM_IncrementCounterReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// CountID is a parameter in the TPM 1.2 layout rather than a handle, which is why it
        /// carries the Sha1 mark.
        /// </summary>
        [Sha1]
        public uint CountID;

        public TPM_IncrementCounterReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_IncrementCounter; }
    }

    public class TPM_ReadCounterReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint CountID;

        public TPM_ReadCounterReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReadCounter; }
    }

    /// <summary>TPM_ReleaseCounterOwner: owner-authorised.</summary>
    public class TPM_ReleaseCounterOwnerReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint CountID;

        public TPM_ReleaseCounterOwnerReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseCounterOwner; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_CreateCounterResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint CountID;
        /// <summary>
        /// Starting value of the new counter, in the same structure that TPM_ReadCounter and
        /// TPM_IncrementCounter return.
        /// </summary>
        [Sha1]
        public TPM_COUNTER_VALUE CounterValue = new TPM_COUNTER_VALUE();

        public TPM_CreateCounterResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateCounter; }
    }

    public class TPM_IncrementCounterResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_COUNTER_VALUE Count = new TPM_COUNTER_VALUE();

        public TPM_IncrementCounterResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_IncrementCounter; }
    }

    public class TPM_ReadCounterResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public TPM_COUNTER_VALUE Count = new TPM_COUNTER_VALUE();

        public TPM_ReadCounterResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReadCounter; }
    }

    public class TPM_ReleaseCounterOwnerResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_ReleaseCounterOwnerResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseCounterOwner; }
    }
}
