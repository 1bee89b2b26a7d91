/*
 * Declares the key structures and the structures built from keys. TPM_KEY_GEN holds the fields
 * TPM_KEY and TPM_KEY12 share, while the four-byte _head, set by each subclass constructor, tells
 * them apart. The PcrInfo property decodes the raw PcrInfoBytes as long or short PCR info
 * according to _head. In the same way, TPM_KEY_PARMS keeps its parameters as raw bytes and reads
 * or writes them as TPM_RSA_KEY_PARMS through RsaKeyParms, so KeyLength on a key passes through
 * both layers. The remaining classes cover public and private key parts, handle lists, certify
 * info and migration data.
 */
using System.Xml.Serialization;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataType;
using TpmOrdinals.Utils;

namespace TpmOrdinals.DataStructure
{
    /// <summary>
    /// Common part of TPM_KEY and TPM_KEY12, which differ on the wire only in their first 4 bytes
    /// (TPM_STRUCT_VER 1.1.0.0, or tag TPM_TAG_KEY12 + fill) and in the kind of PCR info, kept as its bytes.
    /// </summary>
    public class TPM_KEY_GEN : TpmStructure
    {
        [Size(4)]
        protected byte[] _head = new byte[4];
        public ushort KeyUsage = (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE;
        public uint KeyFlags;
        public byte AuthDataUsage = (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS;
        public TPM_KEY_PARMS AlgorithmParms = new TPM_KEY_PARMS();
        public uint PcrInfoSize;
        [Size("PcrInfoSize")]
        public byte[] PcrInfoBytes = new byte[0];
        public TPM_STORE_PUBKEY PubKey = new TPM_STORE_PUBKEY();
        public uint EncDataSize;
        /// <summary>
        /// EncData takes its length from EncDataSize just before it.
        /// </summary>
        public byte[] EncData = new byte[0];

        /// <summary>RSA key length in bits, as held in AlgorithmParms.Parms.</summary>
        public uint KeyLength
        {
            // Each read decodes Parms again, and the result is 0 when Parms do not parse as RSA
            // parameters.
            get { TPM_RSA_KEY_PARMS rsa = AlgorithmParms.RsaKeyParms; return rsa == null ? 0 : rsa.KeyLength; }
            set
            {
                // The getter returns a new object on each call, so the changed value counts only
                // because it is written back through the setter, which also rewrites Parms and
                // ParmSize.
                TPM_RSA_KEY_PARMS rsa = AlgorithmParms.RsaKeyParms ?? new TPM_RSA_KEY_PARMS();
                rsa.KeyLength = value;
                AlgorithmParms.RsaKeyParms = rsa;
            }
        }

        /// <summary>Takes over every field of key (e.g. the key the TPM returned).</summary>
        public void Copy(TPM_KEY_GEN key)
        {
            // Only _head and AlgorithmParms are copied in depth. PcrInfoBytes, PubKey and EncData
            // stay shared with the source key.
            _head = (byte[])key._head.Clone();
            KeyUsage = key.KeyUsage;
            KeyFlags = key.KeyFlags;
            AuthDataUsage = key.AuthDataUsage;
            AlgorithmParms = new TPM_KEY_PARMS();
            AlgorithmParms.Copy(key.AlgorithmParms);
            PcrInfoSize = key.PcrInfoSize;
            PcrInfoBytes = key.PcrInfoBytes;
            PubKey = key.PubKey;
            EncDataSize = key.EncDataSize;
            EncData = key.EncData;
        }

        /// <summary>
        /// The PCR info: TPM_PCR_INFO_LONG in a TPM_KEY12, TPM_PCR_INFO in a TPM_KEY, null when absent.
        /// Setting it also sets PcrInfoSize.
        /// </summary>
        [XmlIgnore]
        public TPM_PCR_GEN PcrInfo
        {
            get
            {
                if (PcrInfoBytes == null || PcrInfoBytes.Length == 0) return null;
                // The kind of PCR info is chosen from _head. A head of 0 followed by the KEY12 tag
                // decodes as TPM_PCR_INFO_LONG, and any other head decodes as TPM_PCR_INFO.
                TPM_PCR_GEN info = _head[0] == 0 && _head[1] == (byte)TPM_STRUCTURE_TAG.TPM_TAG_KEY12 ? new TPM_PCR_INFO_LONG() : (TPM_PCR_GEN)new TPM_PCR_INFO();
                Pack.ToObject(PcrInfoBytes, info);
                return info;
            }
            set
            {
                // Setting null stores an empty array, which makes PcrInfoSize 0.
                PcrInfoBytes = value == null ? new byte[0] : Pack.ToBuffer(value);
                PcrInfoSize = (uint)PcrInfoBytes.Length;
            }
        }
    }

    /// <summary>TPM_KEY (1.1 key structure).</summary>
    public class TPM_KEY : TPM_KEY_GEN
    {
        public TPM_KEY() { _head = new byte[] { 1, 1, 0, 0 }; }

        /// <summary>TPM_STRUCT_VER, 1.1.0.0.</summary>
        public byte[] Version { get { return _head; } set { _head = value; } }
    }

    /// <summary>TPM_KEY12 (1.2 key structure). A fresh one is a 2048-bit RSA storage key.</summary>
    public class TPM_KEY12 : TPM_KEY_GEN
    {
        /// <summary>
        /// The last two bytes are the zero fill.
        /// </summary>
        public TPM_KEY12() { _head = new byte[] { 0, (byte)TPM_STRUCTURE_TAG.TPM_TAG_KEY12, 0, 0 }; }

        /// <summary>A key of the given usage, with the schemes that usage requires.</summary>
        public TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE usage) : this()
        {
            KeyUsage = (ushort)usage;
            // A signing or identity key gets no encryption scheme and PKCS#1 v1.5 SHA-1 signing. A
            // legacy key gets OAEP together with that signature scheme. Any other usage, storage
            // or binding for example, gets OAEP and no signature scheme.
            bool signs = usage == TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING || usage == TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY;
            AlgorithmParms.EncScheme = signs ? TPM_ENC_SCHEME.TPM_ES_NONE : TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1;
            AlgorithmParms.SigScheme = signs || usage == TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY
                ? TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1 : TPM_SIG_SCHEME.TPM_SS_NONE;
        }
    }

