using TpmOrdinals.DataEnum;

namespace TpmOrdinals.DataStructure
{
    /// <summary>TPM_QUOTE_INFO: what TPM_Quote signs (SHA1 of it).</summary>
    public class TPM_QUOTE_INFO
    {
        [Size(4)]
        public byte[] Version = { 1, 1, 0, 0 };
        [Size(4)]
        public byte[] Fixed = { (byte)'Q', (byte)'U', (byte)'O', (byte)'T' };
        public TPM_DIGEST DigestValue = new TPM_DIGEST();
        public TPM_NONCE ExternalData = new TPM_NONCE();
    }

    /// <summary>TPM_QUOTE_INFO2: what TPM_Quote2 signs (SHA1 of it, followed by the version info if asked).</summary>
    public class TPM_QUOTE_INFO2
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_QUOTE_INFO2;
        [Size(4)]
        public byte[] Fixed = { (byte)'Q', (byte)'U', (byte)'T', (byte)'2' };
        public TPM_NONCE ExternalData = new TPM_NONCE();
        public TPM_PCR_INFO_SHORT InfoShort = new TPM_PCR_INFO_SHORT();
    }

    /// <summary>TPM_ASYM_CA_CONTENTS: EK-encrypted blob of TPM_ActivateIdentity (first form).</summary>
    public class TPM_ASYM_CA_CONTENTS
    {
        public TPM_SYMMETRIC_KEY SessionKey = new TPM_SYMMETRIC_KEY();
        public TPM_DIGEST IdDigest = new TPM_DIGEST();
    }

    /// <summary>TPM_EK_BLOB_ACTIVATE: payload of a TPM_EK_BLOB of type TPM_EK_TYPE_ACTIVATE.</summary>
    public class TPM_EK_BLOB_ACTIVATE
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_EK_BLOB_ACTIVATE;
        public TPM_SYMMETRIC_KEY SessionKey = new TPM_SYMMETRIC_KEY();
        public TPM_DIGEST IdDigest = new TPM_DIGEST();
        public TPM_PCR_INFO_SHORT PcrInfo = new TPM_PCR_INFO_SHORT();
    }

    /// <summary>TPM_EK_BLOB: EK-encrypted blob of TPM_ActivateIdentity (second form).</summary>
    public class TPM_EK_BLOB
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_EK_BLOB;
        public ushort EkType = 0x0001; // TPM_EK_TYPE_ACTIVATE
        public uint BlobSize;
        public byte[] Blob = new byte[0];
    }

    /// <summary>TPM_DAA_ISSUER: digests of the issuer's public DAA values, input of TPM_DAA_Join stage 2 / TPM_DAA_Sign stage 0.</summary>
    public class TPM_DAA_ISSUER
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DAA_ISSUER;
        public TPM_DIGEST DAA_digest_R0 = new TPM_DIGEST();
        public TPM_DIGEST DAA_digest_R1 = new TPM_DIGEST();
        public TPM_DIGEST DAA_digest_S0 = new TPM_DIGEST();
        public TPM_DIGEST DAA_digest_S1 = new TPM_DIGEST();
        public TPM_DIGEST DAA_digest_n = new TPM_DIGEST();
        public TPM_DIGEST DAA_digest_gamma = new TPM_DIGEST();
        [Size(26)]
        public byte[] DAA_generic_q = new byte[26];
    }
}
