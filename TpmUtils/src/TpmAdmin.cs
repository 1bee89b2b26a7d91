using System;
using Utils;
using TpmOrdinals;
using TpmOrdinals.DataType;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataEnum;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using TpmOrdinals.DataInternal;

namespace TpmUtils
{
    /// <summary>
    /// This class implements the Administration commands
    /// </summary>
    public class TpmAdmin : TpmUtils
    {

        #region Private Members
        // keeps an up to date copy of the TPM flags, to minimize access to TPM when reading/(writing) the flags
        private TPM_PERMANENT_FLAGS_INTR _prFlags;
        private TPM_STCLEAR_FLAGS_INTR _stFlags;
        private uint _startup;
        private uint _selfTest;
        private bool _owner;
        private ushort[] _FWVersion;
        private uint _lastStartUpReturnCode;
        
        //default values of command duration, used in wait loops
        private uint[] _commandDuration = { 
                                            2000000,
                                            5000000, 
                                            600000000 };
        #endregion

        #region Private Methods
        private TpmAdmin()
        {
            _prFlags = TPM_PERMANENT_FLAGS_INTR.GetInstance();
            _stFlags = TPM_STCLEAR_FLAGS_INTR.GetInstance();
            _selfTest = 0;
            _startup = 0;
            if (TpmUtils._tpmConfig.ConfAdmin.FwVersion == null || TpmUtils._tpmConfig.ConfAdmin.FwVersion == "")
            {
                _FWVersion = new ushort[4];
            }
            else
            {
                string s = string.Copy(_tpmConfig.ConfAdmin.FwVersion);
                string[] frags;
                _FWVersion = new ushort[4];
                frags = s.Split('.');
                for (int i = 0; i < frags.Length; i++)
                {
                    _FWVersion[i] = ushort.Parse(frags[i]);
                }
            }
        }
        #endregion