    public class TPM_KEY_PARMS : TpmStructure
    {
        /// <summary>
        /// By default the key is RSA with OAEP encryption and no signing.
        /// </summary>
        public uint AlgorithmID = TPM_ALGORITHM_ID.TPM_ALG_RSA;
        public ushort EncScheme = TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1;
        public ushort SigScheme = TPM_SIG_SCHEME.TPM_SS_NONE;
        public uint ParmSize;
        public byte[] Parms = new byte[0];

        /// <summary>RSA, OAEP, no signature, default TPM_RSA_KEY_PARMS (2048 bits).</summary>
        public TPM_KEY_PARMS() { RsaKeyParms = new TPM_RSA_KEY_PARMS(); }

        /// <summary>
        /// The exponent must not be null, since its length becomes ExponentSize.
        /// </summary>
        public TPM_KEY_PARMS(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID algorithmId, TPM_KEY_USAGE._TPM_ENC_SCHEME encScheme,
                             TPM_KEY_USAGE._TPM_SIG_SCHEME sigScheme, byte[] exponent, int keyLength)
        {
            AlgorithmID = (uint)algorithmId;
            EncScheme = (ushort)encScheme;
            SigScheme = (ushort)sigScheme;
            TPM_RSA_KEY_PARMS rsa = new TPM_RSA_KEY_PARMS();
            rsa.KeyLength = (uint)keyLength;
            rsa.Exponent = exponent;
            rsa.ExponentSize = (uint)exponent.Length;
            RsaKeyParms = rsa;
        }

