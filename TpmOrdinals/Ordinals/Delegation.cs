/*
 * Request and response bodies for the TPM 1.2 delegation ordinals: managing family rows, creating
 * and loading delegation blobs, reading the delegate tables, refreshing verification counts and
 * setting the owner pointer. Size("...") on a field names the length field declared before it, so
 * BlobSize, FamilyTableSize and OutputSize give the byte count of the field that follows.
 * ReadTable, VerifyDelegation and SetOwnerPointer carry no authorization trailer.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_Delegate_ManageReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint FamilyID;
        /// <summary>
        /// Selects the family operation. OpData is read according to it, and RetData in the
        /// response depends on it in the same way.
        /// </summary>
        [Sha1]
        public uint OpCode;
        [Sha1]
        public uint OpDataSize;
        [Sha1]
        public byte[] OpData = new byte[0];

        public TPM_Delegate_ManageReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_Manage; }
    }

    public class TPM_Delegate_CreateKeyDelegationReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Handle of the loaded key being delegated; as a handle it stays out of the Sha1-marked
        /// parameters.
        /// </summary>
        public uint KeyHandle;
        [Sha1]
        public TPM_DELEGATE_PUBLIC PublicInfo = new TPM_DELEGATE_PUBLIC();
        [Sha1]
        public TPM_AUTHDATA DelAuth = new TPM_AUTHDATA();

        public TPM_Delegate_CreateKeyDelegationReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_CreateKeyDelegation; }
    }

    public class TPM_Delegate_CreateOwnerDelegationReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// When true, the TPM raises the family's verification count, so blobs issued under the old
        /// count stop verifying.
        /// </summary>
        [Sha1]
        public byte Increment;
        [Sha1]
        public TPM_DELEGATE_PUBLIC PublicInfo = new TPM_DELEGATE_PUBLIC();
        [Sha1]
        public TPM_AUTHDATA DelAuth = new TPM_AUTHDATA();

        public TPM_Delegate_CreateOwnerDelegationReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_CreateOwnerDelegation; }
    }

    public class TPM_Delegate_LoadOwnerDelegationReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Row of the owner delegate table that receives the blob.
        /// </summary>
        [Sha1]
        public uint Index;
        /// <summary>
        /// Must equal the serialized length of Blob, which Size("BlobSize") ties to it.
        /// </summary>
        [Sha1]
        public uint BlobSize;
        [Sha1, Size("BlobSize")]
        public TPM_DELEGATE_OWNER_BLOB Blob = new TPM_DELEGATE_OWNER_BLOB();

        public TPM_Delegate_LoadOwnerDelegationReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_LoadOwnerDelegation; }
    }

    public class TPM_Delegate_ReadTableReq : TPM_ORD_GEN_REQ
    {
        public TPM_Delegate_ReadTableReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_ReadTable; }
    }

    public class TPM_Delegate_UpdateVerificationReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// InputData holds either a delegation blob or a table row index. The response returns the
        /// updated blob, or no bytes for a table row.
        /// </summary>
        [Sha1]
        public uint InputSize;
        [Sha1]
        public byte[] InputData = new byte[0];

        public TPM_Delegate_UpdateVerificationReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_UpdateVerification; }
    }

    public class TPM_Delegate_VerifyDelegationReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// Length of the delegation blob checked against the current verification count. The
        /// response has no body, so only the return code gives the result.
        /// </summary>
        [Sha1]
        public uint DelegationSize;
        [Sha1]
        public byte[] Delegation = new byte[0];

        public TPM_Delegate_VerifyDelegationReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_VerifyDelegation; }
    }

    public class TPM_SetOwnerPointerReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// With EntityValue, names the entity whose delegation the owner pointer will use, for
        /// example a delegate table row index.
        /// </summary>
        [Sha1]
        public ushort EntityType;
        [Sha1]
        public uint EntityValue;

        public TPM_SetOwnerPointerReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetOwnerPointer; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_Delegate_ManageResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint RetDataSize;
        [Sha1]
        public byte[] RetData = new byte[0];

        public TPM_Delegate_ManageResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_Manage; }
    }

    public class TPM_Delegate_CreateKeyDelegationResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint BlobSize;
        [Sha1, Size("BlobSize")]
        public TPM_DELEGATE_KEY_BLOB Blob = new TPM_DELEGATE_KEY_BLOB();

        public TPM_Delegate_CreateKeyDelegationResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_CreateKeyDelegation; }
    }

    public class TPM_Delegate_CreateOwnerDelegationResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint BlobSize;
        [Sha1, Size("BlobSize")]
        public TPM_DELEGATE_OWNER_BLOB Blob = new TPM_DELEGATE_OWNER_BLOB();

        public TPM_Delegate_CreateOwnerDelegationResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_CreateOwnerDelegation; }
    }

    public class TPM_Delegate_LoadOwnerDelegationResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_Delegate_LoadOwnerDelegationResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_LoadOwnerDelegation; }
    }

    public class TPM_Delegate_ReadTableResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public uint FamilyTableSize;
        [Sha1, Size("FamilyTableSize")]
        public TPM_FAMILY_TABLE FamilyTable = new TPM_FAMILY_TABLE();
        /// <summary>
        /// Byte length of DelegateTable. Each row is a 4-byte index followed by a
        /// TPM_DELEGATE_PUBLIC.
        /// </summary>
        [Sha1]
        public uint DelegateTableSize;
        /// <summary>Rows of (UINT32 index, TPM_DELEGATE_PUBLIC).</summary>
        [Sha1]
        public byte[] DelegateTable = new byte[0];

        public TPM_Delegate_ReadTableResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_ReadTable; }
    }

    public class TPM_Delegate_UpdateVerificationResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint OutputSize;
        [Sha1, Size("OutputSize")]
        public byte[] OutputData; // null for a zero-size output (a table row), as TpmSession expects

        public TPM_Delegate_UpdateVerificationResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_UpdateVerification; }
    }

    public class TPM_Delegate_VerifyDelegationResp : TPM_ORD_GEN_RESP
    {
        public TPM_Delegate_VerifyDelegationResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_VerifyDelegation; }
    }

    public class TPM_SetOwnerPointerResp : TPM_ORD_GEN_RESP
    {
        public TPM_SetOwnerPointerResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetOwnerPointer; }
    }
}
