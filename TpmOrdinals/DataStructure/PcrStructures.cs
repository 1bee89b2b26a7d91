using TpmOrdinals.DataEnum;

namespace TpmOrdinals.DataStructure
{
    /// <summary>Base of the PCR info structures (TPM_PCR_INFO, _LONG, _SHORT); packs to nothing by itself.</summary>
    public class TPM_PCR_GEN : TpmStructure { }

    public class TPM_PCR_SELECTION : TpmStructure
    {
        public ushort SizeOfSelect = 3;
        /// <summary>Bit n of byte n/8 selects PCR n.</summary>
        public byte[] PcrSelect = new byte[3];

        public TPM_PCR_SELECTION() { }

        /// <summary>PCR bitmap pcrMask (bit n = PCR n) over 3 bytes (24 PCRs), or 2 bytes (PCRs 0-15) when threeBytes is false.</summary>
        public TPM_PCR_SELECTION(int pcrMask, bool threeBytes)
        {
            SizeOfSelect = (ushort)(threeBytes ? 3 : 2);
            PcrSelect = new byte[SizeOfSelect];
            for (int i = 0; i < SizeOfSelect; i++) PcrSelect[i] = (byte)(pcrMask >> (8 * i));
        }
    }

    public class TPM_PCR_INFO : TPM_PCR_GEN
    {
        public TPM_PCR_SELECTION PcrSelection = new TPM_PCR_SELECTION();
        public TPM_DIGEST DigestAtRelease = new TPM_DIGEST();
        public TPM_DIGEST DigestAtCreation = new TPM_DIGEST();
    }

    public class TPM_PCR_INFO_LONG : TPM_PCR_GEN
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_PCR_INFO_LONG;
        public byte LocalityAtCreation = 0x1F;
        public byte LocalityAtRelease = 0x1F;
        public TPM_PCR_SELECTION CreationPCRSelection = new TPM_PCR_SELECTION();
        public TPM_PCR_SELECTION ReleasePCRSelection = new TPM_PCR_SELECTION();
        public TPM_DIGEST DigestAtCreation = new TPM_DIGEST();
        public TPM_DIGEST DigestAtRelease = new TPM_DIGEST();
    }

    public class TPM_PCR_INFO_SHORT : TPM_PCR_GEN
    {
        public TPM_PCR_SELECTION PcrSelection = new TPM_PCR_SELECTION();
        /// <summary>TPM_LOCALITY_SELECTION; 0x1F = any locality.</summary>
        public byte LocalityAtRelease = 0x1F;
        public TPM_DIGEST DigestAtRelease = new TPM_DIGEST();
    }

    /// <summary>Only ever packed (to be hashed): ValueSize counts bytes, 20 per PcrValue.</summary>
    public class TPM_PCR_COMPOSITE : TpmStructure
    {
        public TPM_PCR_SELECTION Select = new TPM_PCR_SELECTION();
        public uint ValueSize;
        public TPM_DIGEST[] PcrValue = new TPM_DIGEST[0];
    }
}