        /// <summary>Parms read as TPM_RSA_KEY_PARMS (null if they hold none); setting it rewrites Parms and ParmSize.</summary>
        public TPM_RSA_KEY_PARMS RsaKeyParms
        {
            get
            {
                TPM_RSA_KEY_PARMS rsa = new TPM_RSA_KEY_PARMS();
                // Only a 0 result from Pack.ToObject counts as a successful read. Any other result
                // gives null.
                return Parms != null && Pack.ToObject(Parms, rsa) == 0 ? rsa : null;
            }
            set
            {
                // A null value, or one that packs to null, leaves empty Parms with ParmSize 0.
                Parms = Pack.ToBuffer(value) ?? new byte[0];
                ParmSize = (uint)Parms.Length;
            }
        }

        public void Copy(TPM_KEY_PARMS parms)
        {
            AlgorithmID = parms.AlgorithmID;
            EncScheme = parms.EncScheme;
            SigScheme = parms.SigScheme;
            ParmSize = parms.ParmSize;
            // Parms is cloned, so the two parameter sets share no bytes, and null Parms stay null.
            Parms = parms.Parms == null ? null : (byte[])parms.Parms.Clone();
        }
    }

    public class TPM_RSA_KEY_PARMS : TpmStructure
    {
        /// <summary>
        /// The defaults describe a 2048-bit key with two primes.
        /// </summary>
        public uint KeyLength = 2048;
        public uint NumPrimes = 2;
        /// <summary>0: the default exponent 2^16+1.</summary>
        public uint ExponentSize;
        public byte[] Exponent = new byte[0];
    }

    public class TPM_STORE_PUBKEY : TpmStructure
    {
        public uint KeyLength;
        /// <summary>
        /// Key takes its length from KeyLength just before it, counted in bytes rather than bits.
        /// </summary>
        public byte[] Key = new byte[0];
    }

    public class TPM_STORE_PRIVKEY : TpmStructure
    {
        public uint KeyLength;
        public byte[] Key = new byte[0];
    }

    public class TPM_PUBKEY : TpmStructure
    {
        public TPM_KEY_PARMS AlgorithmParms = new TPM_KEY_PARMS();
        public TPM_STORE_PUBKEY PubKey = new TPM_STORE_PUBKEY();

        public TPM_PUBKEY() { }

        public TPM_PUBKEY(TPM_KEY_PARMS algorithmParms, TPM_STORE_PUBKEY pubKey)
        {
            AlgorithmParms = algorithmParms;
            PubKey = pubKey;
        }
    }

    /// <summary>Private part of a key, encrypted into TPM_KEY.encData.</summary>
    public class TPM_STORE_ASYMKEY : TpmStructure
    {
        /// <summary>
        /// The payload type is the first byte of the private part. It defaults to an asymmetric
        /// key.
        /// </summary>
        public byte Payload = (byte)TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE.TPM_PT_ASYM;
        public TPM_AUTHDATA UsageAuth = new TPM_AUTHDATA();
        public TPM_AUTHDATA MigrationAuth = new TPM_AUTHDATA();
        public TPM_DIGEST PubDataDigest = new TPM_DIGEST();
        public TPM_STORE_PRIVKEY PrivKey = new TPM_STORE_PRIVKEY();
    }

    /// <summary>TPM_KEY_HANDLE_LIST, also the shape of the TPM_CAP_HANDLE lists.</summary>
    public class TPM_KEY_HANDLE_LIST : TpmStructure
    {
        public ushort Loaded;
        /// <summary>
        /// The handle array takes its length from Loaded just before it.
        /// </summary>
        public uint[] Handle = new uint[0];

        /// <summary>
        /// Lists are equal when their wire bytes match. Equal lists then have the same Loaded
        /// value, so hashing by Loaded keeps equal lists in the same bucket.
        /// </summary>
        public override bool Equals(object obj) { return SameWire(obj); }

        public override int GetHashCode() { return Loaded; }
    }

    /// <summary>Base of TPM_CERTIFY_INFO and TPM_CERTIFY_INFO2 (no common wire field).</summary>
    public class TPM_CERTIFY_INFO_GEN : TpmStructure { }

