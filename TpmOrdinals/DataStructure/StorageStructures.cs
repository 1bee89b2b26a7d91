using TpmOrdinals.DataEnum;
using TpmOrdinals.DataType;

namespace TpmOrdinals.DataStructure
{
    /// <summary>
    /// Common part of TPM_STORED_DATA and TPM_STORED_DATA12, which differ on the wire only in their
    /// first 4 bytes (TPM_STRUCT_VER 1.1.0.0, or tag TPM_TAG_STORED_DATA12 + et); the seal info is kept as its bytes.
    /// </summary>
    public class TPM_STORED_GEN : TpmStructure
    {
        [Size(4)]
        protected byte[] _head = new byte[4];
        public uint SealInfoSize;
        [Size("SealInfoSize")]
        public byte[] SealInfo = new byte[0];
        public uint EncDataSize;
        public byte[] EncData = new byte[0];
    }

    public class TPM_STORED_DATA : TPM_STORED_GEN
    {
        public TPM_STORED_DATA() { _head = new byte[] { 1, 1, 0, 0 }; }
    }

    public class TPM_STORED_DATA12 : TPM_STORED_GEN
    {
        public TPM_STORED_DATA12() { _head = new byte[] { 0, (byte)TPM_STRUCTURE_TAG.TPM_TAG_STORED_DATA12, 0, 0 }; }

        /// <summary>TPM_ENTITY_TYPE of the encryption of encData (0: not encrypted by an ADIP scheme).</summary>
        public ushort Et { get { return (ushort)(_head[2] << 8 | _head[3]); } }
    }

    /// <summary>What TPM_Bind encrypts: version, payload TPM_PT_BIND and the data (only packed).</summary>
    public class TPM_BOUND_DATA : TpmStructure
    {
        [Size(4)]
        public byte[] Version = { 1, 1, 0, 0 };
        public byte Payload = (byte)TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE.TPM_PT_BIND;
        public byte[] PayloadData = new byte[0];

        public TPM_BOUND_DATA() { }

        public TPM_BOUND_DATA(byte[] payloadData) { PayloadData = payloadData; }
    }

    public class TPM_NV_ATTRIBUTES : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_NV_ATTRIBUTES;
        public uint Attributes;
    }

    public class TPM_NV_DATA_PUBLIC : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_NV_DATA_PUBLIC;
        public uint NvIndex;
        public TPM_PCR_INFO_SHORT PcrInfoRead = new TPM_PCR_INFO_SHORT();
        public TPM_PCR_INFO_SHORT PcrInfoWrite = new TPM_PCR_INFO_SHORT();
        public TPM_NV_ATTRIBUTES Permission = new TPM_NV_ATTRIBUTES();
        public byte ReadSTClear;
        public byte WriteSTClear;
        public byte WriteDefine;
        public uint DataSize;
    }
}
