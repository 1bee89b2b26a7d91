/*
 * Declares the capability and state structures that TPM_GetCapability and related commands return,
 * with their fields in wire order. Variable-length arrays have no Size attribute and take their
 * length from the integer field just before them, for example VendorSpecificSize for
 * VendorSpecific. Two subclasses, TPM_PERMANENT_FLAGS_INTR and TPM_STCLEAR_FLAGS_INTR, each hold
 * one static instance as the harness's record of the flags. CheckIfEqual compares a set of
 * volatile flags by their five flag bytes.
 */
using TpmOrdinals.DataEnum;

namespace TpmOrdinals.DataStructure
{
    /// <summary>TPM_PERMANENT_FLAGS as TPM_GetCapability(TPM_CAP_FLAG, TPM_CAP_FLAG_PERMANENT) returns it: tag, then one BOOL byte per flag.</summary>
    public class TPM_PERMANENT_FLAGS : TpmStructure
    {
        /// <summary>
        /// Each flag is one BOOL byte, and the byte order of these fields is the order they are
        /// read from the response.
        /// </summary>
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_PERMANENT_FLAGS;
        public byte Disable;
        public byte Ownership;
        public byte Deactivated;
        public byte ReadPubek;
        public byte DisableOwnerClear;
        public byte AllowMaintenance;
        public byte PhysicalPresenceLifetimeLock;
        public byte PhysicalPresenceHWEnable;
        public byte PhysicalPresenceCMDEnable;
        public byte CEKPUsed;
        public byte TPMpost;
        public byte TPMpostLock;
        public byte FIPS;
        public byte Operator;
        public byte EnableRevokeEK;
        public byte NvLocked;
        public byte ReadSRKPub;
        public byte TpmEstablished;
        public byte MaintenanceDone;
        public byte DisableFullDALogicInfo;
    }

    /// <summary>TPM_STCLEAR_FLAGS as TPM_GetCapability(TPM_CAP_FLAG, TPM_CAP_FLAG_VOLATILE) returns it.</summary>
    public class TPM_STCLEAR_FLAGS : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_STCLEAR_FLAGS;
        public byte Deactivated;
        public byte DisableForceClear;
        public byte PhysicalPresence;
        public byte PhysicalPresenceLock;
        public byte BGlobalLock;