    public class TPM_CERTIFY_INFO : TPM_CERTIFY_INFO_GEN
    {
        [Size(4)]
        public byte[] Version = { 1, 1, 0, 0 };
        public ushort KeyUsage;
        public uint KeyFlags;
        public byte AuthDataUsage;
        public TPM_KEY_PARMS AlgorithmParms = new TPM_KEY_PARMS();
        public TPM_DIGEST PubkeyDigest = new TPM_DIGEST();
        public TPM_NONCE Data = new TPM_NONCE();
        public byte ParentPCRStatus;
        public uint PCRInfoSize;
        [Size("PCRInfoSize")]
        public byte[] PCRInfo = new byte[0];

        public TPM_CERTIFY_INFO() { }

        /// <summary>The key's part of the certify info; PubkeyDigest and Data are left to the caller.</summary>
        public TPM_CERTIFY_INFO(TPM_KEY_GEN key)
        {
            KeyUsage = key.KeyUsage;
            KeyFlags = key.KeyFlags;
            AuthDataUsage = key.AuthDataUsage;
            // The parameters are copied in depth, but PCRInfo below shares the key's own array.
            AlgorithmParms.Copy(key.AlgorithmParms);
            PCRInfoSize = key.PcrInfoSize;
            PCRInfo = key.PcrInfoBytes;
        }

        public override bool Equals(object obj) { return SameWire(obj); }

        /// <summary>
        /// Equal wire bytes imply equal KeyUsage, so this hash agrees with Equals.
        /// </summary>
        public override int GetHashCode() { return KeyUsage; }
    }

    public class TPM_CERTIFY_INFO2 : TPM_CERTIFY_INFO_GEN
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_CERTIFY_INFO2;
        /// <summary>
        /// The fill byte keeps KeyUsage at the same place as in other 1.2 structures and is
        /// normally 0.
        /// </summary>
        public byte Fill;
        public byte PayloadType;
        public ushort KeyUsage;
        public uint KeyFlags;
        public byte AuthDataUsage;
        public TPM_KEY_PARMS AlgorithmParms = new TPM_KEY_PARMS();
        public TPM_DIGEST PubkeyDigest = new TPM_DIGEST();
        public TPM_NONCE Data = new TPM_NONCE();
        /// <summary>
        /// ParentPCRStatus is a single byte here, where KeyHandle keeps the same fact as a bool.
        /// </summary>
        public byte ParentPCRStatus;
        public uint PCRInfoSize;
        [Size("PCRInfoSize")]
        public byte[] PCRInfo = new byte[0];
        public uint MigrationAuthoritySize;
        /// <summary>
        /// MigrationAuthority takes its length from MigrationAuthoritySize just before it.
        /// </summary>
        public byte[] MigrationAuthority = new byte[0];
    }

    public class TPM_MIGRATIONKEYAUTH : TpmStructure
    {
        public TPM_PUBKEY MigrationKey = new TPM_PUBKEY();
        public ushort MigrationScheme;
        public TPM_DIGEST Digest = new TPM_DIGEST();
    }

    public class TPM_CMK_AUTH : TpmStructure
    {
        public TPM_DIGEST MigrationAuthorityDigest = new TPM_DIGEST();
        public TPM_DIGEST DestinationKeyDigest = new TPM_DIGEST();
        public TPM_DIGEST SourceKeyDigest = new TPM_DIGEST();
    }

    public class TPM_MSA_COMPOSITE : TpmStructure
    {
        public uint MSAlist;
        /// <summary>
        /// The digest array takes its length from MSAlist just before it.
        /// </summary>
        public TPM_DIGEST[] MigAuthDigest = new TPM_DIGEST[0];
    }

    /// <summary>Encrypted with the ephemeral key in TPM_ChangeAuthAsymFinish.</summary>
    public class TPM_CHANGEAUTH_VALIDATE : TpmStructure
    {
        public TPM_AUTHDATA NewAuthSecret = new TPM_AUTHDATA();
        public TPM_NONCE N1 = new TPM_NONCE();
    }

    public class TPM_SYMMETRIC_KEY : TpmStructure
    {
        public uint AlgId;
        public ushort EncScheme;
        public ushort Size;
        /// <summary>
        /// Data takes its length from the Size field just before it.
        /// </summary>
        public byte[] Data = new byte[0];
    }
}
