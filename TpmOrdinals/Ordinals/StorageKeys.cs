/*
 * Request and response layouts for creating, loading, evicting and inspecting keys under a parent
 * storage key. Key structures are typed as TPM_KEY_GEN and default to a TPM_KEY12 instance. A
 * caller that needs the older TPM_KEY layout assigns one before packing or reading. Handles stay
 * out of the digest except where noted on TPM_LoadKeyResp.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_CreateWrapKeyReq : TPM_ORD_REQ_AUTH1
    {
        public uint ParentHandle;
        /// <summary>
        /// Usage secret for the new key, sent encrypted with the OSAP shared secret rather than in
        /// clear; DataMigrationAuth is handled the same way.
        /// </summary>
        [Sha1]
        public TPM_AUTHDATA DataUsageAuth = new TPM_AUTHDATA();
        [Sha1]
        public TPM_AUTHDATA DataMigrationAuth = new TPM_AUTHDATA();
        /// <summary>TPM_KEY or TPM_KEY12.</summary>
        [Sha1]
        public TPM_KEY_GEN KeyInfo = new TPM_KEY12();

        public TPM_CreateWrapKeyReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateWrapKey; }
    }

    /// <summary>Also sends TPM_LoadKey (same parameters) when the caller sets Ordinal.</summary>
    public class TPM_LoadKey2Req : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Parent key that unwraps InKey; not hashed.
        /// </summary>
        public uint ParentHandle;
        [Sha1]
        public TPM_KEY_GEN InKey = new TPM_KEY12();

        public TPM_LoadKey2Req() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_LoadKey2; }
    }

    public class TPM_EvictKeyReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// Handle of the key to evict; it is not hashed, and the command carries no session.
        /// </summary>
        public uint EvictHandle;

        public TPM_EvictKeyReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_EvictKey; }
    }

    public class TPM_GetPubKeyReq : TPM_ORD_REQ_AUTH1
    {
        public uint KeyHandle;

        public TPM_GetPubKeyReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetPubKey; }
    }

    public class TPM_KeyControlOwnerReq : TPM_ORD_REQ_AUTH1
    {
        public uint KeyHandle;
        [Sha1]
        public TPM_PUBKEY PubKey = new TPM_PUBKEY();
        /// <summary>
        /// Selects which attribute bit of the key to set; BitValue gives its new state as a
        /// one-byte TPM boolean.
        /// </summary>
        [Sha1]
        public uint BitName;
        [Sha1]
        public byte BitValue;

        public TPM_KeyControlOwnerReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_KeyControlOwner; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_CreateWrapKeyResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>TPM_KEY or TPM_KEY12, as the keyInfo sent.</summary>
        [Sha1]
        public TPM_KEY_GEN WrappedKey = new TPM_KEY12();

        public TPM_CreateWrapKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateWrapKey; }
    }

    public class TPM_LoadKey2Resp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// Handle of the loaded key; for TPM_LoadKey2 it stays outside the response digest.
        /// </summary>
        public uint InKeyHandle;

        public TPM_LoadKey2Resp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_LoadKey2; }
    }

    /// <summary>TPM_LoadKey answers as TPM_LoadKey2, but its handle enters the digest (3S).</summary>
    public class TPM_LoadKeyResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint InKeyHandle;

        public TPM_LoadKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_LoadKey; }
    }

    public class TPM_EvictKeyResp : TPM_ORD_GEN_RESP
    {
        public TPM_EvictKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_EvictKey; }
    }

    public class TPM_GetPubKeyResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// Public part of the key at KeyHandle, included in the response digest.
        /// </summary>
        [Sha1]
        public TPM_PUBKEY PubKey = new TPM_PUBKEY();

        public TPM_GetPubKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetPubKey; }
    }

    public class TPM_KeyControlOwnerResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_KeyControlOwnerResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_KeyControlOwner; }
    }
}
