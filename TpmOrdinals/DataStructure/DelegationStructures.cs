using TpmOrdinals.DataEnum;
using TpmOrdinals.Utils;

namespace TpmOrdinals.DataStructure
{
    public class TPM_DELEGATIONS : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DELEGATIONS;
        /// <summary>TPM_DEL_OWNER_BITS (1) or TPM_DEL_KEY_BITS (2).</summary>
        public uint DelegateType;
        public uint Per1;
        public uint Per2;
    }

    public class TPM_DELEGATE_PUBLIC : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DELEGATE_PUBLIC;
        /// <summary>TPM_DELEGATE_LABEL.</summary>
        public byte RowLabel;
        public TPM_PCR_INFO_SHORT PcrInfo = new TPM_PCR_INFO_SHORT();
        public TPM_DELEGATIONS Permissions = new TPM_DELEGATIONS();
        public uint FamilyID;
        public uint VerificationCount;

        public TPM_DELEGATE_PUBLIC() { }

        public TPM_DELEGATE_PUBLIC(TPM_DELEGATE_PUBLIC other) { Pack.ToObject(Pack.ToBuffer(other), this); }
    }

    /// <summary>
    /// The sensitive area of a delegation blob. In a blob the TPM made this area is encrypted and
    /// usually longer: Remainder keeps the bytes past AuthValue, so such a blob packs back unchanged.
    /// </summary>
    public class TPM_DELEGATE_SENSITIVE : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DELEGATE_SENSITIVE;
        public TPM_AUTHDATA AuthValue = new TPM_AUTHDATA();
        public byte[] Remainder = new byte[0];
    }

    /// <summary>Owner delegation blob. Blobs are dictionary keys of the harness: equality stays by reference.</summary>
    public class TPM_DELEGATE_OWNER_BLOB : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DELEGATE_OWNER_BLOB;
        public TPM_DELEGATE_PUBLIC Pub = new TPM_DELEGATE_PUBLIC();
        public TPM_DIGEST IntegrityDigest = new TPM_DIGEST();
        public uint AdditionalSize;
        public byte[] AdditionalArea = new byte[0];
        public uint SensitiveSize;
        [Size("SensitiveSize")]
        public TPM_DELEGATE_SENSITIVE SensitiveArea = new TPM_DELEGATE_SENSITIVE();

        public TPM_DELEGATE_OWNER_BLOB() { SensitiveSize = Pack.Size(SensitiveArea); }

        public TPM_DELEGATE_OWNER_BLOB(TPM_DELEGATE_OWNER_BLOB other) { Pack.ToObject(Pack.ToBuffer(other), this); }

        /// <summary>Blobs key the harness's delegation tables and are looked up from parsed copies: equal by wire bytes.</summary>
        public override bool Equals(object obj) { return SameWire(obj); }

        public override int GetHashCode() { return (int)Pub.FamilyID; }
    }

    /// <summary>Key delegation blob; equal by wire bytes as the owner blob.</summary>
    public class TPM_DELEGATE_KEY_BLOB : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DELG_KEY_BLOB;
        public TPM_DELEGATE_PUBLIC Pub = new TPM_DELEGATE_PUBLIC();
        public TPM_DIGEST IntegrityDigest = new TPM_DIGEST();
        public TPM_DIGEST PubKeyDigest = new TPM_DIGEST();
        public uint AdditionalSize;
        public byte[] AdditionalArea = new byte[0];
        public uint SensitiveSize;
        public byte[] SensitiveArea = new byte[0];

        public TPM_DELEGATE_KEY_BLOB() { }

        public TPM_DELEGATE_KEY_BLOB(TPM_DELEGATE_KEY_BLOB other) { Pack.ToObject(Pack.ToBuffer(other), this); }

        public override bool Equals(object obj) { return SameWire(obj); }

        public override int GetHashCode() { return (int)Pub.FamilyID; }
    }

    public class TPM_FAMILY_LABEL : TpmStructure
    {
        public byte Label;

        public TPM_FAMILY_LABEL() { }

        public TPM_FAMILY_LABEL(byte label) { Label = label; }
    }

    public class TPM_FAMILY_TABLE_ENTRY : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_FAMILY_TABLE_ENTRY;
        public TPM_FAMILY_LABEL FamilyLabel = new TPM_FAMILY_LABEL();
        public uint FamilyID;
        public uint FamilyVerificationCount;
        /// <summary>TPM_FAMFLAG_* bits.</summary>
        public uint Flags;

        public TPM_FAMILY_TABLE_ENTRY() { }

        public TPM_FAMILY_TABLE_ENTRY(TPM_FAMILY_LABEL familyLabel, uint familyID, uint verificationCount, uint flags)
        {
            FamilyLabel = familyLabel;
            FamilyID = familyID;
            FamilyVerificationCount = verificationCount;
            Flags = flags;
        }
    }

    /// <summary>The family table of TPM_Delegate_ReadTable: entries up to the end of the given size.</summary>
    public class TPM_FAMILY_TABLE : TpmStructure
    {
        public TPM_FAMILY_TABLE_ENTRY[] FamilyTableRow = new TPM_FAMILY_TABLE_ENTRY[0];

        public TPM_FAMILY_TABLE() { }

        public TPM_FAMILY_TABLE(TPM_FAMILY_TABLE other)
        {
            // A table the TPM did not return (size 0) has no rows.
            FamilyTableRow = other == null || other.FamilyTableRow == null ? null : (TPM_FAMILY_TABLE_ENTRY[])other.FamilyTableRow.Clone();
        }
    }
}
