/*
 * Declares request and response classes for changing an entity's authorization secret:
 * TPM_ChangeAuth with two sessions, TPM_ChangeAuthOwner for the owner and SRK secrets, and a
 * two-step asymmetric exchange. In that exchange, TPM_ChangeAuthAsymStart returns an ephemeral key
 * handle that TPM_ChangeAuthAsymFinish then uses. Handle fields carry no [Sha1] attribute while
 * the parameters after them do, in line with TPM 1.2 leaving handles out of the parameter digest.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_ChangeAuth: session 1 authorises the parent, session 2 the entity.</summary>
    public class TPM_ChangeAuthReq : TPM_ORD_REQ_AUTH2
    {
        public uint ParentHandle;
        [Sha1]
        public ushort ProtocolID;
        /// <summary>
        /// NewAuth is the new 20-byte secret, encrypted through the OSAP session's shared secret
        /// (ADIP) rather than sent in clear.
        /// </summary>
        [Sha1]
        public TPM_AUTHDATA NewAuth = new TPM_AUTHDATA();
        /// <summary>
        /// EntityType is TPM_ET_KEY (5) when EncData is a key's encrypted blob or TPM_ET_DATA (3)
        /// for sealed data; EncDataSize must equal EncData.Length.
        /// </summary>
        [Sha1]
        public ushort EntityType;
        [Sha1]
        public uint EncDataSize;
        [Sha1]
        public byte[] EncData = new byte[0];

        public TPM_ChangeAuthReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuth; }
    }

    public class TPM_ChangeAuthOwnerReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public ushort ProtocolID;
        [Sha1]
        public TPM_AUTHDATA NewAuth = new TPM_AUTHDATA();
        /// <summary>
        /// TPM_ET_OWNER (2) changes the owner secret and TPM_ET_SRK (4) the SRK's, the two values
        /// TPM_Const also holds.
        /// </summary>
        [Sha1]
        public ushort EntityType;

        public TPM_ChangeAuthOwnerReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthOwner; }
    }

    public class TPM_ChangeAuthAsymStartReq : TPM_ORD_REQ_AUTH1
    {
        public uint IdHandle;
        [Sha1]
        public TPM_NONCE AntiReplay = new TPM_NONCE();
        [Sha1]
        public TPM_KEY_PARMS TempKey = new TPM_KEY_PARMS();

        public TPM_ChangeAuthAsymStartReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthAsymStart; }
    }

    public class TPM_ChangeAuthAsymFinishReq : TPM_ORD_REQ_AUTH1
    {
        public uint ParentHandle;
        /// <summary>
        /// EphHandle is the value returned in TPM_ChangeAuthAsymStartResp.EphHandle, so Start must
        /// have succeeded before Finish is sent.
        /// </summary>
        public uint EphHandle;
        [Sha1]
        public ushort EntityType;
        [Sha1]
        public TPM_DIGEST NewAuthLink = new TPM_DIGEST();
        [Sha1]
        public uint NewAuthSize;
        [Sha1]
        public byte[] EncNewAuth = new byte[0];
        [Sha1]
        public uint EncDataSize;
        [Sha1]
        public byte[] EncData = new byte[0];

        public TPM_ChangeAuthAsymFinishReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthAsymFinish; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_ChangeAuthResp : TPM_ORD_RESP_AUTH2
    {
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_ChangeAuthResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuth; }
    }

    public class TPM_ChangeAuthOwnerResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_ChangeAuthOwnerResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthOwner; }
    }

    public class TPM_ChangeAuthAsymStartResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_CERTIFY_INFO CertifyInfo = new TPM_CERTIFY_INFO();
        [Sha1]
        public uint SigSize;
        [Sha1]
        public byte[] Sig = new byte[0];
        [Sha1]
        public uint EphHandle;
        [Sha1]
        public TPM_KEY TempKey = new TPM_KEY();

        public TPM_ChangeAuthAsymStartResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthAsymStart; }
    }

    public class TPM_ChangeAuthAsymFinishResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];
        [Sha1]
        public TPM_NONCE SaltNonce = new TPM_NONCE();
        [Sha1]
        public TPM_DIGEST ChangeProof = new TPM_DIGEST();

        public TPM_ChangeAuthAsymFinishResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthAsymFinish; }
    }
}