        #region Public Static Methods
        /// <summary>
        /// returns the single instance of the administration commands
        /// </summary>
        public static TpmAdmin GetInstance()
        {
            // The single instance is created lazily and stored in the static field of the base
            // class. Other utilities reach it through TpmUtils._tpmAdmin.
            if (TpmUtils._tpmAdmin == null)
            {
                TpmUtils._tpmAdmin = new TpmAdmin();
            }
            return TpmUtils._tpmAdmin;
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// this command is used to start and stop the TPM
        /// </summary>
        /// <param name="startupType">Value used to indicate the
        /// shutdown / startup mode of the TPM</param>
        /// <returns>the return code</returns>
        private uint Startup(ushort startupType)
        {
            TPM_StartupReq req = new TPM_StartupReq();
            TPM_StartupResp resp = new TPM_StartupResp();

            req.StartupType = startupType;
            TpmGeneral.SendTpmOrdinal(req, resp);
            return resp.ReturnCode;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// this command saves state.
        /// </summary>
        /// <returns>the return code.TPM_SaveStateResp.returnCode.0 is success</returns>
        public uint SaveState() {
            TPM_SaveStateReq req = new TPM_SaveStateReq();
            TPM_SaveStateResp resp = new TPM_SaveStateResp();

            TpmGeneral.SendTpmOrdinal(req, resp);
            return resp.ReturnCode;
        }
        #endregion


        #region State

        //S0- Powered Down
        //Nothing to do

        //S7 - Active - Unowned - Enabled
        /// <summary>
        /// this command must be called at TPM Startup.
        /// The function is design in a way that if it was called before the test than no more init are done.
        /// </summary>
        /// <returns>the return code.TPM_SelfTestFullResp.returnCode.0 is success</returns>
        public uint TPMInit()
        {
            // The clear startup type is passed with the self-test enabled, which is the normal
            // full init.
            int stType = (int)TPM_STARTUP_TYPE._TPM_STARTUP_TYPE.TPM_ST_CLEAR;
            return TPMInit((TPM_STARTUP_TYPE._TPM_STARTUP_TYPE)(UInt16)stType, true);
        }

        /// <summary>
        /// this command must be called at TPM Startup.
        /// </summary>
        /// <param name="ToDoSelfTest">Indicates if the global SelfTest needs to be done</param>
        /// <returns>the return code.TPM_SelfTestFullResp.returnCode.0 is success</returns>
        public uint TPMInit(TPM_STARTUP_TYPE._TPM_STARTUP_TYPE stType, params bool[] ToDoSelfTest)
        {
            
            _logger.LogMessage("Trying to start TPM with Startup Type = " + Common.StartupTypeOutput((ushort)stType), Message.Severity.Debug);
            InternalInitOnStartup(stType);

            uint status = Startup((ushort)stType);
            // The raw startup code is kept, including TPM_INVALID_POSTINIT, so tests can read it
            // through LastStartUpReturnCode even when TPMInit reports success.
            _lastStartUpReturnCode = status;

            if (0 != status)
            {
                // A startup sent twice in one power cycle returns TPM_INVALID_POSTINIT. This is
                // treated as "already started" and the self-test and PCR setup still run. Every
                // other non-zero code aborts here.
                if (TPM_RC.TPM_INVALID_POSTINIT == status)
                {
                    _logger.LogMessage("The TPM start up was already done", Message.Severity.Debug);
                }
                else
                {
                    _logger.LogMessage("The TPM start up failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            // An empty params array means the self-test should be run. Only an explicit false
            // skips it.
            if (ToDoSelfTest.Length == 0 || (bool)ToDoSelfTest[0])
            {
                status = ContinueSelfTest();
                if (0 != status)
                {
                    _logger.LogMessage("The TPM continue self test failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }

                // For a PkTpm configuration no capabilities are read, and the expected PCR values
                // assume 24 PCRs. Otherwise the real PCR count from the capability object is used.
                if (!TpmUtils._tpmConfig.ConfAdmin.PkTpm)
                {
                    if (TpmUtils._tpmCapability == null)
                    {
                        _logger.LogColoredMessage("Retrieve the main TPM capabilities", Logger.MessageColor.Blue);
                        TpmUtils._tpmCapability = TpmCapability.GetInstance();
                    }

                    // The flags are refreshed first, which updates the cached _prFlags and
                    // _stFlags. The IsTpmInSx checks below read those cached values.
                    GetFlagsStateAndUpdate();
                    TPMConfig.TpmReportingConfig cfgTpmReporting = TpmUtils._tpmConfig.ConfReporting;
                    cfgTpmReporting.PcrValues = TpmReporting.GetPCRValuesInitial(_tpmCapability.PCRNum, stType);

                    // The S1 test refreshes the flags again and the owner state with them. The S5
                    // test then reuses those cached values. PCRs are read back only when the chip
                    // is active and enabled, whether owned or not.
                    if (IsTpmInSx(1, true) || IsTpmInSx(5))
                    {
                        TpmUtils._tpmReporting.ReadAllPCRs();
                    }
                }
                else
                {
                    TPMConfig.TpmReportingConfig cfgTpmReporting = TpmUtils._tpmConfig.ConfReporting;
                    cfgTpmReporting.PcrValues = TpmReporting.GetPCRValuesInitial(24, (TPM_STARTUP_TYPE._TPM_STARTUP_TYPE)stType);
                }
            }
            else //no SelfTest, we still need to have the value of the PCR, for the different test cases
            {
                TPMConfig.TpmReportingConfig cfgTpmReporting = TpmUtils._tpmConfig.ConfReporting;
                cfgTpmReporting.PcrValues = TpmReporting.GetPCRValuesInitial(24, (TPM_STARTUP_TYPE._TPM_STARTUP_TYPE)stType);
            }

            return TPM_SUCCESS;
        }

        private void InternalInitOnStartup(TPM_STARTUP_TYPE._TPM_STARTUP_TYPE type)
        {
            //flush all the sessions on init
            TpmUtils._tpmSession.FlushAllSessionsOnStartup();
            TpmUtils._tpmSession.FlushAllTransportsOnStartup();
            TpmUtils._tpmStorage.FlushAllVolatileKeysOnStartup();
            
            //Flush all the context on a ST_CLEAR and on a ST_STATE 
            if ((TPM_STARTUP_TYPE._TPM_STARTUP_TYPE)TPM_STARTUP_TYPE.TPM_ST_STATE == type || 
                (TPM_STARTUP_TYPE._TPM_STARTUP_TYPE)TPM_STARTUP_TYPE.TPM_ST_CLEAR == type)
            {
                TpmUtils._tpmSession.FlushAllContextsOnStartupStClear();
            }

            if ((TPM_STARTUP_TYPE._TPM_STARTUP_TYPE)TPM_STARTUP_TYPE.TPM_ST_CLEAR == type || 
                (TPM_STARTUP_TYPE._TPM_STARTUP_TYPE)TPM_STARTUP_TYPE.TPM_ST_STATE == type)
            {                
                // OwnerAuthData may have been replaced during the test, for example by a delegated
                // secret. The backup taken at take-ownership time restores the real owner secret
                // for the new boot cycle.
                if (TpmUtils._tpmConfig.ConfSession.IsBackupOwnerInstalled)
                {
                    TpmUtils._tpmConfig.ConfAdmin.OwnerAuthData = 
                        TpmUtils._tpmConfig.ConfSession.BackupOwnerAuthData;
                    TpmUtils._tpmSession.IsOwnerDelegated = false;
                }
            }
        }
        #endregion


        #region Failure Mode
        /// <summary>
        /// This method makes the TPM enter failure mode:
        /// - TPM_GetTestResult is sent and the platform is restarted
        /// - TPM_Startup ST_DEACTIVATED finishes entering failure mode
        /// </summary>
        /// <returns>returns the successfulness of the operation</returns>
        public bool EnterFailureMode()
        {
            byte[] result;
            TpmUtils._tpmAdmin.GetTestResult(out result);
            TpmGeneral.RestartPlatform();

            //TPMInit will enable/restart the TPM - We don't want that. We want to stay disabled.
            bool tmp = TpmGeneral.FailureMode;
            TpmGeneral.FailureMode = true;
            uint status = TpmUtils._tpmAdmin.TPMInit(TPM_STARTUP_TYPE._TPM_STARTUP_TYPE.TPM_ST_DEACTIVATED);
            TpmGeneral.FailureMode = tmp;

            //check return code which must be 28 (TPM_FAILEDSELFTEST)
            if (TPM_RC.TPM_FAILEDSELFTEST != status)
            {
                return false;
            }

            TpmUtils._logger.LogMessage(" %%%%%%% iTPM ENTERED FAILURE MODE %%%%%%%", Message.Severity.Debug);
            return true;
        }
        #endregion

        #region Self-Test
        /// <summary>
        /// this command tells the TPM to do a full self-test
	///	NOTE: this wrapper does not wait for the test to be done.
	///	because the TPM might test all its capabilities it can take a lot of us to run. 
	///	it is recommended to start a background thread to run it and check the resultes periodically 
	///	(using GetTestResult()) 
        /// </summary>
        /// <returns>the return code.</returns>
        public uint SelfTestFull()
        {
            TPM_SelfTestFullReq req = new TPM_SelfTestFullReq();
            TPM_SelfTestFullResp resp = new TPM_SelfTestFullResp();

            TpmGeneral.SendTpmOrdinal(req, resp);

            if (TPM_SUCCESS == resp.ReturnCode)
            {
                _selfTest = 1;
            }

            if (!TpmUtils._tpmConfig.ConfAdmin.PkTpm && TpmUtils._tpmCapability == null && 1 == _selfTest)
            {
                _logger.LogColoredMessage("Retrieve the main TPM capabilities", Logger.MessageColor.Blue);
                TpmUtils._tpmCapability = TpmCapability.GetInstance();
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command tells the TPM to do a test only of those commands/capabilities that have requested.
        /// It is a non-blocking command and the TPM will execute the self-test as a background process. 
        /// GetTestResult can be used to determine the state of the self-test.
        /// </summary>
        /// <param name="getCapabilities">tells if to read the TPM capabilities</param>
        /// <returns>the return code. TPM_SelfTestFullResp.returnCode.0 is success</returns>
        public uint ContinueSelfTest(params bool[] getCapabilities)
        {
            TPM_ContinueSelfTestReq req = new TPM_ContinueSelfTestReq();
            TPM_ContinueSelfTestResp resp = new TPM_ContinueSelfTestResp();

            TpmGeneral.SendTpmOrdinal(req, resp);

            if (TPM_SUCCESS == resp.ReturnCode)
            {
                _selfTest = 1;
            }
            if (getCapabilities.Length == 0 || (bool)getCapabilities[0])
            {
                if (!TpmUtils._tpmConfig.ConfAdmin.PkTpm && TpmUtils._tpmCapability == null && 1 == _selfTest)
                {
                    _logger.LogColoredMessage("Retrieve the main TPM capabilities", Logger.MessageColor.Blue);
                    TpmUtils._tpmCapability = TpmCapability.GetInstance();
                }
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command asks the TPM to return the result of the last self test command.
        /// It will return the current results of the self-test. 
        /// This is an unauthenticated command. Also, this command can be sent when the TPM is in failure mode. 
        /// It is also the only eligible command in failure mode as it is required to place TPM into failure mode.
        /// </summary>
        /// <param name="outData">returns the result of the selfTest</param>
        /// <returns>the return code. TPM_getTestResultResp.returnCode.0 is success</returns>
        public uint GetTestResult(out byte[] outData)
        {
            TPM_GetTestResultReq req = new TPM_GetTestResultReq();
            TPM_GetTestResultResp resp = new TPM_GetTestResultResp();

            TpmGeneral.SendTpmOrdinal(req, resp);
            if (TPM_SUCCESS == resp.ReturnCode)
            {
                outData = resp.OutData;
            }
            else
            {
                outData = null;
            }

            return resp.ReturnCode;
        }
        #endregion

        #region Owner

        /// <summary>
        /// this command adjusts the state of the ownerInstalled flag 
        /// TPM_TakeOwnership is possible only when this flag is true
        /// </summary>
        /// <param name="state">the state of the ownerInstalled flag, 0 = false</param>
        /// <returns>the return code. TPM_SetOwnerInstallResp.returnCode.0 is success</returns>
        public uint SetOwnerInstall(byte state)
        {
            //verify Tpm is in physical presence
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            // Presence has to be command-enabled before it can be asserted. The cache is marked
            // present whether or not either command succeeded.
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
            _stFlags.PhysicalPresence = 1;

            TPM_SetOwnerInstallReq req = new TPM_SetOwnerInstallReq();
            TPM_SetOwnerInstallResp resp = new TPM_SetOwnerInstallResp();
            req.State = state;
            TpmGeneral.SendTpmOrdinal(req, resp);

            return resp.ReturnCode;
        }


        /// <summary>
        /// this command allows the Owner to enable and disable the TPM but still maintain control over the TPM
        /// </summary>
        /// <param name="disableState">The disable state of the TPM. if disableState is TRUE, TPM without owner functionality disable</param>
        /// <param name="authHandle">is the handle of a valid authorization session</param>
        /// <returns>the return code. TPM_OwnerSetDisableResp.returnCode.0 is success</returns>
        public uint OwnerSetDisable(byte disableState, uint authHandle)
        {
            TPM_OwnerSetDisableReq req = new TPM_OwnerSetDisableReq();
            TPM_OwnerSetDisableResp resp = new TPM_OwnerSetDisableResp();

            req.DisableState = disableState;

            // OSAP and DSAP sessions carry their own shared secret. Any other handle is authorized
            // with the stored owner secret.
            if (TpmUtils._tpmSession.IsOSAPSession(authHandle) ||
                TpmUtils._tpmSession.IsDSAPSession(authHandle))
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            }
            else
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
            }

            // if the command was successful OR the TPM is already disabled, The flag is disable == True
            // TPM state is unchanged + update flag
            if (TPM_SUCCESS == resp.ReturnCode || TPM_RC.TPM_DISABLED == resp.ReturnCode)
            {
                TPM_PERMANENT_FLAGS flag;
                GetTPM_PERMANENT_FLAGS(out flag);
                if (1 != flag.Disable)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG Disable didn't set to true", Message.Severity.Informational);
                }
                _prFlags.Disable = 1;
            }

            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows the Owner to enable and disable the TPM but still maintain control over the TPM
        /// </summary>
        /// <param name="disableState">The disable state of the TPM. if disableState is TRUE, TPM without owner functionality disable</param>
        /// <returns>the return code. TPM_OwnerSetDisableResp.returnCode.0 is success</returns>
        public uint OwnerSetDisable(byte disableState)
        {
            if (disableState == 1)
            {
                return TPMOwnerDisable();
            }
            else
            {
                return TPMOwnerEnable();
            }
        }

        /// <summary>
        /// this command allows the Owner to disable the TPM but still maintain control over the TPM
        /// </summary>
        /// <returns>the return code. TPM_OwnerSetDisableResp.returnCode.0 is success</returns>
        public uint TPMOwnerDisable()
        {
            TPM_OwnerSetDisableReq req = new TPM_OwnerSetDisableReq();
            TPM_OwnerSetDisableResp resp = new TPM_OwnerSetDisableResp();

            req.DisableState = 1;

            // The Osap setting chooses between a fresh owner OSAP session and an OIAP session
            // using the stored owner secret.
            if (Osap)
            {
                // using OSAP session to send the command
                TpmGeneral.SendTpmOrdinal(req, resp, TpmUtils._tpmSession.CreateOSAPOwner());
            }
            else
            {
                // using OIAP session to send the command
                TpmUtils._tpmSession.SendTpmOrdinalUsingOIAP(req, resp);
            }

            // if the command was successful OR the TPM is already disabled, The flag is disable == True
            // TPM state is unchanged + update flag
            if (TPM_SUCCESS == resp.ReturnCode || TPM_RC.TPM_DISABLED == resp.ReturnCode)
            {
                TPM_PERMANENT_FLAGS flag;
                GetTPM_PERMANENT_FLAGS(out flag);
                if (1 != flag.Disable)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG Disable didn't set to true", Message.Severity.Informational);
                }
                _prFlags.Disable = 1;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows the Owner to enable the TPM but still maintain control over the TPM
        /// </summary>
        /// <returns>the return code. TPM_OwnerSetDisableResp.returnCode.0 is success</returns>
        public uint TPMOwnerEnable()
        {
            TPM_OwnerSetDisableReq req = new TPM_OwnerSetDisableReq();
            TPM_OwnerSetDisableResp resp = new TPM_OwnerSetDisableResp();

            req.DisableState = 0;

            if (Osap)
            {
                // using OSAP session to send the command
                TpmGeneral.SendTpmOrdinal(req, resp, TpmUtils._tpmSession.CreateOSAPOwner());
            }
            else
            {
                // using OIAP session to send the command
                TpmUtils._tpmSession.SendTpmOrdinalUsingOIAP(req, resp);
            }

            // Only a real success updates the cache to enabled. There is no already-enabled return
            // code to accept here.
            if (TPM_SUCCESS == resp.ReturnCode)
            {
                TPM_PERMANENT_FLAGS flag;
                GetTPM_PERMANENT_FLAGS(out flag);
                if (0 != flag.Disable)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG Disable didn't set to false", Message.Severity.Informational);
                }
                _prFlags.Disable = 0;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows enabling and disabling the TPM using a physical switch
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        public uint PhysicalEnable()
        {
            TPM_PhysicalEnableReq req = new TPM_PhysicalEnableReq();
            TPM_PhysicalEnableResp resp = new TPM_PhysicalEnableResp();

            TpmGeneral.SendTpmOrdinal(req, resp);
            if (0x00000000 == resp.ReturnCode)
            {
                TPM_PERMANENT_FLAGS flag;
                GetTPM_PERMANENT_FLAGS(out flag);
                if (0 != flag.Disable)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG disable didn't set to false", Message.Severity.Informational);
                }
                _prFlags.Disable = 0;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows enabling and disabling the TPM 
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        public uint TPMEnable()
        {
            // Presence is asserted first because the enable command needs it. The enable is sent
            // even if asserting presence failed, and its code is what gets returned.
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            uint ret = PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
            if (ret == TPM_SUCCESS)
            {
                _stFlags.PhysicalPresence = 1;
            }
            return PhysicalEnable();
        }

        /// <summary>
        /// this command allows disabling the TPM using a physical switch
        /// NOTE: toggle this flag causes a TPM_FAILEDSELFTEST
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        public uint PhysicalDisable()
        {
            TPM_PhysicalDisableReq req = new TPM_PhysicalDisableReq();
            TPM_PhysicalDisableResp resp = new TPM_PhysicalDisableResp();

            TpmGeneral.SendTpmOrdinal(req, resp);

            // if the command was successful OR the TPM is already disabled, The flag is disable == True
            // TPM state is unchanged + update flag
            if (TPM_SUCCESS == resp.ReturnCode || TPM_RC.TPM_DISABLED == resp.ReturnCode)
            {
                TPM_PERMANENT_FLAGS flag;
                GetTPM_PERMANENT_FLAGS(out flag);
                if (1 != flag.Disable)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG Disable didn't set to true", Message.Severity.Informational);
                }
                _prFlags.Disable = 1;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows disabling the TPM
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        public uint TPMDisable()
        {
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
            _stFlags.PhysicalPresence = 1;

            return PhysicalDisable();
        }

        /// <summary>
        /// this command allows deactivate the TPM using a physical switch
        /// </summary>
        /// <param name="state">set the state of physical presence. 0 = de-assert, 1 = assert</param>
        /// <returns>returns the return value (0 = Success)</returns>
        public uint PhysicalSetDeactivated(byte state)
        {
            TPM_PhysicalSetDeactivatedReq req = new TPM_PhysicalSetDeactivatedReq();
            TPM_PhysicalSetDeactivatedResp resp = new TPM_PhysicalSetDeactivatedResp();

            req.State = state;
            TpmGeneral.SendTpmOrdinal(req, resp);

            // if TPM_DEACTIVATED was successful OR the TPM is already deactivated, The flag is deactivated == True
            // TPM state is unchanged + update flag
            if (TPM_SUCCESS == resp.ReturnCode || TPM_RC.TPM_DEACTIVATED == resp.ReturnCode)
            {
                TPM_PERMANENT_FLAGS flag;
                GetTPM_PERMANENT_FLAGS(out flag);
                if (flag.Deactivated != state)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG Deactivated didn't set to " + Common.TpmBoolOutput(state), Message.Severity.Informational);
                }
                _prFlags.Deactivated = state;
            }
            return resp.ReturnCode;

        }

        /// <summary>
        /// this command allows activating the TPM
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        public uint TPMActivated()
        {
            TPM_PERMANENT_FLAGS flag;
            TPM_STCLEAR_FLAGS stflag;

            TPM_PhysicalSetDeactivatedReq req = new TPM_PhysicalSetDeactivatedReq();
            TPM_PhysicalSetDeactivatedResp resp = new TPM_PhysicalSetDeactivatedResp();

            req.State = 0;

            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);

            TpmGeneral.SendTpmOrdinal(req, resp);

            if (TPM_SUCCESS == resp.ReturnCode)
            {
                // On a local platform that cannot be restarted from here, the process ends with
                // code 0 so the operator can reboot. The activation takes effect only after a
                // restart.
                if (!(TpmUtils._tpmConfig.ConfGeneral.ConfigRemote.IsRemote || TpmUtils._tpmConfig.ConfGeneral.ConfigDevPlatform.IsDevPlatform))
                {
                    TpmUtils._logger.LogMessage("TPM will be activated after the restart of the platform - Please do so and run the test case again.", Message.Severity.Debug);
                    System.Environment.Exit(0);
                }

                // to activate the TPM is mandatory to do a restart or a self test full
                TpmGeneral.RestartPlatform();
                TPMInit();

                GetTPM_STCLEAR_FLAGS(out stflag);
                GetTPM_PERMANENT_FLAGS(out flag);

                if (0 != stflag.Deactivated)
                {
                    TpmUtils._logger.LogMessage("the TPM_STCLEAR_FLAG deactivated didn't set to false", Message.Severity.Informational);
                }
                if (0 != flag.Deactivated)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG deactivated didn't set to false", Message.Severity.Informational);
                }
            }

            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows disabling the TPM
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        public uint TPMDeactivated()
        {
            TPM_PERMANENT_FLAGS flag;
            TPM_STCLEAR_FLAGS stflag;

            TPM_PhysicalSetDeactivatedReq req = new TPM_PhysicalSetDeactivatedReq();
            TPM_PhysicalSetDeactivatedResp resp = new TPM_PhysicalSetDeactivatedResp();

            req.State = 1;

            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);


            TpmGeneral.SendTpmOrdinal(req, resp);

            // TPM_DEACTIVATED means the permanent flag was already set, so the same restart path
            // is followed.
            if ((TPM_SUCCESS == resp.ReturnCode) || (TPM_RC.TPM_DEACTIVATED == resp.ReturnCode))
            {
                if (!(TpmUtils._tpmConfig.ConfGeneral.ConfigRemote.IsRemote || TpmUtils._tpmConfig.ConfGeneral.ConfigDevPlatform.IsDevPlatform))
                {
                    TpmUtils._logger.LogMessage("TPM will be activated after the restart of the platform - Please do so and run the test case again.", Message.Severity.Debug);
                    System.Environment.Exit(0);
                }

                // to activate the TPM is mandatory to do a restart or a self test full
                TpmGeneral.RestartPlatform();
                TPMInit();

                GetTPM_STCLEAR_FLAGS(out stflag);
                GetTPM_PERMANENT_FLAGS(out flag);

                if (1 != stflag.Deactivated)
                {
                    TpmUtils._logger.LogMessage("the TPM_STCLEAR_FLAG deactivated didn't set to true", Message.Severity.Informational);
                }
                if (1 != flag.Deactivated)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG deactivated didn't set to true", Message.Severity.Informational);
                }
            }

            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows deactivating the TPM using a physical switch
        /// NOTE: toggle this flag causes a TPM_FAILEDSELFTEST
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        private uint TPMPhysicalSetDeactivated()
        {
            // assert state
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
            return PhysicalSetDeactivated(1);
        }

        /// <summary>
        /// this command allows activating the TPM using a physical switch
        /// </summary>
        /// <returns>returns the return value (0 = Success)</returns>
        private uint TPMPhysicalSetActivated()
        {
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
            return PhysicalSetDeactivated(0);
        }
        /// <summary>
        /// this command sets the TempDeactivated flag
        /// </summary>
        public uint SetTempDeactivated()
        {
            TPM_SetTempDeactivatedReq req = new TPM_SetTempDeactivatedReq();
            TPM_SetTempDeactivatedResp resp = new TPM_SetTempDeactivatedResp();

            // Authorized through OIAP with the operator secret. SetOperatorAuth must have
            // installed this secret first.
            TpmUtils._tpmSession.SendTpmOrdinalUsingOIAP(req, resp, TpmUtils._tpmConfig.ConfAdmin.OperatorAuthData);
            if (resp.ReturnCode == TPM_RC.TPM_SUCCESS)
            {
                TPM_STCLEAR_FLAGS flag;
                GetTPM_STCLEAR_FLAGS(out flag);
                if (1 != flag.Deactivated)
                {
                    TpmUtils._logger.LogMessage("the TPM_STCLEAR_FLAG Deactivated didn't set to true", Message.Severity.Informational);
                }
                _stFlags.Deactivated = 1;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command allows deactivating the TPM.
        /// PhysicalPresence bit has to be active
        /// </summary>
        public uint TPMTempDeactivated()
        {
            TPM_SetTempDeactivatedReq req = new TPM_SetTempDeactivatedReq();
            TPM_SetTempDeactivatedResp resp = new TPM_SetTempDeactivatedResp();

            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);

            // OIAP session is not required by the specification
            req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;

            TpmGeneral.SendTpmOrdinal(req, resp);

            // if the TPM is already deactivated the state is unchanged
            if ((resp.ReturnCode == TPM_RC.TPM_SUCCESS) || (resp.ReturnCode == TPM_RC.TPM_DEACTIVATED))
            {
                TPM_STCLEAR_FLAGS flag;
                GetTPM_STCLEAR_FLAGS(out flag);
                if (1 != flag.Deactivated)
                {
                    TpmUtils._logger.LogMessage("the TPM_STCLEAR_FLAG Deactivated didn't set to true", Message.Severity.Informational);
                }
                _stFlags.Deactivated = 1;
            }
            return resp.ReturnCode;
        }
        #endregion

        #region Owner-Operator
        /// <summary>
        /// this command sets the operator authorization date on the TPM.
        /// this command needs Physical Presence
        /// </summary>
        /// <returns>the return code. TPM_SetOperatorAuthResp.returnCode.0 is success</returns>
        public uint SetOperatorAuth(byte[] operatorAuth)
        {
            //verify TPM_STCLEAR Physical Presence is set
            if (_stFlags.PhysicalPresence == 0)
            {
                PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
                PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
                _stFlags.PhysicalPresence = 1;
            }

            TPM_SetOperatorAuthReq req = new TPM_SetOperatorAuthReq();
            TPM_SetOperatorAuthResp resp = new TPM_SetOperatorAuthResp();

            req.OperatorAuth.AuthData = operatorAuth;
            TpmGeneral.SendTpmOrdinal(req, resp);

            if (resp.ReturnCode == TPM_RC.TPM_SUCCESS)
            {
                TPM_PERMANENT_FLAGS flag;
                GetTPM_PERMANENT_FLAGS(out flag);
                if (1 != flag.Operator)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG Operator didn't set to true", Message.Severity.Informational);
                }
                // The operator AuthData value is set in the TPM. 
                TpmUtils._tpmConfig.ConfAdmin.OperatorAuthData = operatorAuth;
                _prFlags.Operator = 1;
            }
            return resp.ReturnCode;
        }
        #endregion

        #region Owner-TakeOwnership
        /// <summary>
        /// this command install the TPM Owner
        /// </summary>
        /// <returns>the return code. TPM_TakeOwnershipResp.returnCode.0 is success</returns>
        private uint TakeOwnership(TPM_PROTOCOL_ID._TPM_PROTOCOL_ID protocolID, byte[] encOwnerAuth, byte[] encSrkAuth, TPM_KEY_GEN srkParams, uint authHandle, out TPM_KEY_GEN srkPub)
        {
            srkPub = null;
            TPM_TakeOwnershipReq req = new TPM_TakeOwnershipReq();
            TPM_TakeOwnershipResp resp = new TPM_TakeOwnershipResp();

            req.ProtocolID = (UInt16)protocolID;
            req.EncOwnerAuth = encOwnerAuth;
            req.EncOwnerAuthSize = (UInt32)encOwnerAuth.Length;
            // The size fields follow the lengths of the encrypted blobs, so neither blob may be
            // null.
            req.EncSrkAuth = encSrkAuth;
            req.EncSrkAuthSize = (UInt32)encSrkAuth.Length;
            req.SrkParams = srkParams;

            _logger.AddInfoMessage("Take Ownership with SRK AuthDataUsage = " + Common.AuthDataUsageOutput(srkParams.AuthDataUsage));
            TpmGeneral.SendTpmOrdinal(req, resp, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);

            //update flags
            if (resp.ReturnCode == TPM_SUCCESS)
            {
                // On success the SRK public part and the refreshed owner flag are cached. Keys
                // kept under the previous SRK are dropped from the storage config.
                _tpmConfig.ConfAdmin.SrkPub = resp.SrkPub.PubKey;
                _owner = GetOwner;
                if (!_owner)
                {
                    TpmUtils._logger.LogMessage("the Owner flag didn't set to true", Message.Severity.Informational);
                }
                //If the takeownership was successful we need to flush all the keys that are under SRK
                _tpmConfig.ConfStorage.GotClear();

                // The new SRK is registered as a loaded key under its fixed handle. It uses the
                // SRK secret just stored, so later key commands can authorize against it without
                // reloading it.
                TPMConfig.TpmStorage.KeyHandle kh = new TPMConfig.TpmStorage.KeyHandle(resp.SrkPub, TpmUtils._tpmConfig.ConfAdmin.SrkAuthData, TpmUtils._tpmConfig.ConfAdmin.SrkAuthData);
                TpmUtils._tpmStorage.LoadedKeys[(uint)TPM_KEY_HANDLES.TPM_KH_SRK] = kh;

                // The owner secret is recorded as a backup. On a clear or state startup,
                // InternalInitOnStartup copies it back into OwnerAuthData and cancels
                // delegated-owner mode.
                TpmUtils._tpmConfig.ConfSession.IsBackupOwnerInstalled = true;
                TpmUtils._tpmConfig.ConfSession.BackupOwnerAuthData = TpmUtils._tpmConfig.ConfAdmin.OwnerAuthData;
                TpmUtils._tpmSession.IsOwnerDelegated = false;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command install the TPM Owner
        /// </summary>
        /// <param name="ownerAuth">this parm is the new ownerAuthData</param>
        /// <param name="srkAuth">this parm is the new srkAuthData</param>
        /// <param name="srkParams">this parm is the SRK parameters</param>
        /// <param name="srkPub">this parm is the SRK public key</param>
        /// <returns>the return code. TPM_TakeOwnershipResp.returnCode.0 is success</returns>
        public uint TakeOwnership(byte[] ownerAuth, byte[] srkAuth, TPM_KEY_GEN srkParams, out TPM_KEY_GEN srkPub)
        {
            srkPub = null;
            TPMConfig.TpmAdminConfig cfgAdmin = TpmUtils._tpmConfig.ConfAdmin;
            uint authHandle = TpmUtils._tpmSession.CreateOIAP();
            _status = TpmUtils._tpmReporting.ReadPubek();

            switch (_status)
            {
                // This code from reading the public EK is taken to mean ownership is already
                // installed. The cached owner flag is refreshed and success is returned, so
                // callers that only need an owner keep going.
                case TPM_RC.TPM_DISABLED_CMD: // in this state we can't do a take ownership
                    _owner = GetOwner;
                    TpmUtils._logger.LogMessage("Canceling TakeOwnership, because already have owner", Message.Severity.Debug);
                    return TPM_RC.TPM_SUCCESS;

                case TPM_RC.TPM_NO_ENDORSEMENT: // in this case we need to create EK and start TakeOwnership
                    _status = TpmUtils._tpmReporting.CreateRevocableEK();
                    // A chip that does not know the revocable-EK command answers with a bad
                    // ordinal. Only then is the plain endorsement key pair command tried as a
                    // fallback.
                    if (_status == TPM_RC.TPM_BAD_ORDINAL)
                    {
                        _status = TpmUtils._tpmReporting.CreateEndorsementKeyPair();
                    }
                    if (TPM_SUCCESS != _status)
                    {
                        TpmUtils._logger.LogMessage("Failed to create EK, so can't take ownership", Message.Severity.Informational);
                        return TPM_FAIL;
                    }
                    // Once an endorsement key exists, control falls into the normal take-ownership
                    // path below. Both the fresh-EK case and the already-present case therefore
                    // share one encryption and send sequence.
                    goto case TPM_RC.TPM_SUCCESS;

                // successful response means the EK is installed and we can call takeownership 
                case TPM_RC.TPM_SUCCESS:
                    // Both secrets are encrypted to the endorsement key before they are sent. The
                    // plain values are stored in the config so that later owner and SRK
                    // authorizations can use them.
                    byte[] encOwnerAuth = TpmCrypto.EncryptSecret((uint)TPM_KEY_HANDLES.TPM_KH_EK, ownerAuth);
                    cfgAdmin.OwnerAuthData = ownerAuth;
                    byte[] encSrkAuth = TpmCrypto.EncryptSecret((uint)TPM_KEY_HANDLES.TPM_KH_EK, srkAuth);
                    cfgAdmin.SrkAuthData = srkAuth;

                    return TakeOwnership(TPM_PROTOCOL_ID._TPM_PROTOCOL_ID.TPM_PID_OWNER, encOwnerAuth, encSrkAuth, srkParams, authHandle, out srkPub);
                // Any other return code from reading the public EK stops the operation without
                // changing the stored owner or SRK secrets.
                default:
                    TpmUtils._logger.LogMessage("ReadPubek returned a weird error code: " + Common.ReturnCodeOutput(_status)
                        + " - Aborting TakeOwnership", Message.Severity.Informational);
                    return TPM_FAIL;
            }
        }

        /// <summary>
        /// this command install the TPM Owner, using default srkAuth and ownerAuth
        /// </summary>
        /// <param name="srkParams">this parm is the SRK parameters</param>
        /// <param name="srkPub">this parm is the SRK public key</param>
        /// <returns>the return code. TPM_TakeOwnershipResp.returnCode.0 is success</returns>
        public uint TakeOwnership(TPM_KEY_GEN srkParams, out TPM_KEY_GEN srkPub)
        {
            return TakeOwnership(_tpmConfig.ConfAdmin.OwnerAuthData, _tpmConfig.ConfAdmin.SrkAuthData, srkParams, out srkPub);
        }

        /// <summary>
        /// TPMTakeOwnership
        /// </summary>
        public uint TPMTakeOwnership()
        {

            TpmUtils._tpmConfig.ConfAdmin.OwnerAuthData = TpmCrypto.CreateSHA1(TpmUtils.OWNER_AUTHDATA);
            TpmUtils._tpmConfig.ConfAdmin.SrkAuthData = TpmCrypto.CreateSHA1(TpmUtils.SRK_AUTHDATA);
            //then it will call TakeOwnership with the right parms and default values
            return TPMTakeOwnership(_tpmConfig.ConfAdmin.OwnerAuthData, _tpmConfig.ConfAdmin.SrkAuthData);
        }

        /// <summary>
        /// this command sets the owner on the TPM.
        /// </summary>
        /// <param name="ownerAuth">The new owner's authorization</param>
        /// <param name="srkAuth">The new srk authorization</param>
        public uint TPMTakeOwnership(byte[] ownerAuth, byte[] srkAuth)
        {
            TPM_KEY srkParams = new TPM_KEY();
            srkParams.KeyUsage = (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE;
            srkParams.KeyFlags = 0;
            TPM_KEY_GEN srkPub;
            return TakeOwnership(ownerAuth, srkAuth, srkParams, out srkPub);
        }
        #endregion

        #region ClearPermanent

        /// <summary>
        /// this command disables the owner clear command on future TPM_OwnerClear commands.
        /// The command can be authorized using OIAP, OSAP, DSAP or sessionless
        /// </summary>
        /// <param name="authHandle">The session handle, if the authHandle is not sent, the command is sent sessionless</param>
        public uint DisableOwnerClear(params uint[] authHandle)
        {
            TPM_DisableOwnerClearReq req = new TPM_DisableOwnerClearReq();
            TPM_DisableOwnerClearResp resp = new TPM_DisableOwnerClearResp();
            TPM_PERMANENT_FLAGS flags;

            // With no handle given, a new owner session is made according to Osap. An OSAP or DSAP
            // handle is used as is. Any other handle is taken as OIAP and needs its secret in
            // SessionStore.
            if (authHandle.Length == 0)
            {
                if (Osap)
                {
                    TpmGeneral.SendTpmOrdinal(req, resp, TpmUtils._tpmSession.CreateOSAPOwner());
                }
                else
                {
                    TpmUtils._tpmSession.SendTpmOrdinalUsingOIAP(req, resp);
                }
            }
            else if (TpmUtils._tpmSession.IsOSAPSession(authHandle[0]) ||
                     TpmUtils._tpmSession.IsDSAPSession(authHandle[0]))
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle[0]);
            }
            else
            {
                TpmUtils._tpmSession.SendTpmOrdinalUsingOIAP(req, resp, TpmUtils._tpmSession.SessionStore[authHandle[0]].AuthData);
            }

            //check return code - success indicates that disableOwnerClear is set to TRUE 
            if (TPM_SUCCESS == resp.ReturnCode)
            {
                TpmUtils._logger.LogMessage("the TPM_DisableOwnerClear succeed", Message.Severity.Debug);
                GetTPM_PERMANENT_FLAGS(out flags);
                if (1 != flags.DisableOwnerClear)
                {
                    TpmUtils._logger.LogMessage("the TPM_PERMANENT_FLAG disable owner clear didn't set to true", Message.Severity.Informational);
                }
            }

            return resp.ReturnCode;
        }

        /// <summary>
        /// this command takes away ownership of the TPM.
        /// The command can be authorized using OIAP, OSAP, DSAP or sessionless
        /// </summary>
        /// <param name="authHandle">The session handle, if the authHandle is not sent, the command is sent sessionless</param>
        public uint OwnerClear(params uint[] authHandle)
        {
            TPM_OwnerClearReq req = new TPM_OwnerClearReq();
            TPM_OwnerClearResp resp = new TPM_OwnerClearResp();

            if (authHandle.Length == 0)
            {
                if (Osap)
                {
                    TpmGeneral.SendTpmOrdinal(req, resp, TpmUtils._tpmSession.CreateOSAPOwner());
                }
                else
                {
                    TpmUtils._tpmSession.SendTpmOrdinalUsingOIAP(req, resp);
                }
            }
            else if (TpmUtils._tpmSession.IsOSAPSession(authHandle[0]) ||
                     TpmUtils._tpmSession.IsDSAPSession(authHandle[0]))
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle[0]);
            }
            else
            {
                TpmUtils._tpmSession.SendTpmOrdinalUsingOIAP(req, resp, TpmUtils._tpmSession.SessionStore[authHandle[0]].AuthData);
            }

            if (TPM_SUCCESS == resp.ReturnCode)
            {
                // After an owner clear the flags are compared with their expected post-clear
                // values: disabled, deactivated, public EK readable, owner clear allowed, no
                // operator. Mismatches are only logged.
                CheckPermanentFlags();
                ForceToDefaultState();
            }

            return resp.ReturnCode;
        }

        /// <summary>
        /// this command disables the command TPM_ForceClear until the next startup
        /// </summary>
        public uint DisableForceClear()
        {
            TPM_DisableForceClearReq req = new TPM_DisableForceClearReq();
            TPM_DisableForceClearResp resp = new TPM_DisableForceClearResp();
            TpmGeneral.SendTpmOrdinal(req, resp);

            if (TPM_SUCCESS == resp.ReturnCode)
            {
                TpmUtils._logger.LogMessage("the TPM_DisableForceClear succeed", Message.Severity.Debug);
                TPM_STCLEAR_FLAGS flags;
                GetTPM_STCLEAR_FLAGS(out flags);
                if (1 != flags.DisableForceClear)
                {
                    TpmUtils._logger.LogMessage("the TPM_STCLEAR_FLAG disable force clear didn't set to true", Message.Severity.Informational);
                }
            }

            return resp.ReturnCode;
        }

        /// <summary>
        /// this command resets much of the TPM back to its factory defaults.
        /// </summary>
        /// <param name="doPhysicalPresence">do physical present  {default is TRUE} </param>
        public uint ForceClear(params bool[] doPhysicalPresence)
        {
            TPM_ForceClearReq req = new TPM_ForceClearReq();
            TPM_ForceClearResp resp = new TPM_ForceClearResp();

            // Physical presence is asserted by command only when the hardware presence line is off
            // and the volatile lock and force-clear-disable flags are both clear. Otherwise the
            // commands would be rejected anyway. Passing false leaves presence entirely to the
            // caller.
            if ((0 == doPhysicalPresence.Length) || (true == (bool)doPhysicalPresence[0]))
            {
                if (!GetPhysicalPresenceHWEnableState)
                {
                    TPM_STCLEAR_FLAGS stclearFlags;
                    GetTPM_STCLEAR_FLAGS(out stclearFlags);
                    if (stclearFlags.PhysicalPresenceLock == 0 && stclearFlags.DisableForceClear == 0)
                    {
                        PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
                        PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
                    }
                }
            }
            TpmGeneral.SendTpmOrdinal(req, resp);

            if (TPM_SUCCESS == resp.ReturnCode)
            {
                CheckPermanentFlags();
                ForceToDefaultState();
            }

            return resp.ReturnCode;
        }

        /// <summary>
        /// when the TPM is taking away ownership, we need to update our files
        /// </summary>
        public void ForceToDefaultState()
        {
            // The flag read refreshes the cached _prFlags after the clear. Its result is not used
            // further.
            TPM_PERMANENT_FLAGS flag;
            GetTPM_PERMANENT_FLAGS(out flag);
            //If the ownerClear was successful we need to flush all the keys that are under SRK
            TpmUtils._tpmConfig.ConfStorage.GotClear();
            // all of the contexts, the auth and the transport sessions are on ST_CLEAR flags, hence they should be flushed
            TpmUtils._tpmSession.GotClear();
            TpmUtils._tpmConfig.ConfCrypto.GotClear();

            _owner = false;
            // Without an owner there is no backup owner secret, so InternalInitOnStartup will no
            // longer overwrite OwnerAuthData.
            TpmUtils._tpmConfig.ConfSession.IsBackupOwnerInstalled = false;
        }
        #endregion

        #region TSC
        /// <summary>
        /// this command resets the establishment flag of the TPM.
        /// </summary>
        /// <returns>the return code. TSC_ResetEstablishmentBitResp.returnCode.0 is success</returns>
        public uint ResetEstablishmentBit()
        {
            TSC_ResetEstablishmentBitReq req = new TSC_ResetEstablishmentBitReq();
            TSC_ResetEstablishmentBitResp resp = new TSC_ResetEstablishmentBitResp();

            TpmGeneral.SendTpmOrdinal(req, resp);
            return resp.ReturnCode;
        }
        #endregion

        #region Alerts To User [Credentials]

        /// <summary>
        /// this command is used to control the assertion and de-assertion of physical presence. de-asserting physical presence negates physical presence 
        /// and prevents any commands that require assertion of physical presence.
        /// </summary>
        /// <param name="physicalPresence">Command for asserting or de-asserting physical presence</param>
        public uint PhysicalPresence(TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE physicalPresence)
        {
            // The enum value is passed as its raw 16-bit command value.
            return PhysicalPresencePresent((ushort)physicalPresence);
        }

        /// <summary>
        /// this command is used to control the assertion and de-assertion of physical presence. de-asserting physical presence negates physical presence 
        /// and prevents any commands that require assertion of physical presence.
        /// </summary>
        /// <param name="physical_bit">Command for asserting or de-asserting physical presence</param>
        public uint PhysicalPresencePresent(ushort physical_bit)
        {
            TSC_PhysicalPresenceReq req = new TSC_PhysicalPresenceReq();
            TSC_PhysicalPresenceResp resp = new TSC_PhysicalPresenceResp();

            req.PhysicalPresence = physical_bit;
            TpmGeneral.SendTpmOrdinal(req, resp);
            // The volatile flags are read back only after a successful assert. The cached
            // PhysicalPresence is set to 1 even if the read-back shows otherwise.
            if (resp.ReturnCode == TPM_RC.TPM_SUCCESS && physical_bit == (ushort)TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT)
            {
                TPM_STCLEAR_FLAGS flag;
                GetTPM_STCLEAR_FLAGS(out flag);
                // A failed flag read leaves the out value null, so the comparison is skipped in
                // that case.
                if (flag != null && 1 != flag.PhysicalPresence)
                {
                    TpmUtils._logger.LogMessage("the TPM_STCLEAR_FLAG PhysicalPresence didn't set to true", Message.Severity.Informational);
                }
                _stFlags.PhysicalPresence = 1;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command is used to negate physical presence and prevents any commands that require assertion of physical presence from executing. 
        /// </summary>
        /// <returns>the return code. TSC_PhysicalPresenceResp.returnCode.0 is success</returns>
        public uint PhysicalPresenceNotPresent()
        {
            TSC_PhysicalPresenceReq req = new TSC_PhysicalPresenceReq();
            TSC_PhysicalPresenceResp resp = new TSC_PhysicalPresenceResp();

            // pp value to reset the presence
            req.PhysicalPresence = (ushort)TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_NOTPRESENT;
            // The cache is cleared only after a successful negate, so it still matches the chip if
            // the command fails.
            TpmGeneral.SendTpmOrdinal(req, resp);
            if (resp.ReturnCode == TPM_RC.TPM_SUCCESS)
            {
                TPM_STCLEAR_FLAGS flag;
                GetTPM_STCLEAR_FLAGS(out flag);
                if (0 != flag.PhysicalPresence)
                {
                    TpmUtils._logger.LogMessage("the TPM_STCLEAR_FLAG PhysicalPresence didn't set to false", Message.Severity.Informational);
                }
                _stFlags.PhysicalPresence = 0;
            }

            return resp.ReturnCode;
        }
        #endregion

        #region Get Capability
        /// <summary>
        /// this command is used to interrogate various information about the TPM. Questions and responses are as unstructured as possible 
        /// </summary>
        /// <param name="capArea">
        /// TPM_CAP_ALG
        /// TPM_CAP_PROPERTY
        /// TPM_CAP_VERSION (deprecated)
        /// TPM_CAP_VERSION_VAL
        /// TPM_CAP_FLAG
        /// TPM_CAP_KEY_HANDLE
        /// TPM_CAP_AUTH_ENCRYPT
        /// TPM_CAP_TRANS_ENCRYPT
        /// TPM_CAP_SYM_MODE
        /// </param>
        /// <param name="subCap">type is based on capArea --- could be uint, byte, TPM_ALGORITHM_ID, TPM_SYM_MODE, TPM_STARTUP or TPM_ENTITY_TYPE </param>
        /// <param name="capResp">The capability response in a buffer</param>
        public uint GetCapability(UInt32 capArea, object subCap, out byte[] capResp)
        {
            TPM_GetCapabilityReq req = new TPM_GetCapabilityReq();
            TPM_GetCapabilityResp resp = new TPM_GetCapabilityResp();

            req.CapArea = capArea;
            req.SubCap = Pack.ToBuffer(subCap);
            // A null subCap gives a size of 0. The packing still runs on the null value, so a null
            // must be acceptable to Pack.ToBuffer.
            if (subCap != null)
            {
                req.SubCapSize = (UInt32)req.SubCap.Length;
            }
            else
            {
                req.SubCapSize = 0;
            }

            TpmGeneral.SendTpmOrdinal(req, resp);

            // The response buffer is handed out even on failure, so callers must check the return
            // code before using capResp.
            capResp = resp.Resp;
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command is used to obtain information about the current setting of TPM_PERMANENT_FLAGS
        /// and TPM_STCLEAR_FLAGS structures
        /// verification of the owner is perform
        /// </summary>
        public uint GetCapabilityOwner(out TPM_PERMANENT_FLAGS prmFlags, out TPM_STCLEAR_FLAGS stclrFlags)
        {
            uint authHandle = TpmUtils._tpmSession.CreateOSAPOwner();
            return GetCapabilityOwner(out prmFlags, out stclrFlags, authHandle);
        }

        /// <summary>
        /// this command is used to obtain information about the current setting of TPM_PERMANENT_FLAGS
        /// and TPM_STCLEAR_FLAGS structures
        /// verification of the owner is perform
        /// </summary>
        /// <param name="authHandle">the session auth data</param>
        public uint GetCapabilityOwner(out TPM_PERMANENT_FLAGS prmFlags, out TPM_STCLEAR_FLAGS stclrFlags, uint authHandle)
        {
            prmFlags = null;
            stclrFlags = null;

            TPM_GetCapabilityOwnerReq req = new TPM_GetCapabilityOwnerReq();
            TPM_GetCapabilityOwnerResp resp = new TPM_GetCapabilityOwnerResp();

            // the TPM_GetCapabilityOwner terminates the OSAP session, in order to avoid that we force ContinueSession to False
            byte continueSessionTemp = TpmUtils._tpmSession.ContinueSession;
            TpmUtils._tpmSession.ContinueSession = Convert.ToByte(false);

            TpmGeneral.SendTpmOrdinal(req, resp, authHandle);

            TpmUtils._tpmSession.ContinueSession = continueSessionTemp;
            // When the lockout is running the command is rejected before the session is used, so
            // the "still open" check would mean nothing. The check runs only for other return
            // codes.
            if (resp.ReturnCode != TPM_RC.TPM_DEFEND_LOCK_RUNNING)
            {
                if (TpmUtils._tpmSession.IsTpmSessionOpen(authHandle))
                {
                    TpmUtils._logger.LogMessage("Session is still open !", Message.Severity.Informational);
                }
            }

            // On failure both out parameters stay null.
            if (resp.ReturnCode != TPM_RC.TPM_SUCCESS)
            {
                return resp.ReturnCode;
            }

            // rebuild the structures
            object templ = TpmGeneral.ConvertToStructure(typeof(TPM_PERMANENT_FLAGS), resp.NonVolatileFlags);
            // Cast from system.object to the actual structure type.
            prmFlags = (TPM_PERMANENT_FLAGS)templ;
            templ = TpmGeneral.ConvertToStructure(typeof(TPM_STCLEAR_FLAGS), resp.VolatileFlags);
            // Cast from system.object to the actual structure type.
            stclrFlags = (TPM_STCLEAR_FLAGS)templ;

            return resp.ReturnCode;
        }
        #endregion

        #region TPM state changes

        /// <summary>
        /// GetFlagsStateAndUpdate
        /// </summary>
        private void GetFlagsStateAndUpdate()
        {
            // This is called only for its side effect: both reads refresh the cached _prFlags and
            // _stFlags.
            TPM_PERMANENT_FLAGS permanentFlags;
            TPM_STCLEAR_FLAGS stateClearFlags;
            GetTPM_PERMANENT_FLAGS(out permanentFlags);
            GetTPM_STCLEAR_FLAGS(out stateClearFlags);
        }
        /// <summary>
        /// TPMDisableUsingSetCapability
        /// </summary>
        public uint TPMDisableUsingSetCapabilityWithAuth()
        {
            uint capArea = 1;   // permanent flags
            uint subCap = 1;    // disable flag
            byte setValue = 1;  // true

            return TpmUtils._tpmAdmin.SetCapabilityWithAuth(capArea, subCap, setValue);
        }

        /// <summary>
        /// TPMDisableUsingSetCapability
        /// </summary>
        public uint TPMDisableUsingSetCapabilityWithPhysPres()
        {
            // Failure is reported only when the presence command fails and the hardware presence
            // line is also off. Either path is enough for the no-auth capability change.
            if (TPM_RC.TPM_SUCCESS != TpmUtils._tpmAdmin.PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT) && !GetPhysicalPresenceHWEnableState)
            {
                TpmUtils._logger.LogMessage("Failed to set physical presence = present", Message.Severity.Informational);
                return TPM_FAIL;
            }

            uint capArea = 1;   // permanent flags
            uint subCap = 1;    // disable flag
            byte setValue = 1;  // true

            return TpmUtils._tpmAdmin.SetCapabilityWithNoAuth(capArea, subCap, setValue);
        }

        /// <summary>
        /// TPMEnableUsingSetCapability
        /// </summary>
        public uint TPMEnableUsingSetCapabilityWithAuth()
        {
            uint capArea = 1;   // permanent flags
            uint subCap = 1;    // disable flag
            byte setValue = 0;  // false
            return TpmUtils._tpmAdmin.SetCapabilityWithAuth(capArea, subCap, setValue);
        }

        /// <summary>
        /// TPMEnableUsingSetCapability
        /// </summary>
        public uint TPMEnableUsingSetCapabilityWithPhysPres()
        {
            // Same rule as the disable variant: the hardware presence line can stand in for the
            // command path.
            if (TPM_RC.TPM_SUCCESS != TpmUtils._tpmAdmin.PhysicalPresencePresent(TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT) && !GetPhysicalPresenceHWEnableState)
            {
                TpmUtils._logger.LogMessage("Failed to set physical presence = present", Message.Severity.Informational);
                return TPM_FAIL;
            }

            uint capArea = 1;   // permanent flags
            uint subCap = 1;    // disable flag
            byte setValue = 0;  // false

            return TpmUtils._tpmAdmin.SetCapabilityWithNoAuth(capArea, subCap, setValue);
        }
        #endregion

        #region SetCapability

        /// <summary>
        /// this command is used to change TPM capabilities.
        /// </summary>
        /// <param name="capArea">Partition of capabilities to be set. (Based on TPM_CAPABILITY_AREA)</param>
        /// <param name="subCap">Further definition of capability which is to be set</param>
        /// <param name="setValue">Value of capability (Based on TPM_SET_FLAG_VALUE)</param>
        public uint SetCapabilityWithNoAuth(uint capArea, object subCap, object setValue)
        {
            TPM_SetCapabilityReq req = new TPM_SetCapabilityReq();
            TPM_SetCapabilityResp resp = new TPM_SetCapabilityResp();

            req.CapArea = capArea;

            //Set the subcap if exist, sub send the sizeof.
            if (subCap != null)
            {
                req.SubCap = Pack.ToBuffer(subCap);
                req.SubCapSize = (UInt32)req.SubCap.Length;
            }
            else
            {
                req.SubCap = null;
                req.SubCapSize = 0;
            }

            //Set the setValue if exist, sub send the sizeof.
            if (setValue != null)
            {
                req.SetValue = Pack.ToBuffer(setValue);
                req.SetValueSize = (UInt32)req.SetValue.Length;
            }
            else
            {
                req.SetValue = null;
                req.SetValueSize = 0;
            }

            // OIAP session is not required by the specification
            req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;

            TpmGeneral.SendTpmOrdinal(req, resp);
            return resp.ReturnCode;
        }

        /// <summary>
        /// this command is used to change TPM capabilities.
        /// </summary>
        /// <param name="capArea">Partition of capabilities to be set. (Based on TPM_CAPABILITY_AREA)</param>
        /// <param name="subCap">Further definition of capability which is to be set</param>
        /// <param name="setValue">Value of capability (Based on TPM_SET_FLAG_VALUE)</param>
        public uint SetCapabilityWithAuth(uint capArea, object subCap, object setValue)
        {
            uint authHandle = TpmUtils._tpmSession.CreateOSAPOwner();
            return SetCapabilityWithAuth(capArea, subCap, setValue, authHandle);
        }

        /// <summary>
        /// this command is used to change TPM capabilities.
        /// </summary>
        /// <param name="capArea">Partition of capabilities to be set. (Based on TPM_CAPABILITY_AREA)</param>
        /// <param name="subCap">Further definition of capability which is to be set</param>
        /// <param name="setValue">Value of capability (Based on TPM_SET_FLAG_VALUE)</param>
        /// <param name="authHandle">Session handle</param>
        public uint SetCapabilityWithAuth(uint capArea, object subCap, object setValue, uint authHandle)
        {
            TPM_SetCapabilityReq req = new TPM_SetCapabilityReq();
            TPM_SetCapabilityResp resp = new TPM_SetCapabilityResp();

            req.CapArea = capArea;

            //Set the subcap if exist, sub send the sizeof.
            if (subCap != null)
            {
                req.SubCap = Pack.ToBuffer(subCap);
                req.SubCapSize = (UInt32)req.SubCap.Length;
            }
            else
            {
                req.SubCap = null;
                req.SubCapSize = 0;
            }

            //Set the setValue if exist, sub send the sizeof.
            if (setValue != null)
            {
                req.SetValue = Pack.ToBuffer(setValue);
                req.SetValueSize = (UInt32)req.SetValue.Length;
            }
            else
            {
                req.SetValue = null;
                req.SetValueSize = 0;
            }

            // Same save, force and restore of ContinueSession as in GetCapabilityOwner. The
            // caller's session setting must survive this command.
            byte continueSessionTemp = TpmUtils._tpmSession.ContinueSession;
            TpmUtils._tpmSession.ContinueSession = Convert.ToByte(false);

            TpmGeneral.SendTpmOrdinal(req, resp, authHandle);

            TpmUtils._tpmSession.ContinueSession = continueSessionTemp;
            // The open-session warning is skipped while the lockout is running, because the
            // session was never consumed then.
            if (resp.ReturnCode != TPM_RC.TPM_DEFEND_LOCK_RUNNING)
            {
                if (TpmUtils._tpmSession.IsTpmSessionOpen(authHandle))
                {
                    TpmUtils._logger.LogMessage("Session is still open !", Message.Severity.Informational);
                }
            }

            return resp.ReturnCode;
        }

        #endregion

        #region TPM_GET_CAPABILITY helper functions
        /// <summary>
        /// TPMGetVersion help function
        /// </summary>
        public uint GetTPMVersionInfo(out TPM_CAP_VERSION_INFO tpmVersionInfo)
        {
            byte[] buffer = null;
            uint status = GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_VERSION_VAL, null, out buffer);
            tpmVersionInfo = new TPM_CAP_VERSION_INFO();
            Pack.ToObject(buffer, tpmVersionInfo);
            return status;
        }

        /// <summary>
        /// TPMGetCapabilityResource help function
        /// </summary>
        public uint EnumerateLoadedKeyHandles(out TPM_KEY_HANDLE_LIST handleList)
        {
            byte[] buffer = null;
            handleList = new TPM_KEY_HANDLE_LIST();
            uint status = GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_KEY_HANDLE, null, out buffer);
            Pack.ToObject(buffer, handleList);
            return status;
        }

        /// <summary>
        /// TPMGetCapabilityResource help function
        /// </summary>
        public uint EnumerateAllHandlesPerResource(uint resourceType, out TPM_KEY_HANDLE_LIST handleList)
        {
            byte[] buffer = null;
            handleList = new TPM_KEY_HANDLE_LIST();
            uint status = GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, resourceType, out buffer);
            Pack.ToObject(buffer, handleList);
            return status;
        }

        /// <summary>
        /// TPMGetCapabilityResource help function
        /// </summary>
        public uint EnumerateAllActiveSessions(out TPM_KEY_HANDLE_LIST handleList)
        {
            handleList = new TPM_KEY_HANDLE_LIST();
            uint status;
            // The handle list is created and then replaced by the one the called method builds.
            status = EnumerateAllHandlesPerResource((uint)TPM_RESOURCE_TYPE.TPM_RT_AUTH, out handleList);
            return status;
        }

        /// <summary>
        /// TPMGetCapabilityResource help function
        /// </summary>
        public uint GetTPM_PERMANENT_FLAGS(out TPM_PERMANENT_FLAGS pFlags)
        {
            byte[] buffer = null;
            uint status = GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_FLAG, (uint)TPM_CAP_FLAG_SUB_CAP.TPM_CAP_FLAG_PERMANENT, out buffer);
            if (status == TPM_SUCCESS)
            {
                // rebuild the pFlags from the buffer
                pFlags = new TPM_PERMANENT_FLAGS();
                // The unpack result goes into the shared _status field. The cached flags are
                // updated only when unpacking did not fail, and the out value is returned in
                // either case.
                _status = Pack.ToObject(buffer, pFlags);
                if (TPM_FAIL == _status)
                {
                    TpmUtils._logger.LogMessage("Failure when Rebuilding the TPM_PERMANENT_FLAGS from the Buffer", Message.Severity.Informational);
                }
                else
                {
                    UpdateTPM_PERMANENT_FLAGS(pFlags);
                }
            }
            else
            {
                pFlags = null;
            }

            return status;
        }

        /// <summary>
        /// TPMGetCapabilityResource help function
        /// </summary>
        public uint GetTPM_STCLEAR_FLAGS(out TPM_STCLEAR_FLAGS stFlags)
        {
            byte[] buffer = null;
            uint status = GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_FLAG, (uint)TPM_CAP_FLAG_SUB_CAP.TPM_CAP_FLAG_VOLATILE, out buffer);
            if (status == TPM_SUCCESS)
            {
                // rebuild the stFlags from the buffer
                stFlags = new TPM_STCLEAR_FLAGS();
                // Same rule as the permanent flags: only a good unpack refreshes the cached
                // volatile flags.
                _status = Pack.ToObject(buffer, stFlags);
                if (TPM_FAIL == _status)
                {
                    TpmUtils._logger.LogMessage("Failure when Rebuilding the TPM_STCLEAR_FLAGS from the Buffer", Message.Severity.Informational);
                }
                else
                {
                    UpdateTPM_STCLEAR_FLAGS(stFlags);
                }
            }
            else
            {
                stFlags = null;
            }

            return status;
        }

        /// <summary>
        /// this function check if an ordinal is supported by the TPM.
        /// </summary>
        /// <param name="ordinal">the ordinal (command) to check</param>
        /// <returns>Returns True if the function is supported</returns>
        public bool CheckOrdinalSupport(TPM_ORD.Ordinals ordinal)
        {
            byte[] buffer;
            
            // check if the ordinal is supported 
            uint status = TpmUtils._tpmAdmin.GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_ORD, (uint)ordinal, out buffer);
           
            if (status == TPM_SUCCESS)
            {
                // The reply is a single boolean byte. Any non-zero first byte means supported. A
                // failed query counts as not supported.
                return BitConverter.ToBoolean(buffer, 0);
            }
            else
            {
                TpmUtils._logger.LogMessage("GetCapability for : " + Common.OrdinalCmdOutput((uint)ordinal) + " failed", Message.Severity.Informational);
                //Assume the action isn't supported
                return false;
            }
        }

        /// <summary>
        /// this function checks if OSAP sessions encryption algorithms supported
        /// </summary>
        /// <param name="algo">the algorithm to check</param>
        /// <returns>Returns True if the function is supported</returns>
        public bool CheckOsapEncryptionAlgorithmSupport(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID algo)
        {
            byte[] buffer;
            
            // check if the Abs is supported or not
            uint status = TpmUtils._tpmAdmin.GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_AUTH_ENCRYPT, (uint)algo, out buffer);
            
            if (status == TPM_SUCCESS)
            {
                return BitConverter.ToBoolean(buffer, 0);
            }
            else
            {
                TpmUtils._logger.LogMessage("GetCapability for : " + Common.AlgorithmIdOutput((uint)algo) + " failed", Message.Severity.Informational);
                //Assume the action isn't supported
                return false;
            }
        }

        /// <summary>
        /// this function checks if Transport sessions encryption algorithms supported
        /// </summary>
        /// <param name="algo">the algorithm to check</param>
        /// <returns>Returns True if the function is supported</returns>
        public bool CheckTransportEncryptionAlgorithmSupport(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID algo)
        {
            byte[] buffer;
            
            // check if the Abs is supported or not
            uint status = TpmUtils._tpmAdmin.GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_TRANS_ENCRYPT, (uint)algo, out buffer);
            
            if (status == TPM_SUCCESS)
            {
                return BitConverter.ToBoolean(buffer, 0);
            }
            else
            {
                TpmUtils._logger.LogMessage("GetCapability for : " + Common.AlgorithmIdOutput((uint)algo) + " failed", Message.Severity.Informational);
                //Assume the action isn't supported
                return false;
            }
        }

        /// <summary>
        /// this function checks if the encryption scheme that TPM's Transport sessions supports
        /// </summary>
        /// <param name="es">the encryption scheme to check</param>
        /// <returns>Returns True if the function is supported</returns>
        public bool CheckTransportEncryptionSchemeSupport(TPM_KEY_USAGE._TPM_ENC_SCHEME es)
        {
            byte[] buffer;

            // check if the Abs is supported or not
            uint status = TpmUtils._tpmAdmin.GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_TRANS_ES, (uint)es, out buffer);

            if (status == TPM_SUCCESS)
            {
                return BitConverter.ToBoolean(buffer, 0);
            }
            else
            {
                TpmUtils._logger.LogMessage("GetCapability for : " + Common.EncSchemeOutput((ushort)es) + " failed", Message.Severity.Informational);
                //Assume the action isn't supported
                return false;
            }
        }

        /// <summary>
        /// Updating the stFlags, supposed to be updated every time the GetCapability function is call
        /// </summary>
        public void UpdateTPM_STCLEAR_FLAGS(TPM_STCLEAR_FLAGS stFlags)
        {
            _stFlags.BGlobalLock = stFlags.BGlobalLock;
            _stFlags.Deactivated = stFlags.Deactivated;
            _stFlags.DisableForceClear = stFlags.DisableForceClear;
            _stFlags.PhysicalPresence = stFlags.PhysicalPresence;
        }

        /// <summary>
        /// Updating the pFlags, supposed to be updated every time the GetCapability function is call
        /// </summary>
        public void UpdateTPM_PERMANENT_FLAGS(TPM_PERMANENT_FLAGS flags)
        {
            _prFlags.AllowMaintenance = flags.AllowMaintenance;
            _prFlags.CEKPUsed = flags.CEKPUsed;
            _prFlags.Deactivated = flags.Deactivated;
            _prFlags.Disable = flags.Disable;
            _prFlags.DisableFullDALogicInfo = flags.DisableFullDALogicInfo;
            _prFlags.DisableOwnerClear = flags.DisableOwnerClear;
            _prFlags.EnableRevokeEK = flags.EnableRevokeEK;
            _prFlags.FIPS = flags.FIPS;
            _prFlags.MaintenanceDone = flags.MaintenanceDone;
            _prFlags.NvLocked = flags.NvLocked;
            _prFlags.Operator = flags.Operator;
            _prFlags.Ownership = flags.Ownership;
            _prFlags.PhysicalPresenceCMDEnable = flags.PhysicalPresenceCMDEnable;
            _prFlags.PhysicalPresenceHWEnable = flags.PhysicalPresenceHWEnable;
            _prFlags.PhysicalPresenceLifetimeLock = flags.PhysicalPresenceLifetimeLock;
            _prFlags.ReadPubek = flags.ReadPubek;
            _prFlags.ReadSRKPub = flags.ReadSRKPub;
            _prFlags.TpmEstablished = flags.TpmEstablished;
            _prFlags.TPMpost = flags.TPMpost;
            _prFlags.TPMpostLock = flags.TPMpostLock;
        }

        /// <summary>
        /// Checking permanent flags
        /// </summary>
        public void CheckPermanentFlags()
        {
            TPM_PERMANENT_FLAGS flag = new TPM_PERMANENT_FLAGS();
            TpmUtils._tpmAdmin.GetTPM_PERMANENT_FLAGS(out flag);

            if (flag.Disable != 1)
            {
                TpmUtils._logger.LogMessage("the pFlag disable wasn't set to true", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag disable was set to true", Message.Severity.Debug);
            }

            if (flag.Deactivated != 1)
            {
                TpmUtils._logger.LogMessage("the pFlag Deactivated wasn't set to true", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag Deactivated was set to true", Message.Severity.Debug);
            }

            if (flag.ReadPubek != 1)
            {
                TpmUtils._logger.LogMessage("the pFlag ReadPubek wasn't set to true", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag ReadPubek was set to true", Message.Severity.Debug);
            }

            if (flag.DisableOwnerClear != 0)
            {
                TpmUtils._logger.LogMessage("the pFlag DisableOwnerClear wasn't set to false", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag DisableOwnerClear was set to false", Message.Severity.Debug);
            }

            if (flag.DisableFullDALogicInfo != 0)
            {
                TpmUtils._logger.LogMessage("the pFlag DisableFullDALogicInfo wasn't set to false", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag DisableFullDALogicInfo was set to false", Message.Severity.Debug);
            }

            if (flag.Ownership != 1)
            {
                TpmUtils._logger.LogMessage("the pFlag Ownership wasn't set to true", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag Ownership was set to true", Message.Severity.Debug);
            }

            if (flag.Operator != 0)
            {
                TpmUtils._logger.LogMessage("the pFlag Operator wasn't set to false", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag Operator was set to false", Message.Severity.Debug);
            }

            if (flag.MaintenanceDone != 0)
            {
                TpmUtils._logger.LogMessage("the pFlag MaintenanceDone wasn't set to false", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag MaintenanceDone was set to false", Message.Severity.Debug);
            }
            if (flag.PhysicalPresenceCMDEnable != 1)
            {
                TpmUtils._logger.LogMessage("the pFlag PhysicalPresenceCMDEnable wasn't true", Message.Severity.Informational);
            }
            else
            {
                TpmUtils._logger.LogMessage("the pFlag PhysicalPresenceCMDEnable was true", Message.Severity.Debug);
            }


        }
        #endregion

        #region DA

        /// <summary>
        /// this function restores the DA logic to its initial state.
        /// </summary>
        public uint ResetLockValue()
        {
            // Resetting the lockout needs owner authorization, so it refuses to run without an
            // owner.
            if (!GetOwner)
            {
                TpmUtils._logger.LogMessage("Sorry can't reset lock value, there is no owner!", Message.Severity.Error);
                return TPM_FAIL;
            }

            //should test if we can create an OSAP session or just OIAP session
            if (Osap)
            {
                return ResetLockValue(TpmUtils._tpmSession.CreateOSAPOwner());
            }
            return ResetLockValue(TpmUtils._tpmSession.CreateOIAP());
        }

        /// <summary>
        /// this function restores the DA logic to its initial state.
        /// </summary>
        /// <param name="authHandle">The session handle; for OIAP or sessionless the owner auth data is used</param>
        public uint ResetLockValue(uint authHandle)
        {
            TPM_ResetLockValueReq req = new TPM_ResetLockValueReq();
            TPM_ResetLockValueResp resp = new TPM_ResetLockValueResp();

            // send with OSAP
            if (TpmUtils._tpmSession.IsOSAPSession(authHandle) ||
                TpmUtils._tpmSession.IsDSAPSession(authHandle))
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            }
            else // send with OIAP or Sessionless
            {
                // OIAP and sessionless handles are authorized with the stored owner secret.
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
            }

            return resp.ReturnCode;
        }
        #endregion

        #region FieldUpgrade
        /// <summary>
        /// This function allows the TPM Owner to manage external firmware upgrades.
        /// </summary>
        /// <param name="totalLength">This parameter is the total length of the firmware upgrade data in its final form.
        ///                           On the first call it determines the total length of the firmware upgrade.</param>
        /// <param name="lastSegment"> This parameter is set to the true value if this is the last segment of the field upgrade.</param>
        /// <param name="offset"> This parameter contains the offset to which this data is to be written.</param>
        /// <param name="dataLength"> This parameter contains the byte count of the data parameter.</param>
        /// <param name="data"> This parameter contains data to be written to the firmware. The data must be encrypted.</param>
        /// <param name="authHandle"> This parameter is the authorization handle OIAP. OSAP or DSAP, the handle type indicates the protocol.</param>
        /// <param name="authData"> If the authInHandle is sessionless, this parameter is the plain text owner authorization.</param>
        /// <param name="upgradeStatus">out parameter with the TPM upgrade status </param>
        /// <returns> the return code. TPM_FieldUpgradeResp.returnCode.0 is success</returns>
        public uint FieldUpgrade(UInt32 totalLength, byte lastSegment, UInt32 offset, UInt32 dataLength, byte[] data, uint authHandle, byte[] authData, out uint upgradeStatus)
        {
            TPM_FieldUpgradeReq req = new TPM_FieldUpgradeReq();
            TPM_FieldUpgradeResp resp = new TPM_FieldUpgradeResp();

            upgradeStatus = 0;

            req.TotalLength = totalLength;
            req.LastSegment = lastSegment;
            req.Offset = offset;
            req.DataLength = dataLength;
            req.Data = data;

            // send the command
            if (UInt32.MaxValue == authHandle)
            {
                req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(req, resp);
            }
            else if (TpmUtils._tpmSession.IsOSAPSession(authHandle) ||
                     TpmUtils._tpmSession.IsDSAPSession(authHandle))
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            }
            else
            {
                // For OIAP, or a sessionless handle other than MaxValue, the given authData is
                // used as the owner secret.
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle, authData);
            }
            if (resp.ReturnCode == TPM_RC.TPM_SUCCESS)
            {
                upgradeStatus = resp.UpgradeStatus;
            }

            return resp.ReturnCode;
        }


        /// <summary>
        /// This function allows the TPM Owner to manage external firmware upgrades.
        /// The data length is taken from the data.
        /// </summary>
        /// <param name="totalLength">This parameter is the total length of the firmware upgrade data in its final form.
        ///                           On the first call it determines the total length of the firmware upgrade.</param>
        /// <param name="lastSegment"> This parameter is set to the true value if this is the last segment of the field upgrade.</param>
        /// <param name="offset"> This parameter contains the offset to which this data is to be written.</param>
        /// <param name="data"> This parameter contains data to be written to the firmware. The data must be encrypted.</param>
        /// <param name="authHandle"> This parameter is the authorization handle OIAP. OSAP or DSAP, the handle type indicates the protocol.</param>
        /// <param name="authData"> If the authInHandle is sessionless, this parameter is the plain text owner authorization.</param>
        /// <param name="upgradeStatus">out parameter with the TPM upgrade status </param>
        /// <returns> the return code. TPM_FieldUpgradeResp.returnCode.0 is success</returns>
        public uint FieldUpgrade(UInt32 totalLength, byte lastSegment, UInt32 offset, byte[] data, uint authHandle, byte[] authData, out uint upgradeStatus)
        {
            // A null data buffer is sent with a length of 0.
            uint dataLenth = 0;
            if (data != null)
            {
                dataLenth = (uint)data.Length;
            }
            return FieldUpgrade(totalLength, lastSegment, offset, dataLenth, data, authHandle, authData, out upgradeStatus);
        }

        /// <summary>
        /// This function allows the TPM Owner to manage external firmware upgrades.
        /// </summary>
        /// <param name="totalLength">This parameter is the total length of the firmware upgrade data in its final form.
        ///                           On the first call it determines the total length of the firmware upgrade.</param>
        /// <param name="lastSegment"> This parameter is set to the true value if this is the last segment of the field upgrade.</param>
        /// <param name="offset"> This parameter contains the offset to which this data is to be written.</param>
        /// <param name="data"> This parameter contains data to be written to the firmware. The data must be encrypted.</param>
        /// <param name="authHandle"> This parameter is the authorization handle OIAP. OSAP or DSAP, the handle type indicates the protocol.</param>
        /// <param name="upgradeStatus">out parameter with the TPM upgrade status </param>
        /// <returns> the return code. TPM_FieldUpgradeResp.returnCode.0 is success</returns>
        public uint FieldUpgrade(UInt32 totalLength, byte lastSegment, UInt32 offset, byte[] data, uint authHandle, out uint upgradeStatus)
        {
            return FieldUpgrade(totalLength, lastSegment, offset, data, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData, out upgradeStatus);
        }

        /// <summary>
        /// This function allows the TPM Owner to manage external firmware upgrades.
        /// OSAP authorization, using TPM_KH_OWNER for the key, calculates the encrypted data
        /// with ownerAuthData
        /// </summary>
        /// <param name="totalLength">This parameter is the total length of the firmware upgrade data in its final form.
        ///                           On the first call it determines the total length of the firmware upgrade.</param>
        /// <param name="lastSegment"> This parameter is set to the true value if this is the last segment of the field upgrade.</param>
        /// <param name="offset"> This parameter contains the offset to which this data is to be written.</param>
        /// <param name="data"> This parameter contains data to be written to the firmware. The data must be encrypted.</param>
        /// <param name="upgradeStatus">out parameter with the TPM upgrade status </param>
        /// <param name="adipEncryptionScheme">this parm is the adipEncryptionScheme for the osap</param>
        /// <returns> the return code. TPM_FieldUpgradeResp.returnCode.0 is success</returns>
        public uint FieldUpgrade(UInt32 totalLength, byte lastSegment, UInt32 offset, byte[] data, out uint upgradeStatus, params UInt16[] adipEncryptionScheme)
        {
            uint authHandle = UInt32.MaxValue;
            upgradeStatus = 0;

            // should test if we can create an OSAP session or just OIAP session
            if (Osap)
            {
                authHandle = TpmUtils._tpmSession.CreateOSAPOwner(adipEncryptionScheme);
            }
            else
            {
                authHandle = TpmUtils._tpmSession.CreateOIAP();
            }

            // Session creation reports failure as UInt32.MaxValue. The session's own status is
            // returned then, so the MaxValue handle never reaches the overload below, where it
            // would mean sessionless.
            if (authHandle == System.UInt32.MaxValue)
            {
                return TpmUtils._tpmSession.Status;
            }

            return FieldUpgrade(totalLength, lastSegment, offset, data, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData, out upgradeStatus);
        }
        #endregion

        #region TPM Convinience State changes

        /// <summary>
        /// SetToSx
        /// </summary>
        public uint SetToSx(int Sx)
        {
            uint status;

            // Only 1 to 8 are valid. Any other value returns TPM_BAD_MODE and the chip is left
            // unchanged, though its state is still logged below.
            switch (Sx)
            {
                case 1:
                    status = SetToS1();
                    break;

                case 2:
                    status = SetToS2();
                    break;

                case 3:
                    status = SetToS3();
                    break;

                case 4:
                    status = SetToS4();
                    break;

                case 5:
                    status = SetToS5();
                    break;

                case 6:
                    status = SetToS6();
                    break;

                case 7:
                    status = SetToS7();
                    break;

                case 8:
                    status = SetToS8();
                    break;

                default:
                    status = (uint)TPM_RC.TPM_BAD_MODE;
                    break;
            }

            // Passing true refreshes the cached flags from the chip, so the logged state shows the
            // result, not the values from before the change.
            TpmUtils._logger.LogColoredMessage("TPM State: " + TpmState(true), Logger.MessageColor.Green);

            return status;
        }

        /// <summary>
        /// TpmState
        /// </summary>
        public string TpmState(bool getTpmFlags)
        {
            TPM_PERMANENT_FLAGS permanentFlags;
            TPM_STCLEAR_FLAGS stateClearFlags;

            if (getTpmFlags)
            {
                TpmUtils._tpmAdmin.GetTPM_PERMANENT_FLAGS(out permanentFlags);
                TpmUtils._tpmAdmin.GetTPM_STCLEAR_FLAGS(out stateClearFlags);
            }

            string state = string.Empty;
            // Reads the cached flags. These are current only if getTpmFlags was true or a recent
            // flag read ran the update methods.
            if (_prFlags.Disable == 1)
            {
                state += "Disabled - ";
            }
            else
            {
                state += "Enabled - ";
            }
            if (_stFlags.Deactivated == 1)
            {
                state += "Inactive - ";
            }
            else
            {
                state += "Active - ";
            }
            if (GetOwner)
            {
                state += "Owned";
            }
            else
            {
                state += "Unowned";
            }

            return state;
        }

	/// <summary>
	/// determine if the TPM is in a specific Sx state
	/// </summary>
	public bool IsTpmInSx(int state, params bool[] getTpmFlags)
        {
            TPM_PERMANENT_FLAGS permanentFlags;
            TPM_STCLEAR_FLAGS stateClearFlags;

            // if the GetTempFlags flag is false - we would like to use the preserved TPM state flags data
            if (getTpmFlags.Length != 0 && (bool)getTpmFlags[0])
            {
                bool isOwner = GetOwner;
                GetTPM_PERMANENT_FLAGS(out permanentFlags);
                GetTPM_STCLEAR_FLAGS(out stateClearFlags);
            }

            // The state tables use the permanent Disable flag but the volatile (ST_CLEAR)
            // Deactivated flag. A temporary deactivation therefore counts as deactivated.
            bool Disable = TpmOrdinals.Utils.Pack.ToBoolean(_prFlags.Disable);
            bool Deactivated = TpmOrdinals.Utils.Pack.ToBoolean(_stFlags.Deactivated);

            bool ret = false;
            switch (state)
            {
                // States by owner, disable and deactivated: S1 = owned, enabled, active; S2 =
                // owned, disabled, active; S3 = owned, enabled, inactive; S4 = owned, disabled,
                // inactive. S5 to S8 are the same four combinations without an owner. Any other
                // number returns false.
                case 1:     // S1
                    // Each S-number pairs an owner state with a disable state and a deactivated
                    // state. The SetToSx methods drive the chip to the matching combination.
                    ret = _owner && !Disable && !Deactivated;
                    break;
                case 2:     // S2 
                    ret = (_owner && Disable != false && !Deactivated);
                    break;
                case 3:     // S3 
                    ret = (_owner && !Disable && Deactivated);
                    break;
                case 4:     // S4 
                    ret = (_owner && Disable && Deactivated);
                    break;
                case 5:     // S5 
                    ret = !_owner && !Disable && !Deactivated;
                    break;
                case 6:     // S6 
                    ret = (!_owner && Disable != false && !Deactivated);
                    break;
                case 7:     // S7 
                    ret = (!_owner && !Disable && Deactivated);
                    break;
                case 8:     // S8 
                    ret = (!_owner && Disable && Deactivated);
                    break;
            }
            return ret;
        }

        /// <summary>
        /// SetToS1 
        /// </summary>
        public uint SetToS1()
        {
            uint status;

            // Enabling and activating are done before ownership, because taking ownership needs an
            // enabled, active chip.
            if (_prFlags.Disable == 1) // if the TPM is disable the rest will failed
            {
                status = TPMEnable();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM Enable, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            if (_stFlags.Deactivated == 1) //if the Tpm is Deactivated the rest will failed
            {
                status = TPMActivated();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM activated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }
            else
            {
                // if the state doesn't change, the physical switch of the TPM is unchanged. 
                // So if Physical Presence is active the command will update the flag so we want to set it back.
                if (_prFlags.Deactivated == 1)
                {
                    TPMPhysicalSetActivated();
                }
            }

            if (!_owner)
            {
                status = TPMTakeOwnership();
                // TPM_OWNER_SET counts as success here, since an owner is what S1 needs.
                if (TPM_SUCCESS != status && TPM_RC.TPM_OWNER_SET != status)
                {
                    TpmUtils._logger.LogMessage("the TPM Take Ownership, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            TpmUtils._logger.LogColoredMessage("The TPM is now set to S1 mode", Logger.MessageColor.Green);
            _logger.LogColoredMessage("Read all PCRs", Logger.MessageColor.Blue);
            TpmUtils._tpmReporting.ReadAllPCRs();
            return TPM_SUCCESS;
        }

        /// <summary>
        /// SetToS2
        /// </summary>
        public uint SetToS2()
        {
            uint status;

            // Ownership is taken first, while the chip can still be enabled and activated. The
            // disable is applied last.
            if (!_owner)
            {
                if (_prFlags.Disable == 1) // if the TPM is disable the Take Ownership will failed
                {
                    TPMEnable();
                }

                if (_stFlags.Deactivated == 1) // if the TPM is Deactivated the Take Ownership will failed
                {
                    TPMActivated();
                }
                
                status = TPMTakeOwnership();
                if (TPM_SUCCESS != status)
                {
                    TpmUtils._logger.LogMessage("the TPM Take Ownership, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            if (_stFlags.Deactivated == 1) // if the Tpm is Deactivated the Disable will failed
            {
                // Enable comes before activate, because activation is followed by a restart and a
                // startup check that both expect an enabled chip.
                TPMEnable();
                status = TPMActivated();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM activated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }
            else
            {
                TPMEnable();
                 
                // if the state doesn't change,
                if (_prFlags.Deactivated == 1)
                {
                    TPMPhysicalSetActivated();
                }
            }

            // Disabling is the final step, because enable, activate and ownership commands need an
            // enabled chip.
            if (_prFlags.Disable != 1) // if the TPM is disable the rest still will be fine so we need to verify
            {
                status = TPMDisable();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DISABLED)
                {
                    TpmUtils._logger.LogMessage("the TPM Disable, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }
            TpmUtils._logger.LogColoredMessage("The TPM is now set to S2 mode", Logger.MessageColor.Green);
            return TPM_SUCCESS;
        }

        /// <summary>
        /// SetToS3
        /// </summary>
        public uint SetToS3()
        {
            uint status;

            if (!_owner)
            {
                if (_prFlags.Disable == 1) // if the TPM is disable the Take Ownership will failed
                {
                    TPMEnable();
                }

                if (_stFlags.Deactivated == 1) // if the TPM is Deactivated the Take Ownership will failed
                {
                    TPMActivated();
                }

                status = TPMTakeOwnership();
                if (TPM_SUCCESS != status)
                {
                    TpmUtils._logger.LogMessage("the TPM Take Ownership, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            // SetTempDeactivated needs an enabled chip, so the chip is enabled first.
            if (_prFlags.Disable == 1) // if the TPM is disable the SetTempDeactivation will failed
            {
                status = TPMEnable();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM Enable, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            if (_stFlags.Deactivated != 1) // if the Tpm is not Deactivated the rest will still success
            {
                // set operator authorization so we can set the tempDeactivated flag
                if (_prFlags.Operator != 1)
                {
                    TpmUtils._tpmAdmin.SetOperatorAuth(_tpmConfig.ConfAdmin.OperatorAuthData);
                }
                status = TpmUtils._tpmAdmin.SetTempDeactivated();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DEACTIVATED)
                {
                    TpmUtils._logger.LogMessage("the TPM deactivated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }
            
            // if the state doesn't change - the physical switch of the TPM is unchanged. 
            if (_prFlags.Deactivated != 1)
            {
                TPMPhysicalSetDeactivated();
            }

            TpmUtils._logger.LogColoredMessage("The TPM is now set to S3 mode", Logger.MessageColor.Green);
            return TPM_SUCCESS;
        }

        /// <summary>
        /// SetToS4
        /// </summary>
        public uint SetToS4()
        {
            uint status;

            if (!_owner)
            {
                if (_prFlags.Disable == 1) // if the TPM is disable the Take Ownership will failed
                {
                    TPMEnable();
                }

                if (_stFlags.Deactivated == 1) // if the TPM is Deactivated the Take Ownership will failed
                {
                    TPMActivated();
                }

                status = TPMTakeOwnership();
                if (TPM_SUCCESS != status)
                {
                    TpmUtils._logger.LogMessage("the TPM Take Ownership, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            if (_stFlags.Deactivated != 1) // if the Tpm is not Deactivated the rest will still success
            {
                // Enable is tried without checking the result, because SetTempDeactivated needs an
                // enabled chip.
                TPMEnable(); // if the TPM is disable the Disable will failed

                // set operator authorization so we can set the tempDeactivated flag
                if (_prFlags.Operator != 1)
                {
                    TpmUtils._tpmAdmin.SetOperatorAuth(_tpmConfig.ConfAdmin.OperatorAuthData);
                }
                status = TpmUtils._tpmAdmin.SetTempDeactivated();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DEACTIVATED)
                {
                    TpmUtils._logger.LogMessage("the TPM deactivated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            // if the state doesn't change,
            if (_prFlags.Deactivated != 1)
            {
                TPMPhysicalSetDeactivated();
            }

            // The disable comes after deactivation, because SetTempDeactivated and the operator
            // setup need an enabled chip.
            if (_prFlags.Disable != 1) // the TPM might be disable already - so we need to check this condition
            {
                status = TPMDisable();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DISABLED)
                {
                    TpmUtils._logger.LogMessage("the TPM disable, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            TpmUtils._logger.LogColoredMessage("The TPM is now set to S4 mode", Logger.MessageColor.Green);
            return TPM_SUCCESS;
        }

        /// <summary>
        /// SetToS5
        /// </summary>
        public uint SetToS5()
        {
            uint status;

            // Clearing removes the owner. ForceClear needs physical presence and an enabled,
            // active chip, which is why both are restored first.
            if (_owner)
            {
                if (_prFlags.Disable == 1) // if the TPM is disable the ForceClear will failed
                {
                    TPMEnable();
                }
                if (_stFlags.Deactivated == 1) // if the Tpm is Deactivated the ForceClear will failed
                {
                    TPMActivated();
                }
                
                _logger.LogMessage("Clearing the TPM", Message.Severity.Debug);

                status = ForceClear();
                if (status != TPM_SUCCESS)
                {
                    // DisableForceClear is a volatile flag that a platform restart resets, so one
                    // restart and retry is attempted. A second failure is only logged and the
                    // state change continues.
                    if (status == TPM_RC.TPM_CLEAR_DISABLED)
                    {
                        _logger.LogMessage("the clear was disable so restarting the platform", Message.Severity.Debug);
                        TpmGeneral.RestartPlatform(true);
                        status = ForceClear();
                        if (status != TPM_SUCCESS)
                        {
                            _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        }
                    }
                    else
                    {
                        _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        return status;
                    }
                }
            }

            // After a successful clear the permanent Disable and Deactivated flags are expected to
            // be set, so the chip is enabled and activated again here.
            if (_prFlags.Disable == 1) // if the TPM is disable the rest will failed
            {
                status = TPMEnable();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM enable, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            if (_stFlags.Deactivated == 1) // if the Tpm is Deactivated the rest will failed
            {
                status = TPMActivated();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM activated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }
            else
            {
                // if the state doesn't change, The physical state of TPM is unchanged. 
                // So if Physical Presence is active the command will update the flag so we want to set it back.
                if (_prFlags.Deactivated == 1)
                {
                    TPMPhysicalSetActivated();
                }
            }

            TpmUtils._logger.LogColoredMessage("The TPM is now set to S5 mode", Logger.MessageColor.Green);
            _logger.LogColoredMessage("Read all PCRs", Logger.MessageColor.Blue);
            TpmUtils._tpmReporting.ReadAllPCRs();
            return TPM_SUCCESS;
        }

        /// <summary>
        /// SetToS6
        /// </summary>
        public uint SetToS6()
        {
            uint status;

            if (_owner)
            {
                if (_prFlags.Disable == 1) // if the TPM is disable the ForceClear will failed
                {
                    TPMEnable();
                }

                if (_stFlags.Deactivated == 1) // if the Tpm is Deactivated the ForceClear will failed
                {
                    TPMActivated();
                }
                
                _logger.LogMessage("Clearing the TPM", Message.Severity.Debug);

                status = ForceClear();
                if (status != TPM_SUCCESS)
                {
                    if (status == TPM_RC.TPM_CLEAR_DISABLED)
                    {
                        _logger.LogMessage("the clear was disable so restarting the platform", Message.Severity.Debug);
                        TpmGeneral.RestartPlatform(true);
                        status = ForceClear();
                        if (status != TPM_SUCCESS)
                        {
                            _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        }
                    }
                    else
                    {
                        _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        return status;
                    }
                }
            }

            if (_stFlags.Deactivated == 1) // if the Tpm is Deactivated the rest will failed
            {
                // Same order as SetToS2: enable, then activate, and the final disable below.
                TPMEnable();
                status = TPMActivated();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM activated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }
            else
            {
                TPMEnable();

                // if the state doesn't change,
                if (_prFlags.Deactivated == 1)
                {
                    TPMPhysicalSetActivated();
                }
            }

            if (_prFlags.Disable != 1) // if the TPM is disable the rest still will be fine so we need to verify
            {
                status = TPMDisable();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DISABLED)
                {
                    TpmUtils._logger.LogMessage("the TPM Disabled, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            TpmUtils._logger.LogColoredMessage("The TPM is now set to S6 mode", Logger.MessageColor.Green);
            return TPM_SUCCESS;
        }

        /// <summary>
        /// SetToS7
        /// </summary>
        public uint SetToS7()
        {
            uint status;

            if (_owner)
            {
                if (_prFlags.Disable == 1) // if the TPM is disable the ForceClear will failed
                {
                    TPMEnable();
                }
                if (_stFlags.Deactivated == 1) // if the Tpm is Deactivated the ForceClear will failed
                {
                    TPMActivated();
                }
                
                _logger.LogMessage("Clearing the TPM", Message.Severity.Debug); 

                status = ForceClear();
                if (status != TPM_SUCCESS)
                {
                    if (status == TPM_RC.TPM_CLEAR_DISABLED)
                    {
                        _logger.LogMessage("the clear was disable so restarting the platform", Message.Severity.Debug);
                        TpmGeneral.RestartPlatform(true);
                        status = ForceClear();
                        if (status != TPM_SUCCESS)
                        {
                            _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        }
                    }
                    else
                    {
                        _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        return status;
                    }
                }
            }

            if (_prFlags.Disable == 1) // if the TPM is disable the rest will failed
            {
                status = TPMEnable();
                if (status != TPM_SUCCESS)
                {
                    TpmUtils._logger.LogMessage("the TPM Enable, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            // The temporary deactivation needs operator auth and an enabled chip, both prepared
            // above.
            if (_stFlags.Deactivated != 1) // if the Tpm is not Deactivated the rest will still success
            {
                // set operator authorization so we can set the tempDeactivated flag
                if (_prFlags.Operator != 1)
                {
                    TpmUtils._tpmAdmin.SetOperatorAuth(_tpmConfig.ConfAdmin.OperatorAuthData);
                }
                status = TpmUtils._tpmAdmin.SetTempDeactivated();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DEACTIVATED)
                {
                    TpmUtils._logger.LogMessage("the TPM deactivated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            // if the state doesn't change,
            if (_prFlags.Deactivated != 1)
            {
                TPMPhysicalSetDeactivated();
            }

            TpmUtils._logger.LogColoredMessage("The TPM is now set to S7 mode", Logger.MessageColor.Green);
            return TPM_SUCCESS;
        }

        /// <summary>
        /// SetToS8
        /// </summary>
        public uint SetToS8()
        {
            uint status;

            if (_owner)
            {
                if (_prFlags.Disable == 1) // if the TPM is disable the ForceClear will failed
                {
                    TPMEnable();
                }

                // ForceClear needs an active chip, so a deactivated chip is activated first.
                if (_stFlags.Deactivated == 1) // if the Tpm is Deactivated the ForceClear will failed
                {
                    TPMActivated();
                }
                
                _logger.LogMessage("Clearing the TPM", Message.Severity.Debug);

                status = ForceClear();
                if (status != TPM_SUCCESS)
                {
                    if (status == TPM_RC.TPM_CLEAR_DISABLED)
                    {
                        _logger.LogMessage("the clear was disable so restarting the platform", Message.Severity.Debug);
                        TpmGeneral.RestartPlatform(true);
                        status = ForceClear();
                        if (status != TPM_SUCCESS)
                        {
                            _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        }
                    }
                    else
                    {
                        _logger.LogMessage("the TPM Clear failed", Message.Severity.Error);
                        return status;
                    }
                }
            }

            if (_stFlags.Deactivated != 1) // if the Tpm is not Deactivated the rest will still success
            {
                // Enable is tried before the operator and temporary-deactivate steps, since both
                // need an enabled chip. Its result is not checked.
                TPMEnable(); // if the TPM is disable the SetTempDeactivation will failed

                // set operator authorization so we can set the tempDeactivated flag
                if (_prFlags.Operator != 1)
                {
                    TpmUtils._tpmAdmin.SetOperatorAuth(_tpmConfig.ConfAdmin.OperatorAuthData);
                }
                status = SetTempDeactivated();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DEACTIVATED)
                {
                    TpmUtils._logger.LogMessage("the TPM deactivated, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            // if the state doesn't change,
            if (_prFlags.Deactivated != 1)
            {
                TPMPhysicalSetDeactivated();
            }

            if (_prFlags.Disable != 1) // if the TPM is disable the rest still will be fine so we need to verify
            {
                status = TPMDisable();
                if (status != TPM_SUCCESS && status != TPM_RC.TPM_DISABLED)
                {
                    TpmUtils._logger.LogMessage("the TPM Disable, failed - Error: " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                    return status;
                }
            }

            TpmUtils._logger.LogColoredMessage("The TPM is now set to S8 mode", Logger.MessageColor.Green);
            return TPM_SUCCESS;
        }

        #endregion

        #region GetCapability
        /// <summary>
        /// This command gets the TPM start up mode
        /// </summary>
        public uint StartUp
        {
            get
            {
                return _startup;
            }
        }

        /// <summary>
        /// This command gets the TPM self test state
        /// </summary>
        public uint SelfTest
        {
            get
            {
                return _selfTest;
            }
        }

        /// <summary>
        /// This command gets the TPM owner state
        /// </summary>
        public bool GetOwner
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_OWNER, out buffer);
                // The owner property answers with a boolean in its first byte. Each read of
                // GetOwner sends a command to the chip and overwrites the cached _owner.
                _owner = Pack.ToBoolean(buffer[0]);
                return _owner;
            }
        }

        /// <summary>
        /// this command get the TCM-specific integer. The command is done
        /// in such a way that multiple manufacturers can add information if desired.
        /// </summary>
        public UInt16[] ManufacturerSpecific
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_MFR, null, out buffer);
                return Pack.ToUInt16Array(buffer);
            }
        }

        /// <summary>
        /// This command get the non-volatile memory available for key slots.
        /// Each key consumes a fixed space. The total space available is determined when the TPM is created. 
        /// </summary>
        public uint GetMaxKeys
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MAX_KEYS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum number of transport sessions the system can support.
        /// </summary>
        public uint GetMaxLoadedTransportSessions
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_TRANSPORT, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum number of sessions the system can support.
        /// </summary>
        public uint GetMaxSessions
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_SESSIONS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum number of authorized sessions the TPM supports
        /// </summary>
        public uint GetMaxAuthSessions
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_AUTHSESS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum number of counters
        /// </summary>
        public uint GetMaxCounters
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MAX_COUNTERS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the number of available sessions
        /// </summary>
        public uint GetAvailableSessions
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_SESSIONS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the number of available sessions slot that permit a new session to be established.
        /// </summary>
        public uint GetAvailableAuthSessions
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_AVAIL_AUTHSESS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the number of available transport sessions
        /// </summary>
        public uint GetAvailableTransportSessions
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_AVAIL_TRANSPORT, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// get the number of monotonic counters supported
        /// </summary>
        public uint GetAvailableCounters
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_AVAIL_COUNTERS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the current trusted building block key slots available for executing a context load or create key
        /// if a key is defined as non-volatile, the space formerly utilized is freed on a successful Take Ownership.
        /// </summary>
        public uint GetAvailableKeys
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_AVAIL_KEYS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the number of PCR locations
        /// </summary>
        public uint GetNumberOfPCR
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_PCR, out buffer);
                if (buffer != null)
                {
                    return Pack.ToUInt32(buffer);
                }
                else
                {
                    TpmUtils._logger.LogMessage("null was returned by GetCapability for GetNumberOfPCR", Message.Severity.Informational);
                    // When no buffer comes back, 24 PCRs is assumed and the failure is logged.
                    return 24;
                }
            }
        }

        /// <summary>
        /// Indicates the number of DIRs.
        /// </summary>
        public uint GetNumberOfDIR
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_DIR, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// Returns the manufacturer ID of the TPM.
        /// </summary>
        public UInt32 GetVendorID
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_ID, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the lowest handle of a monotonic counter that is or was ever valid for this TPM.
        /// </summary>
        public uint GetMinCounter
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MIN_COUNTER, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the count of the currently available context save locations.
        /// </summary>
        public uint GetAvailabeContext
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_AVAIL_CONTEXT, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum value of contextCount
        /// </summary>
        public uint GetMaxSavedContextValue
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MAX_CONTEXT, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum number of rows in the family table.
        /// </summary>
        public uint GetMaxFamilyRows
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MAX_FAMILY, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the TIS timeout values
        /// </summary>
        public uint[] GetTISTimeOut
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_TIS_TIMEOUT, out buffer);
                return Pack.ToUInt32Array(buffer);
            }
        }

        /// <summary>
        /// This command gets the TPM_STARTUP_EFFECTS
        /// </summary>
        public uint GetStartUpEffects
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_STARTUP_EFFECT, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum number of delegations supported
        /// </summary>
        public uint GetMaxDelegateRows
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MAX_DELEGATE, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum number of concurrently loaded DAA sessions.
        /// </summary>
        public uint GetMaxLoadedDAA
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MAX_DAA_SESSIONS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets Indicates the number of available slots for concurrently loaded DAA sessions.
        /// </summary>
        public uint GetAvailableDAA
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_DAA_SESSIONS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the maximum value of firstContextCount - contextCount 
        /// </summary>
        public uint GetMaxDistanceBetweenContextCountValues
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_CONTEXT_DIST, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the TRUE of DAA commands affects the global interrupt status. 
        /// </summary>
        public bool GetDAAInterrupt
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_DAA_INTERRUPT, out buffer);
                return Pack.ToBoolean(buffer[0]);
            }
        }

        /// <summary>
        /// This command gets the restricted delegate commands.
        /// </summary>
        public uint GetRestrictDelegate
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_DELEGATE_COMMANDS, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command gets the duration of commands 
        /// </summary>
        public uint[] GetDuration
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_DURATION, out buffer);
                // A copy of the durations the chip reports replaces the built-in defaults in
                // _commandDuration. The defaults are used only until this property has been read
                // once.
                _commandDuration = (uint[])Pack.ToUInt32Array(buffer).Clone();
                return Pack.ToUInt32Array(buffer);
            }
        }

        /// <summary>
        /// This command returns current active counter. 
        /// </summary>
        public uint GetCounterID
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_ACTIVE_COUNTER, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command returns the maximum size of nvRAM space the TPM will be willing to allocate.
        /// </summary>
        public uint GetMaxNVSpace
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_MAX_NV_AVAILABLE, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command returns the size of the TPM input buffer.
        /// </summary>
        public uint GetMaxInputBuffer
        {
            get
            {
                byte[] buffer = null;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_PROPERTY, (uint)TPM_CAP_PROP_SUB_CAP.TPM_CAP_PROP_INPUT_BUFFER, out buffer);
                return Pack.ToUInt32(buffer);
            }
        }

        /// <summary>
        /// This command returns the handles of the loaded keys.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetLoadedKeys
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_KEY,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the loaded transport sessions.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetLoadedTransports
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_TRANS,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the loaded authorization sessions.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetLoadedSessions
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_AUTH,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the loaded counters.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetLoadedCounters
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_COUNTER,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the loaded hashes.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetLoadedHashes
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_HASH,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the loaded contexts.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetLoadedContext
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_CONTEXT,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the loaded delegations.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetLoadedDelegate
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_DELEGATE,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the DAA TPM resources.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetDAATPM
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_DAA_TPM,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the DAA V0 resources.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetDAAV0
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_DAA_V0,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// This command returns the handles of the DAA V1 resources.
        /// </summary>
        public TPM_KEY_HANDLE_LIST GetDAAV1
        {
            get
            {
                TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_DAA_V1,
                               out buffer);
                Pack.ToObject(buffer, handleList);
                return handleList;
            }
        }

        /// <summary>
        /// Gets all the Allocated index
        /// </summary>
        public uint[] GetAllocatedNVIndexes
        {
            get
            {
                byte[] buffer;
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_NV_LIST, null, out buffer);
                return Pack.ToUInt32Array(buffer);
            }
        }

        /// <summary>
        /// This command returns the DA info Limited when TPM_PERMANENT_FLAGS→ DisableFullDALogicInfo is TRUE
        /// </summary>
        public TPM_DA_INFO_LIMITED GetDAInfoLimited
        {
            get
            {

                // This capability may only be used when TPM_PERMANENT_FLAGS → DisableFullDALogicInfo == TRUE
                TPM_PERMANENT_FLAGS pFlags;
                GetTPM_PERMANENT_FLAGS(out pFlags);
                // The limited DA structure is only available while DisableFullDALogicInfo is set.
                // Otherwise null is returned without querying.
                if (pFlags.DisableFullDALogicInfo == (byte)0x00)
                {
                    TpmUtils._logger.LogMessage("TPM_PERMANENT_FLAGS->DisableFullDALogicInfo == false , use GetDAInfo", Message.Severity.Error);
                    return null;
                }

                byte[] buffer;
                TPM_DA_INFO_LIMITED pMData = new TPM_DA_INFO_LIMITED();
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_DA_LOGIC, null, out buffer);
                Pack.ToObject(buffer, pMData);
                return pMData;
            }
        }

        /// <summary>
        /// This GetCapability command returns the DA info when TPM_PERMANENT_FLAGS → DisableFullDALogicInfo is FALSE
        /// </summary>
        public TPM_DA_INFO GetDAInfo
        {
            get
            {
                // This capability may only be used when TPM_PERMANENT_FLAGS → DisableFullDALogicInfo == FALSE
                if (!TpmGeneral.DAMode)
                {
                    TPM_PERMANENT_FLAGS pFlags;
                    GetTPM_PERMANENT_FLAGS(out pFlags);
                    if (pFlags.DisableFullDALogicInfo == (byte)0x01)
                    {
                        TpmUtils._logger.LogMessage("TPM_PERMANENT_FLAGS->DisableFullDALogicInfo == true , use GetDAInfoLimited", Message.Severity.Error);
                        return null;
                    }
                }

                byte[] buffer;
                TPM_DA_INFO pMData = new TPM_DA_INFO();
                GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_DA_LOGIC, null, out buffer);
                Pack.ToObject(buffer, pMData);
                return pMData;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// stFlags
        /// </summary>
        public TPM_STCLEAR_FLAGS_INTR IntrStFlags
        {
            get
            {
                return _stFlags;
            }
        }

        /// <summary>
        /// prFlags
        /// </summary>
        public TPM_PERMANENT_FLAGS_INTR IntrPrFlags
        {
            get
            {
                return _prFlags;
            }
        }

        /// <summary>
        /// LastStartUp Return Code
        /// </summary>
        public uint LastStartUpReturnCode
        {
            get { return _lastStartUpReturnCode; }
        }

        /// <summary>
        /// Represents the Owner state (on++off-)
        /// </summary>
        public bool Owner
        {
            get { return _owner; }
            // Setting this changes only the cached value used by the state tables. Nothing is sent
            // to the chip.
            set { _owner = value; }
        }

        /// <summary>
        /// Represents the FW version as defined by the Administration section in the .rc file
        /// </summary>
        public UInt16[] FWVersion
        {
            get { return _FWVersion; }
        }

        /// <summary>
        /// Get the TPM RegilarFlags Disable state
        /// </summary>
        public bool GetDisableStatus
        {
            get
            {
                TPM_PERMANENT_FLAGS flags = new TPM_PERMANENT_FLAGS();
                GetTPM_PERMANENT_FLAGS(out flags);
                return Convert.ToBoolean(flags.Disable);
            }

        }

        /// <summary>
        /// Get the TPM RegilarFlags Deactivated state
        /// </summary>
        public bool GetDeactivatedStatus
        {
            get
            {
                TPM_STCLEAR_FLAGS flags = new TPM_STCLEAR_FLAGS();
                GetTPM_STCLEAR_FLAGS(out flags);
                return Convert.ToBoolean(flags.Deactivated);
            }
        }

        /// <summary>
        /// Get the TPM RegilarFlags phisicalPresenceHWEnableState state
        /// </summary>
        public bool GetPhysicalPresenceHWEnableState
        {
            get
            {
                TPM_PERMANENT_FLAGS flags = new TPM_PERMANENT_FLAGS();
                GetTPM_PERMANENT_FLAGS(out flags);
                return Convert.ToBoolean(flags.PhysicalPresenceHWEnable);
            }
        }

        /// <summary>
        /// this property represents the TPM duration while performing a command
        /// </summary>
        public uint[] CommandDuration
        {
            get
            {
                return _commandDuration;
            }
        }

        #endregion
    }
}