        /// <summary>Same flag values (the tag is not compared).</summary>
        public bool CheckIfEqual(TPM_STCLEAR_FLAGS other)
        {
            // A null argument gives false. Otherwise all five flag bytes must match one by one.
            return other != null && Deactivated == other.Deactivated && DisableForceClear == other.DisableForceClear &&
                   PhysicalPresence == other.PhysicalPresence && PhysicalPresenceLock == other.PhysicalPresenceLock &&
                   BGlobalLock == other.BGlobalLock;
        }
    }

    /// <summary>The harness's own record of the permanent flags (one instance).</summary>
    public class TPM_PERMANENT_FLAGS_INTR : TPM_PERMANENT_FLAGS
    {
        /// <summary>
        /// Created when the type is first used and shared by every caller for the life of the
        /// process, so changes made through one GetInstance call are seen by all.
        /// </summary>
        private static readonly TPM_PERMANENT_FLAGS_INTR _instance = new TPM_PERMANENT_FLAGS_INTR();

        /// <summary>
        /// There is no reset, so whoever reads this instance must keep it in step with the TPM.
        /// </summary>
        public static TPM_PERMANENT_FLAGS_INTR GetInstance() { return _instance; }
    }

    /// <summary>The harness's own record of the volatile flags (one instance).</summary>
    public class TPM_STCLEAR_FLAGS_INTR : TPM_STCLEAR_FLAGS
    {
        private static readonly TPM_STCLEAR_FLAGS_INTR _instance = new TPM_STCLEAR_FLAGS_INTR();

        /// <summary>
        /// Like the permanent record, this is one shared instance for the whole process.
        /// </summary>
        public static TPM_STCLEAR_FLAGS_INTR GetInstance() { return _instance; }
    }

    public class TPM_CAP_VERSION_INFO : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_CAP_VERSION_INFO;
        /// <summary>TPM_VERSION: major, minor, revMajor, revMinor.</summary>
        [Size(4)]
        public byte[] Version = new byte[4];
        /// <summary>
        /// The Version array above has Size(4) and so packs as exactly four bytes with no length
        /// prefix.
        /// </summary>
        public ushort SpecLevel;
        public byte ErrataRev;
        [Size(4)]
        public byte[] TpmVendorID = new byte[4];
        public ushort VendorSpecificSize;
        /// <summary>
        /// This array takes its length from VendorSpecificSize just before it, so the two must
        /// agree when packing.
        /// </summary>
        public byte[] VendorSpecific = new byte[0];
    }

    public class TPM_DA_ACTION_TYPE : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DA_ACTION_TYPE;
        /// <summary>
        /// Actions is a bit field of the actions taken once the threshold is reached.
        /// </summary>
        public uint Actions;
    }

    /// <summary>TPM_GetCapability(TPM_CAP_DA_LOGIC) while disableFullDALogicInfo is FALSE.</summary>
    public class TPM_DA_INFO : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DA_INFO;
        public byte State;
        public ushort CurrentCount;
        public ushort ThresholdCount;
        /// <summary>
        /// The action type is nested with its own tag, so it packs as tag plus Actions inside this
        /// structure.
        /// </summary>
        public TPM_DA_ACTION_TYPE ActionAtThreshold = new TPM_DA_ACTION_TYPE();
        public uint ActionDependValue;
        public uint VendorDataSize;
        /// <summary>
        /// The length of VendorData comes from VendorDataSize just before it.
        /// </summary>
        public byte[] VendorData = new byte[0];
    }

    /// <summary>TPM_GetCapability(TPM_CAP_DA_LOGIC) while disableFullDALogicInfo is TRUE.</summary>
    public class TPM_DA_INFO_LIMITED : TpmStructure
    {
        /// <summary>
        /// The limited form leaves out the counts and ActionDependValue but keeps the same state,
        /// action and vendor data fields.
        /// </summary>
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_DA_INFO_LIMITED;
        public byte State;
        public TPM_DA_ACTION_TYPE ActionAtThreshold = new TPM_DA_ACTION_TYPE();
        public uint VendorDataSize;
        public byte[] VendorData = new byte[0];
    }

    public class TPM_CURRENT_TICKS : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_CURRENT_TICKS;
        /// <summary>
        /// The tick count is 64 bits, the only ulong among these structures.
        /// </summary>
        public ulong CurrentTicks;
        public ushort TickRate;
        /// <summary>
        /// The tick nonce ties this count to one tick session, so two values are only comparable
        /// under the same nonce.
        /// </summary>
        public TPM_NONCE TickNonce = new TPM_NONCE();
    }

    public class TPM_COUNTER_VALUE : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_COUNTER_VALUE;
        [Size(4)]
        public byte[] Label = new byte[4];
        public uint Counter;
    }

    /// <summary>What TPM_SaveContext returns; the sensitive part stays encrypted bytes.</summary>
    public class TPM_CONTEXT_BLOB : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_CONTEXTBLOB;
        public uint ResourceType;
        public uint Handle;
        [Size(16)]
        public byte[] Label = new byte[16];
        public uint ContextCount;
        public TPM_DIGEST IntegrityDigest = new TPM_DIGEST();
        public uint AdditionalSize;
        /// <summary>
        /// AdditionalData takes its length from AdditionalSize, and SensitiveData below takes its
        /// length from SensitiveSize.
        /// </summary>
        public byte[] AdditionalData = new byte[0];
        public uint SensitiveSize;
        public byte[] SensitiveData = new byte[0];
    }

    /// <summary>What a signature over a transport log or data covers (fixed "TRAN", "SIGN", ...).</summary>
    public class TPM_SIGN_INFO : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_SIGNINFO;
        [Size(4)]
        public byte[] Fixed = new byte[4];
        public TPM_NONCE Replay = new TPM_NONCE();
        public uint DataLen;
        /// <summary>
        /// Data takes its length from DataLen, so the signed bytes are exactly DataLen long.
        /// </summary>
        public byte[] Data = new byte[0];
    }
}
