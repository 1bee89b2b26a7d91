/*
 * Declares request and response pairs for the opt-in commands that physically enable, disable and
 * deactivate the TPM, temporarily deactivate it, allow owner installation, set the operator
 * secret, set the owner disable flag and reset the dictionary-attack lock, plus
 * TSC_PhysicalPresence and TSC_ResetEstablishmentBit. Seven requests derive from TPM_ORD_GEN_REQ
 * and take no session. TPM_SetTempDeactivated, TPM_OwnerSetDisable and TPM_ResetLockValue derive
 * from TPM_ORD_REQ_AUTH1, and their responses from TPM_ORD_RESP_AUTH1, matching the single
 * authorization session those commands take.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TSC_PhysicalPresenceReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// PhysicalPresence is a mask of TPM_PHYSICAL_PRESENCE bits, for example 0x0008 to assert
        /// presence and 0x0010 to deassert it.
        /// </summary>
        [Sha1]
        public ushort PhysicalPresence;

        public TSC_PhysicalPresenceReq() { Ordinal = (uint)TPM_ORD.Ordinals.TSC_ORD_PhysicalPresence; }
    }

    public class TSC_ResetEstablishmentBitReq : TPM_ORD_GEN_REQ
    {
        public TSC_ResetEstablishmentBitReq() { Ordinal = (uint)TPM_ORD.Ordinals.TSC_ORD_ResetEstablishmentBit; }
    }

    public class TPM_PhysicalEnableReq : TPM_ORD_GEN_REQ
    {
        public TPM_PhysicalEnableReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PhysicalEnable; }
    }

    public class TPM_PhysicalDisableReq : TPM_ORD_GEN_REQ
    {
        public TPM_PhysicalDisableReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PhysicalDisable; }
    }

    public class TPM_PhysicalSetDeactivatedReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// State is a TPM_BOOL: 1 sets the permanent deactivated flag, 0 clears it.
        /// </summary>
        [Sha1]
        public byte State;

        public TPM_PhysicalSetDeactivatedReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PhysicalSetDeactivated; }
    }

    /// <summary>TPM_SetTempDeactivated: operator-authorised, or sent with tag RQU_COMMAND under physical presence.</summary>
    public class TPM_SetTempDeactivatedReq : TPM_ORD_REQ_AUTH1
    {
        public TPM_SetTempDeactivatedReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetTempDeactivated; }
    }

    public class TPM_SetOwnerInstallReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// State is a TPM_BOOL for ownerInstall: 1 lets TPM_TakeOwnership run, 0 refuses it.
        /// </summary>
        [Sha1]
        public byte State;

        public TPM_SetOwnerInstallReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetOwnerInstall; }
    }

    public class TPM_SetOperatorAuthReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// The operator secret travels in clear as 20 bytes (Globals.TPM_AUTHDATA_SIZE), since this
        /// command has no session to encrypt it with.
        /// </summary>
        [Sha1]
        public TPM_AUTHDATA OperatorAuth = new TPM_AUTHDATA();

        public TPM_SetOperatorAuthReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetOperatorAuth; }
    }

    public class TPM_OwnerSetDisableReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// DisableState is a TPM_BOOL: 1 disables the TPM, 0 enables it.
        /// </summary>
        [Sha1]
        public byte DisableState;

        public TPM_OwnerSetDisableReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerSetDisable; }
    }

    public class TPM_ResetLockValueReq : TPM_ORD_REQ_AUTH1
    {
        public TPM_ResetLockValueReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ResetLockValue; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TSC_PhysicalPresenceResp : TPM_ORD_GEN_RESP
    {
        public TSC_PhysicalPresenceResp() { Ordinal = (uint)TPM_ORD.Ordinals.TSC_ORD_PhysicalPresence; }
    }

    public class TSC_ResetEstablishmentBitResp : TPM_ORD_GEN_RESP
    {
        public TSC_ResetEstablishmentBitResp() { Ordinal = (uint)TPM_ORD.Ordinals.TSC_ORD_ResetEstablishmentBit; }
    }

    public class TPM_PhysicalEnableResp : TPM_ORD_GEN_RESP
    {
        public TPM_PhysicalEnableResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PhysicalEnable; }
    }

    public class TPM_PhysicalDisableResp : TPM_ORD_GEN_RESP
    {
        public TPM_PhysicalDisableResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PhysicalDisable; }
    }

    public class TPM_PhysicalSetDeactivatedResp : TPM_ORD_GEN_RESP
    {
        public TPM_PhysicalSetDeactivatedResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PhysicalSetDeactivated; }
    }

    public class TPM_SetTempDeactivatedResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_SetTempDeactivatedResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetTempDeactivated; }
    }

    public class TPM_SetOwnerInstallResp : TPM_ORD_GEN_RESP
    {
        public TPM_SetOwnerInstallResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetOwnerInstall; }
    }

    public class TPM_SetOperatorAuthResp : TPM_ORD_GEN_RESP
    {
        public TPM_SetOperatorAuthResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetOperatorAuth; }
    }

    public class TPM_OwnerSetDisableResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_OwnerSetDisableResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerSetDisable; }
    }

    public class TPM_ResetLockValueResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_ResetLockValueResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ResetLockValue; }
    }
}
