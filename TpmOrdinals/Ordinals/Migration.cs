/*
 * Request and response bodies for plain and certified (CMK) key migration. The plain path runs
 * AuthorizeMigrationKey, whose TPM_MIGRATIONKEYAUTH feeds CreateMigrationBlob; its Random and
 * OutData then go to ConvertMigrationBlob. The CMK path runs ApproveMA, whose HMAC becomes
 * MigrationAuthorityApproval in CMK_CreateKey. CMK_CreateTicket and CMK_CreateBlob produce the
 * tickets and blob that CMK_ConvertMigration consumes. Two responses inherit
 * ConvertMigrationBlobResp to reuse its OutDataSize and OutData layout.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_AuthorizeMigrationKeyReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Migration scheme the key is authorized for, such as migrate or rewrap; the TPM binds it
        /// into the returned TPM_MIGRATIONKEYAUTH.
        /// </summary>
        [Sha1]
        public ushort MigrationScheme;
        [Sha1]
        public TPM_PUBKEY MigrationKey = new TPM_PUBKEY();

        public TPM_AuthorizeMigrationKeyReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_AuthorizeMigrationKey; }
    }

    /// <summary>Trailer1: parent key, Trailer2: migration auth of the key.</summary>
    public class TPM_CreateMigrationBlobReq : TPM_ORD_REQ_AUTH2
    {
        /// <summary>
        /// Handle of the loaded parent that wraps EncData; as a handle it is left out of the Sha1
        /// parameters.
        /// </summary>
        public uint ParentHandle;
        [Sha1]
        public ushort MigrationType;
        /// <summary>
        /// Must be the structure returned by TPM_AuthorizeMigrationKey, unchanged, because the TPM
        /// checks its digest before migrating.
        /// </summary>
        [Sha1]
        public TPM_MIGRATIONKEYAUTH MigrationKeyAuth = new TPM_MIGRATIONKEYAUTH();
        [Sha1]
        public uint EncDataSize;
        /// <summary>
        /// Wrapped blob of the key to migrate, with EncDataSize as its length.
        /// </summary>
        [Sha1]
        public byte[] EncData = new byte[0];

        public TPM_CreateMigrationBlobReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateMigrationBlob; }
    }

    public class TPM_ConvertMigrationBlobReq : TPM_ORD_REQ_AUTH1
    {
        public uint ParentHandle;
        [Sha1]
        public uint InDataSize;
        [Sha1]
        public byte[] InData = new byte[0];
        /// <summary>
        /// The Random output of CreateMigrationBlob, passed back unchanged. For the migrate scheme
        /// the TPM combines it with the decrypted InData to recover the key.
        /// </summary>
        [Sha1]
        public uint RandomSize;
        [Sha1]
        public byte[] Random = new byte[0];

        public TPM_ConvertMigrationBlobReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ConvertMigrationBlob; }
    }

    public class TPM_MigrateKeyReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Handle of the migration authority key, which decrypts inData before the TPM re-encrypts
        /// it to PubKey.
        /// </summary>
        public uint MaKeyHandle;
        [Sha1]
        public TPM_PUBKEY PubKey = new TPM_PUBKEY();
        [Sha1]
        public uint inDataSize;
        [Sha1]
        public byte[] inData = new byte[0];

        public TPM_MigrateKeyReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_MigrateKey; }
    }

    public class TPM_CMK_SetRestrictionsReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Flags deciding which kinds of delegation may use certified migratable keys.
        /// </summary>
        [Sha1]
        public uint Restriction;

        public TPM_CMK_SetRestrictionsReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_SetRestrictions; }
    }

    public class TPM_CMK_ApproveMAReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Digest of the TPM_MSA_COMPOSITE listing the approved migration authorities. The HMAC
        /// returned for it goes into TPM_CMK_CreateKey.
        /// </summary>
        [Sha1]
        public TPM_DIGEST MigrationAuthorityDigest = new TPM_DIGEST();

        public TPM_CMK_ApproveMAReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_ApproveMA; }
    }

    public class TPM_CMK_CreateKeyReq : TPM_ORD_REQ_AUTH1
    {
        public uint ParentHandle;
        [Sha1]
        public TPM_AUTHDATA DataUsageAuth = new TPM_AUTHDATA();
        [Sha1]
        public TPM_KEY12 KeyInfo = new TPM_KEY12();
        /// <summary>
        /// The OutData of TPM_CMK_ApproveMA for this same MigrationAuthorityDigest; the TPM refuses
        /// the key if the two do not match.
        /// </summary>
        [Sha1]
        public TPM_DIGEST MigrationAuthorityApproval = new TPM_DIGEST();
        [Sha1]
        public TPM_DIGEST MigrationAuthorityDigest = new TPM_DIGEST();

        public TPM_CMK_CreateKeyReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateKey; }
    }

    public class TPM_CMK_CreateTicketReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public TPM_PUBKEY VerificationKey = new TPM_PUBKEY();
        /// <summary>
        /// Digest that the SignatureValue, made with VerificationKey, covers. The resulting
        /// SigTicket goes on to TPM_CMK_CreateBlob.
        /// </summary>
        [Sha1]
        public TPM_DIGEST SignedData = new TPM_DIGEST();
        [Sha1]
        public uint SignatureValueSize;
        [Sha1]
        public byte[] SignatureValue = new byte[0];

        public TPM_CMK_CreateTicketReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateTicket; }
    }

    public class TPM_CMK_CreateBlobReq : TPM_ORD_REQ_AUTH1
    {
        public uint ParentHandle;
        [Sha1]
        public ushort MigrationType;
        [Sha1]
        public TPM_MIGRATIONKEYAUTH MigrationKeyAuth = new TPM_MIGRATIONKEYAUTH();
        /// <summary>
        /// Digest of the source key's public part, which binds the blob to the key being migrated.
        /// </summary>
        [Sha1]
        public TPM_DIGEST PubSourceKeyDigest = new TPM_DIGEST();
        [Sha1]
        public uint MsaListSize;
        /// <summary>Packed TPM_MSA_COMPOSITE.</summary>
        [Sha1]
        public byte[] MsaList = new byte[0];
        /// <summary>
        /// Both tickets travel here as sized byte arrays, while CMK_ConvertMigration takes them as
        /// a TPM_CMK_AUTH and a digest. Each size must equal its array length.
        /// </summary>
        [Sha1]
        public uint RestrictTicketSize;
        [Sha1]
        public byte[] RestrictTicket = new byte[0];
        [Sha1]
        public uint SigTicketSize;
        [Sha1]
        public byte[] SigTicket = new byte[0];
        [Sha1]
        public uint EncDataSize;
        [Sha1]
        public byte[] EncData = new byte[0];

        public TPM_CMK_CreateBlobReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateBlob; }
    }

    public class TPM_CMK_ConvertMigrationReq : TPM_ORD_REQ_AUTH1
    {
        public uint ParentHandle;
        /// <summary>
        /// Restriction ticket as a structure; it matches the bytes sent as RestrictTicket to
        /// CMK_CreateBlob.
        /// </summary>
        [Sha1]
        public TPM_CMK_AUTH RestrictTicket = new TPM_CMK_AUTH();
        [Sha1]
        public TPM_DIGEST SigTicket = new TPM_DIGEST();
        [Sha1]
        public TPM_KEY12 MigratedKey = new TPM_KEY12();
        [Sha1]
        public uint MsaListSize;
        /// <summary>Packed TPM_MSA_COMPOSITE.</summary>
        [Sha1]
        public byte[] MsaList = new byte[0];
        /// <summary>
        /// The Random returned by CMK_CreateBlob, passed back unchanged so the TPM can unmask
        /// MigratedKey.
        /// </summary>
        [Sha1]
        public uint RandomSize;
        [Sha1]
        public byte[] Random = new byte[0];

        public TPM_CMK_ConvertMigrationReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_ConvertMigration; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_AuthorizeMigrationKeyResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_MIGRATIONKEYAUTH OutData = new TPM_MIGRATIONKEYAUTH();

        public TPM_AuthorizeMigrationKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_AuthorizeMigrationKey; }
    }

    public class TPM_CreateMigrationBlobResp : TPM_ORD_RESP_AUTH2
    {
        [Sha1]
        public uint RandomSize;
        [Sha1]
        public byte[] Random = new byte[0];
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_CreateMigrationBlobResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateMigrationBlob; }
    }

    public class TPM_ConvertMigrationBlobResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_ConvertMigrationBlobResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ConvertMigrationBlob; }
    }

    /// <summary>
    /// Inherits OutDataSize and OutData and changes only the ordinal. The derived constructor runs
    /// after the base one, so its ordinal remains.
    /// </summary>
    public class TPM_MigrateKeyResp : TPM_ConvertMigrationBlobResp
    {
        public TPM_MigrateKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_MigrateKey; }
    }

    public class TPM_CMK_SetRestrictionsResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_CMK_SetRestrictionsResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_SetRestrictions; }
    }

    public class TPM_CMK_ApproveMAResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>TPM_HMAC outData.</summary>
        [Sha1]
        public TPM_DIGEST OutData = new TPM_DIGEST();

        public TPM_CMK_ApproveMAResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_ApproveMA; }
    }

    public class TPM_CMK_CreateKeyResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_KEY12 WrappedKey = new TPM_KEY12();

        public TPM_CMK_CreateKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateKey; }
    }

    public class TPM_CMK_CreateTicketResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_DIGEST SigTicket = new TPM_DIGEST();

        public TPM_CMK_CreateTicketResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateTicket; }
    }

    public class TPM_CMK_CreateBlobResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint RandomSize;
        [Sha1]
        public byte[] Random = new byte[0];
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_CMK_CreateBlobResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateBlob; }
    }

    public class TPM_CMK_ConvertMigrationResp : TPM_ConvertMigrationBlobResp
    {
        public TPM_CMK_ConvertMigrationResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CMK_ConvertMigration; }
    }
}
