/*
 * Sets up a base class for TPM test cases: the constructor opens a driver pipe chosen from the
 * shared configuration, initializes the TPM, logs its version, capabilities and flags, and moves
 * it into the configured S state. It then cleans the TPM of leftover resources and, only when the
 * TPM is in S1, resets the lock value, adds an operator, clears the Deactivated flag, reads keys
 * and counters, and optionally opens a transport session. Subclasses implement Execute and use the
 * key helpers, which share the _status field and the singleton TPM service objects. Dispose undoes
 * the run: it ends or disables the transport session, restores default authorization data and
 * flushes everything again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Utils;
using static Utils.Logger;
using TPMConfig;
using TpmOrdinals.Utils;
using TpmOrdinals.Tddl;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataType;
using TpmUtils.TpmHimRegisters;

namespace TpmUtils
{
    /// <summary>
    /// Abstract base for TPM test cases; all setup runs in the constructor and all teardown in
    /// Dispose, so a subclass only supplies Execute and reads the protected fields filled in here.
    /// </summary>
    public abstract class TpmTestTemplate : TestTemplate
    {
        #region Member

        /// <summary>
        /// Return code of the most recent TPM call made by this class; each helper overwrites it,
        /// so read it right after the call you care about.
        /// </summary>
        protected uint _status;
        /// <summary>
        /// The service objects below are fetched as singletons after the pipe opens; they are still
        /// null if the constructor throws before that point.
        /// </summary>
        protected TpmStorage _tpmStorage;
        protected TpmSession _tpmSession;
        protected TpmAdmin _tpmAdmin;
        protected TpmReporting _tpmReporting;
        protected TpmCrypto _tpmCrypto;
        protected TpmPipe _pipe;
        /// <summary>
        /// Shared configuration instance that drives every branch in setup and teardown (remote or
        /// local, PK-TPM, target S state, transport session, locality).
        /// </summary>
        protected TpmConfig _tpmConfig;
        /// <summary>
        /// Only assigned when TPMInit returns success on a non-PK-TPM; code that reads capabilities
        /// must not run on the PK-TPM path.
        /// </summary>
        protected TpmCapability _tpmCapability;
        /// <summary>
        /// Cached permanent and ST_CLEAR flags; they are re-read after each move to the S state,
        /// and the physical presence helpers branch on these cached copies rather than querying the
        /// TPM again.
        /// </summary>
        protected TPM_PERMANENT_FLAGS _prFlags;
        protected TPM_STCLEAR_FLAGS _stFlags;
        protected TPM_CAP_VERSION_INFO _tpmVersion;

        /// <summary>
        /// 20 random bytes generated in InitInternalMembers for use as counter authorization data.
        /// </summary>
        protected byte[] _counterAuthData;
        /// <summary>
        /// Counter label, set to the four ASCII bytes of "CTR0" by InitInternalMembers.
        /// </summary>
        protected byte[] _counterLabel;
        /// <summary>
        /// Counter ID; UInt32.MaxValue marks "no counter" after InitInternalMembers.
        /// </summary>
        protected UInt32 _countID;
        /// <summary>
        /// Left null by InitInternalMembers, while _internalCount starts as a fresh empty value.
        /// </summary>
        protected TPM_COUNTER_VALUE _count;
        protected TPM_COUNTER_VALUE _internalCount;

        /// <summary>
        /// Key and handle slots for subclasses; handles use UInt32.MaxValue to mean "not loaded",
        /// matching what the key helpers return on failure.
        /// </summary>
        protected TPM_KEY12 _key12;
        protected UInt32 _keyHandle12;

        protected TPM_KEY12 _key;
        protected UInt32 _keyHandle;
        /// <summary>
        /// Starts at UInt32.MaxValue after InitInternalMembers.
        /// </summary>
        protected UInt32 _signingKeyHandle;
        //transport session
        protected UInt32 _transAttributes;
        /// <summary>
        /// Handle of the transport session opened by SetupTransportSession; Dispose checks it to
        /// decide whether a signed release is needed.
        /// </summary>
        protected UInt32 _transHandle;

        /// <summary>
        /// Timestamps reset in InitInternalMembers; the constructor also stamps _before just before
        /// TPM initialization starts.
        /// </summary>
        protected DateTime _after;
        protected DateTime _before;
        protected TimeSpan _testDuration;
        /// <summary>
        /// Minimum wait between counter increments in milliseconds, computed as MinCounterIncTime
        /// times 100 (a capability of 5 gives 500).
        /// </summary>
        protected Int32 _ctrSleepTime;

        #endregion

        #region Constructor

        /// <summary>
        /// Runs the full TPM preparation sequence; any unrecoverable step throws, so a test object
        /// only exists if the pipe opened and TPMInit succeeded (or the TPM is a PK-TPM).
        /// </summary>
        public TpmTestTemplate(string testName, string testDescription, string configurationFileName)
            : base(testName, testDescription, configurationFileName)
        {
            // Configuration must be loaded before the pipe is chosen, since GetPipeByConfig reads
            // remote, driver and timeout settings from it.
            _tpmConfig = TpmConfig.GetInstance();

            // The pipe layer is initialized before an optional development platform start and
            // before the pipe is created and opened.
            TpmGeneral.InitPipe();

            if (_tpmConfig.ConfGeneral.ConfigDevPlatform.IsDevPlatform)
            {
                TpmGeneral.StartDevPlatform();
            }
            // GetPipeByConfig can return whatever TpmPipe yields, including null, which is turned
            // into an exception right below.
            _pipe = GetPipeByConfig(_tpmConfig);

            if (null == _pipe)
            {
                throw new Exception("Can't open TDDL connection");
            }

            // Open returns a TDDL status code; anything other than the two accepted values goes to
            // the final else branch and throws with the code cast to the TDDL error enum.
            uint rc = _pipe.Open();
            // Besides TDDL_E_SUCCESS, the return value 0x1081 is also accepted as an opened pipe.
            if (TDDL_ERROR.TDDL_E_SUCCESS == rc || 0x1081 == rc)
            {
                _tpmAdmin = TpmAdmin.GetInstance();
                _tpmSession = TpmSession.GetInstance();
                _tpmReporting = TpmReporting.GetInstance();
                _tpmStorage = TpmStorage.GetInstance();
                _tpmCrypto = TpmCrypto.GetInstance();

                // _before marks the start of TPM initialization; InitInternalMembers later
                // overwrites it.
                _before = DateTime.Now;
                if (_tpmConfig.ConfAdmin.PkTpm)
                {
                    AddColoredMessage("Initialize the PK-TPM (Startup + SelfTest)", MessageColor.Blue, Message.Severity.Informational);
                }
                else
                {
                    AddColoredMessage("Initialize the TPM (Startup + SelfTest)", MessageColor.Blue, Message.Severity.Informational);
                }

                // TPMInit is tried twice at most: a first exception triggers one retry, and an
                // exception from the retry leaves the constructor.
                try
                {
                    _status = _tpmAdmin.TPMInit();
                }
                catch (Exception ex)
                {
                    // Only a self-test failure, detected by the exception text, restarts the
                    // platform first (with VM snapshot support off); other exceptions go straight
                    // to the retry.
                    if (ex.Message.Contains("FAILEDSELFTEST"))
                    {
                        bool vmSnapshotSupport = false;
                        TpmGeneral.RestartPlatform(vmSnapshotSupport);
                    }
                    _status = _tpmAdmin.TPMInit();
                }

                AddColoredMessage("Retrieve TPM version", MessageColor.Blue, Message.Severity.Informational);
                // The version is read before the status check, so it is logged even when TPMInit
                // did not return success and the constructor is about to throw.
                _tpmAdmin.GetTPMVersionInfo(out _tpmVersion);
                AddMessage("TPM version:" + Common.NEW_LINE + _tpmVersion.ToString(), Message.Severity.Informational);
                // A PK-TPM stops here: no capabilities, flags, S state, cleanup or transport, and
                // Dispose likewise returns early for it.
                if (_tpmConfig.ConfAdmin.PkTpm)
                {
                    return;
                }
                
                // _tpmCapability is only fetched on success; the long capability log below depends
                // on it being non-null.
                if (_status == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _tpmCapability = TpmCapability.GetInstance();
                }
                else
                {
                    AddMessage("Failed to Init TPM ,returncode = " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    throw new Exception("Failed to Init TPM ,returncode = " + Common.ReturnCodeOutput(_status));
                }

                // MinCounterIncTime is scaled by 100 to report milliseconds, the same factor used
                // for _ctrSleepTime.
                AddMessage("Maximun number of Session (Authorization and Transport) supported: " + _tpmCapability.MaxSess + Common.NEW_LINE +
                           "Maximun number of Authorization Session supported: " + _tpmCapability.MaxAuthsess + Common.NEW_LINE +
                           "Maximun number of Transport supported: " + _tpmCapability.MaxTransess + Common.NEW_LINE +
                           "Maximun number of Concurrent Context supported: " + _tpmCapability.MaxConcurrentContexts + Common.NEW_LINE +
                           "Maximun number of DAA session supported: " + _tpmCapability.MaxDAAsess + Common.NEW_LINE +                           
                           "Maximun number of Family Rows supported: " + _tpmCapability.MaxFamilyRows + Common.NEW_LINE +
                           "Maximun number of Delegation Rows supported: " + _tpmCapability.MaxDelegateRows + Common.NEW_LINE +
                           "maximum number of NV space that can be allocated: " + _tpmCapability.MaxNv + " bytes" + Common.NEW_LINE +
                           "Maximun number of Loaded 2048 bits RSA Keys supported: " + _tpmCapability.MaxKeys + Common.NEW_LINE +
                           "Maximun number of Counter supported: " + _tpmCapability.MaxCounters + Common.NEW_LINE +
                           "Minimum amount of time between invocation of TPM_IncrementCounter: " + _tpmCapability.MinCounterIncTime * 100 + " ms" + Common.NEW_LINE +
                           "Maximum Buffer size supported: " + _tpmCapability.MaxBufferSize + " bytes" + Common.NEW_LINE +
                           "PCR number supported: " + _tpmCapability.PCRNum + Common.NEW_LINE +
                           "AES support for OSAP/DSAP: " + _tpmCapability.AesOsapSupport + Common.NEW_LINE +
                           "AES support for Transport: " + _tpmCapability.AesTransportSupport + Common.NEW_LINE +
                           "DAA Interupt: " + _tpmCapability.DAAInterrupt + Common.NEW_LINE +
                           "Startup Effects: " + Common.StartupEffectsOutput(_tpmCapability.StartupEffect), Message.Severity.Informational);
                
                AddColoredMessage("Retrieve TPM_PERMANENT_FLAGS and TPM_STCLEAR_FLAGS from the TPM", MessageColor.Blue, Message.Severity.Informational);
                // A failed read only logs a warning and leaves whatever the out parameter produced
                // in _prFlags; later checks still read it.
                _status = _tpmAdmin.GetTPM_PERMANENT_FLAGS(out _prFlags);
                if (_status == 0)
                {
                    AddMessage(_prFlags.ToString(), Message.Severity.Informational);
                }
                else
                {
                    AddMessage("Could not read TPM_PERMANENT_FLAGS from iTPM", Message.Severity.Warning);
                }
                
                _status = _tpmAdmin.GetTPM_STCLEAR_FLAGS(out _stFlags);
                if (_status == 0)
                {
                    AddMessage(_stFlags.ToString(), Message.Severity.Informational);
                }
                else
                {
                    AddMessage("Could not read TPM_STCLEAR_FLAGS from iTPM", Message.Severity.Warning);
                }
                
                AddColoredMessage("TPM Current State: " + _tpmAdmin.TpmState(false), MessageColor.Cyan, Message.Severity.Informational);
                // The EK-deletion path runs only when all four hold: CEKPUsed is set, EK
                // revocation is disabled, the vendor ID matches the constant, and the TPM is
                // reached remotely.
                if(_prFlags.CEKPUsed == 1 &&
                   _prFlags.EnableRevokeEK == 0 &&
                   TpmGeneral.compareByteArrays(_tpmVersion.TpmVendorID, TPM_CONSTANT.TPM_VENDOR_ID_INTC) &&
                   _tpmConfig.ConfGeneral.ConfigRemote.IsRemote)
                {
                    // Tries deletion methods in order: hardware physical presence, then software
                    // physical presence if not locked, then reburning flash if APS is configured;
                    // otherwise the test continues with the unrevocable EK.
                    if (_tpmAdmin.GetPhysicalPresenceHWEnableState)
                    {
                        AddMessage("TPM has an unrevocable EK; Delete EK using vendor ordinal with HW Physical Presence", Message.Severity.Informational);
                        _tpmReporting.DeleteEK();
                    }
                    else if (0 == _stFlags.PhysicalPresenceLock)
                    {
                        AddMessage("TPM has an unrevocable EK; Delete EK using vendor ordinal with SW Physical Presence", Message.Severity.Informational);
                        // Software physical presence needs the command-enable state set before the
                        // present state can be asserted.
                        _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
                        _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
                        _tpmReporting.DeleteEK();
                    }
                    else if (_tpmConfig.ConfGeneral.ConfigRemote.Aps)
                    {
                        AddMessage("TPM has an unrevocable EK; reverting flash to default", Message.Severity.Informational);
                        TpmGeneral.BurnFlash();
                    }
                    else 
                    {
                        AddColoredMessage("Without APS, a new flash can't be burnt, Test Case will be run with a Non Revokable EK", MessageColor.Yellow, Message.Severity.Informational);
                    }
                }

                // Moves the TPM to the configured S state only if it is not there yet, then
                // re-reads both flag sets because the move changes them and later helpers branch
                // on the cached copies.
                if (!_tpmAdmin.IsTpmInSx(_tpmConfig.ConfAdmin.TpmState))
                {
                    AddColoredMessage("Moving the TPM in S" + _tpmConfig.ConfAdmin.TpmState + " State", MessageColor.Blue, Message.Severity.Informational);

                    // A nonzero result here is fatal; the test cannot run in the wrong state.
                    _status = _tpmAdmin.SetToSx(_tpmConfig.ConfAdmin.TpmState);
                    if (_status != 0)
                    {
                        AddMessage("Can't Set the TPM in S" + _tpmConfig.ConfAdmin.TpmState + "  state", Message.Severity.Error);
                        throw new Exception("Can't Set the TPM in S" + _tpmConfig.ConfAdmin.TpmState + "  state");
                    }
                    _status = _tpmAdmin.GetTPM_PERMANENT_FLAGS(out _prFlags);
                    _status = _tpmAdmin.GetTPM_STCLEAR_FLAGS(out _stFlags);
                    AddMessage("The TPM was moved successfully in S" + _tpmConfig.ConfAdmin.TpmState + "  State", Message.Severity.Informational);
                }
                else
                {
                    AddMessage("The TPM is already in S" + _tpmConfig.ConfAdmin.TpmState + "  State", Message.Severity.Informational);
                }

                AddColoredMessage("Clean the TPM from Sessions, Delegations, Contexts, Transports and Keys", MessageColor.Blue, Message.Severity.Informational);
                // Cleanup runs in every S state, before the S1-only steps below.
                FlushAllResource();
                
                // Outside S1 the constructor ends here, so lock reset, operator, activation, key
                // reads, counters, InitInternalMembers and transport setup are all skipped, and
                // the fields InitInternalMembers sets keep their default values.
                if (false == _tpmAdmin.IsTpmInSx(1))
                {
                    return;
                }
                
                AddColoredMessage("Try to Reset Lock Value", MessageColor.Blue, Message.Severity.Informational);
                // Outcomes: success logs and continues; a running dictionary-attack defense
                // throws; an authorization failure forces a clear and re-enters the S state; any
                // other code is logged and setup continues.
                _status = _tpmAdmin.ResetLockValue();
                if (0 == _status)
                {
                    AddMessage("Reset Lock Value done successfully", Message.Severity.Informational);
                }
                else
                {
                    AddMessage("Can't Reset Lock Value - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Informational);
                    if (_status == (uint)(TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_DEFEND_LOCK_RUNNING))
                    {
                        throw new Exception("Apprently, the Dictionary Attack mechanism is runnning! Please wait enough time and run again your test case or burn a new flash");

                    }
                    if (_status == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL)
                    {
                        AddMessage("Clearing the TPM and moving to S" + _tpmConfig.ConfAdmin.TpmState + " State again", Message.Severity.Informational);
                        // After a forced clear the TPM has left the configured state, so it is
                        // moved there again and the flags are re-read.
                        _status = _tpmAdmin.ForceClear(true);

                        // These two codes mean the clear was refused; setup cannot continue
                        // without manual intervention.
                        if (_status == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_BAD_PRESENCE ||
                            _status == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_CLEAR_DISABLED)
                        {
                            throw new Exception("Can't clear the TPM using TPM_ForceClearPlease clear TPM through BIOS and run again your test case or burn a new flash");
                        }

                        AddColoredMessage("Moving the TPM in S" + _tpmConfig.ConfAdmin.TpmState + " State", MessageColor.Blue, Message.Severity.Informational);

                        _status = _tpmAdmin.SetToSx(_tpmConfig.ConfAdmin.TpmState);
                        if (_status != 0)
                        {
                            AddMessage("Can't Set the TPM in S" + _tpmConfig.ConfAdmin.TpmState + "  state", Message.Severity.Error);
                            throw new Exception("Can't Set the TPM in S" + _tpmConfig.ConfAdmin.TpmState + "  state");
                        }
                        _status = _tpmAdmin.GetTPM_PERMANENT_FLAGS(out _prFlags);
                        _status = _tpmAdmin.GetTPM_STCLEAR_FLAGS(out _stFlags);
                        AddMessage("The TPM was moved successfully in S" + _tpmConfig.ConfAdmin.TpmState + "  State", Message.Severity.Informational);
                    }
                }

                AddColoredMessage("Try to add an operator to the TPM", MessageColor.Blue, Message.Severity.Informational);
                // Both physical presence helpers read the flags refreshed above and return early
                // with a message when presence is locked and hardware presence is not enabled.
                TryToAddOperator();

                AddColoredMessage("Try to restore Deactivated permanent flag to FALSE", MessageColor.Blue, Message.Severity.Informational);
                TryPhysicalSetActivated();

                // The locality is changed only when the configuration enables Test and asks for a
                // locality other than 1.
                if (_tpmConfig.ConfGeneral.Test && _tpmConfig.ConfReporting.Locality != 1)
                {
                    TpmGeneral.SetLocality(_tpmConfig.ConfReporting.Locality);
                }

                AddColoredMessage("Get the current ticks count of the TPM.", MessageColor.Blue, Message.Severity.Informational);
                // Failures of the ticks, EK and SRK reads below are logged as errors but do not
                // stop setup.
                _status = _tpmCrypto.GetTicks(out TPM_CURRENT_TICKS _tick);
                if (0 == _status)
                {
                    AddMessage("Current Ticks reported by the TPM is: " + Common.NEW_LINE + _tick.ToString(), Message.Severity.Informational);
                }
                else
                {
                    AddMessage("Can't get the current TPM ticks - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                }
                AddColoredMessage("Read SRK and EK Internal Public Key", MessageColor.Blue, Message.Severity.Informational);
                _status = _tpmReporting.OwnerReadInternalEKPub(out TPM_PUBKEY _ek);
                if (_status == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    AddMessage("EK Internal Public Key is: " + Common.NEW_LINE + _ek.ToString(), Message.Severity.Informational);
                }
                else
                {
                    AddMessage("Can't read EK Internal Public Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                }
                _status = _tpmReporting.OwnerReadInternalSRKPub(out TPM_PUBKEY _srk);
                if (_status == 0)
                {
                    AddMessage("SRK Internal Public Key is: " + Common.NEW_LINE + _srk.ToString(), Message.Severity.Informational);
                }
                else
                {
                    AddMessage("Can't read SRK Internal Public Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                }
                // Formats the 24 PCR digests held in the configuration, not values read from the
                // TPM; PcrValues must hold at least 24 entries.
                string PCRstring = string.Empty;
                for (int i = 0; i < 24; i++)
                {
                    PCRstring += "PCR #" + i + " = " + HexEncoding.ToString(_tpmConfig.ConfReporting.PcrValues[i].Digest) + Common.NEW_LINE;
                }
                AddMessage(PCRstring, Message.Severity.Informational);
                
                AddColoredMessage("Check status of Monotonic Counters", MessageColor.Blue, Message.Severity.Informational);
                // SyncUpCounters runs before InitInternalMembers, and InitInternalMembers runs
                // before SetupTransportSession so that its reset of SendOrdinalsOverTransport to
                // false is then overridden when a transport session is opened.
                SyncUpCounters();
                InitInternalMembers();
                if (_tpmConfig.ConfSession.Transport)
                {
                    AddColoredMessage("test case was requested to be run inside a transport session", MessageColor.Blue, Message.Severity.Informational);
                    // A failed transport setup is only logged; the test then runs without the
                    // transport flags set.
                    _status = SetupTransportSession();
                    if (_status == 0)
                    {
                        AddMessage("Transport session correctly setup", Message.Severity.Informational);
                    }
                    else
                    {
                        AddMessage("can't setup transport session", Message.Severity.Error);
                    }
                }

                // Sessions are flushed last so that no authorization sessions from setup are left
                // open when Execute starts.
                _tpmSession.FlushAllTpmSessions();
            }
            else
            {
                throw new Exception("Pipe: Tddli_Open failed with " + (TDDL_ERROR._TDDL_ERROR)rc);
            }
        }
        #endregion
        #region Helpers

        /// <summary>
        /// Clears TPM state in a fixed order: contexts, sessions and transports first, families
        /// only when IsTpmInSx(1, true) holds, then keys, DAA sessions and NV spaces.
        /// </summary>
        public void FlushAllResource()
        {
            _tpmSession.FlushAllTpmContexts();
            _tpmSession.FlushAllTpmSessions();
            _tpmSession.FlushAllTpmTransports();
            if (_tpmAdmin.IsTpmInSx(1, true))
            {
                _tpmSession.FlushAllTpmFamilies(true);
            }

            _tpmStorage.FlushAllTpmKeys(true);
            _tpmReporting.DAA.FlushDAASessions();
            _tpmStorage.ClearAllNvSpace();
        }

        public void RestoreDefaultAuthData()
        {
            // The owner pointer is set unless the vendor flag in ConfGeneral is on.
            if (false == _tpmConfig.ConfGeneral.Infineon)
            {
                _tpmSession.SetOwnerPointer();
            }

            // Default secrets are the SHA-1 digests of the library constants, the same derivation
            // TryToAddOperator uses for the operator value.
            byte[] ownerAuthData = TpmCrypto.CreateSHA1(TpmUtils.OWNER_AUTHDATA);
            byte[] srkAuthData = TpmCrypto.CreateSHA1(TpmUtils.SRK_AUTHDATA);
            byte[] opAuthData = TpmCrypto.CreateSHA1(TpmUtils.OPERATOR_AUTHDATA);

            // SRK authorization is restored before owner authorization; each failure is only
            // logged and the next step still runs.
            _status = _tpmSession.ChangeSrkAuthData(ref srkAuthData, true);

            if (0 == _status)
            {
                AddMessage("SRK AuthData correctly restored to initial value", Message.Severity.Informational);
            }
            else
            {
                AddMessage("SRK AuthData can't be restored to initial value", Message.Severity.Error);
            }

            _status = _tpmSession.ChangeOwnerAuthData(ref ownerAuthData, true);

            if (0 == _status)
            {
                AddMessage("Owner AuthData correctly restored to initial value", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Owner AuthData can't be restored to initial value", Message.Severity.Error);
            }
            // The operator restore is skipped when no operator exists or physical presence is
            // locked, judged from the cached flags.
            if (0 == _prFlags.Operator)
            {
                AddMessage("No Operator was installed, no need to restore default AuthData", Message.Severity.Informational);
                return;
            }
            if (1 == _stFlags.PhysicalPresenceLock)
            {
                AddMessage("Physical Presence is locked - Can't restore Operator AuthData", Message.Severity.Informational);
                return;
            }
            // Command-enable and present are asserted only when the cached flags show them off;
            // their results are not checked before SetOperatorAuth.
            if (0 == _prFlags.PhysicalPresenceCMDEnable)
            {
                _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            }
            if (0 == _stFlags.PhysicalPresence)
            {
                _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
            }
            _status = _tpmAdmin.SetOperatorAuth(opAuthData);
            if (0 == _status)
            {
                AddMessage("Operator AuthData correctly restored to initial value", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Operator AuthData can't be restored to initial value", Message.Severity.Error);
            }
        }

        /// <summary>
        /// Chooses a pipe in priority order: remote (needs IsRemote, a non-empty address and a
        /// nonzero port), then Vista, then local back-compat or direct driver.
        /// </summary>
        public static TpmPipe GetPipeByConfig(TpmConfig config)
        {
            if (config.ConfGeneral.ConfigRemote.IsRemote &&
                config.ConfGeneral.ConfigRemote.IpAddress != null &&
                config.ConfGeneral.ConfigRemote.IpAddress != string.Empty &&
                config.ConfGeneral.ConfigRemote.ListenPort != 0)
            {
                // The remote endpoint is passed as a two-element array of address and port text,
                // for example {"host", "2321"}.
                string[] remote = { config.ConfGeneral.ConfigRemote.IpAddress, config.ConfGeneral.ConfigRemote.ListenPort.ToString() };
                // Back-compat remote access goes over TCP through a DLL on the remote machine;
                // other driver interfaces use a direct pipe.
                if (config.ConfGeneral.DriverInterface == DriverDirect.DRIVER_INTERFACE.BackCompat)
                {
                    return TpmPipe.GetPipe(TpmPipe._PIPETYPE.TCP, config.ConfGeneral.ConfigRemote.DllPathOnRemoteMachine, config.ConfGeneral.ConfigRemote.Timeout, remote);
                }
                else
                {
                    return TpmPipe.GetDirectPipe(config.ConfGeneral.DriverInterface, remote);
                }
            }
            if (config.ConfGeneral.Vista)
            {
                return TpmPipe.GetPipe(TpmPipe._PIPETYPE.VISTA, config.ConfGeneral.DllPath, config.ConfGeneral.ConfigRemote.Timeout);
            }
            if (config.ConfGeneral.DriverInterface == DriverDirect.DRIVER_INTERFACE.BackCompat)
            {
                return TpmPipe.GetPipe(TpmPipe._PIPETYPE.BACKCOMPAT, config.ConfGeneral.DllPath, config.ConfGeneral.ConfigRemote.Timeout);
            }
            else
            {
                // A local direct pipe gets null instead of an endpoint array.
                return TpmPipe.GetDirectPipe(config.ConfGeneral.DriverInterface, null);
            }
        }

        /// <summary>
        /// Creates a wrapped key sealed to one PCR and loads it; returns 0 on success and 1 on
        /// failure, with keyHandle left at UInt32.MaxValue when loading did not happen.
        /// </summary>
        protected UInt32 CreateAndLoadKeyBoundedToPCR(TPM_KEY key, int pcrnum, out UInt32 keyHandle)
        {
            keyHandle = UInt32.MaxValue;
            // The selection mask is a single bit, 1 << pcrnum (PCR 17 gives 0x20000); PCRs 0 to 15
            // use a selection built with false and higher ones with true.
            if (pcrnum < 16)
            {
                key.PcrInfo = TpmReporting.GetPcrInfo(new TPM_PCR_SELECTION(1 << pcrnum, false));
            }
            else
            {
                key.PcrInfo = TpmReporting.GetPcrInfo(new TPM_PCR_SELECTION(1 << pcrnum, true));
            }

            // CreateWrapKey works on the passed key object, which already carries the PCR info set
            // above.
            _status = _tpmStorage.CreateWrapKey(key);
            if (0 == _status)
            {
                AddColoredMessage("TPM_KEY created successfully bounded to PCR #" + pcrnum + " with a size of " + key.KeyLength + " bits", MessageColor.Blue, Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to create a TPM_KEY  bounded to PCR #" + pcrnum + " - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return 1;
            }
            // OSAP or OIAP loading is picked at random, so repeated runs exercise both
            // authorization paths.
            if (TpmGeneral.GenerateRandomBoolean())
            {
                keyHandle = _tpmStorage.LoadKeyUsingOSAP(key);
            }
            else
            {
                keyHandle = _tpmStorage.LoadKeyUsingOIAP(key);
            }
            // Load methods report failure as UInt32.MaxValue, and the detailed code comes from
            // _tpmStorage.Status rather than _status.
            if (keyHandle != UInt32.MaxValue)
            {
                AddMessage("TPM_KEY loaded successfully", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to load TPM_KEY - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return 1;
            }

            return 0;

        }

        /// <summary>
        /// TPM_KEY12 version of the PCR-bound helper: it always builds a selection with true and
        /// adds a locality-at-release mask to the long PCR info.
        /// </summary>
        protected UInt32 CreateAndLoadKey12BoundedToPCR(TPM_KEY12 key12, int pcrnum, byte localityAtRelease, out UInt32 key12Handle)
        {
            key12Handle = UInt32.MaxValue;

            key12.PcrInfo = TpmReporting.GetPcrInfoLong(new TPM_PCR_SELECTION(1 << pcrnum, true), localityAtRelease);

            _status = _tpmStorage.CreateWrapKey(key12);
            if (0 == _status)
            {
                AddColoredMessage("TPM_KEY12 created successfully bounded to PCR #" + pcrnum + " with a locality at release of " + Common.ValueOutput(localityAtRelease) + " and a size of " + key12.KeyLength + " bits", MessageColor.Blue, Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to create a TPM_KEY12 - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return 1;
            }
            if (TpmGeneral.GenerateRandomBoolean())
            {
                key12Handle = _tpmStorage.LoadKeyUsingOSAP(key12);
            }
            else
            {
                key12Handle = _tpmStorage.LoadKeyUsingOIAP(key12);
            }
            if (key12Handle != UInt32.MaxValue)
            {
                AddMessage("TPM_KEY12 loaded successfully", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to load TPM_KEY12 - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Same create-then-load flow as the PCR variants but without PCR binding; returns 0 or 1
        /// and leaves the handle at UInt32.MaxValue unless loading succeeded.
        /// </summary>
        protected UInt32 CreateAndLoadKey12(TPM_KEY12 key12, out UInt32 key12Handle)
        {
            key12Handle = UInt32.MaxValue;
            _status = _tpmStorage.CreateWrapKey(key12);
            if (0 == _status)
            {
                AddColoredMessage("TPM_KEY12 created successfully with a size of " + key12.KeyLength + " bits", MessageColor.Blue, Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to create a TPM_KEY12 - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return 1;
            }
            if (TpmGeneral.GenerateRandomBoolean())
            {
                key12Handle = _tpmStorage.LoadKeyUsingOSAP(key12);
            }
            else
            {
                key12Handle = _tpmStorage.LoadKeyUsingOIAP(key12);
            }
            if (key12Handle != UInt32.MaxValue)
            {
                AddMessage("TPM_KEY12 loaded successfully", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to load TPM_KEY12 - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// TPM_KEY counterpart of CreateAndLoadKey12 with the same return convention and random
        /// OSAP/OIAP choice.
        /// </summary>
        protected UInt32 CreateAndLoadKey(TPM_KEY key, out UInt32 keyHandle)
        {
            keyHandle = UInt32.MaxValue;
            _status = _tpmStorage.CreateWrapKey(key);
            if (0 == _status)
            {
                AddColoredMessage("TPM_KEY created successfully with a size of " + key.KeyLength + " bits", MessageColor.Blue, Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to create a TPM_KEY - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return 1;
            }
            if (TpmGeneral.GenerateRandomBoolean())
            {
                keyHandle = _tpmStorage.LoadKeyUsingOSAP(key);
            }
            else
            {
                keyHandle = _tpmStorage.LoadKeyUsingOIAP(key);
            }
            if (keyHandle != UInt32.MaxValue)
            {
                AddMessage("TPM_KEY loaded successfully", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to load TPM_KEY - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Clears the Deactivated permanent flag when the cached flags show it set; every failure
        /// is a warning, so setup continues with the TPM deactivated.
        /// </summary>
        public void TryPhysicalSetActivated()
        {
            // With hardware presence off and software presence locked, presence cannot be
            // asserted, so nothing is tried.
            if (!_tpmAdmin.GetPhysicalPresenceHWEnableState &&
                 1 == _stFlags.PhysicalPresenceLock)
            {
                AddColoredMessage("Physical Presence is locked - Can't set to FALSE, the Deactivated Permanent flag",MessageColor.Yellow, Message.Severity.Informational);
                return;
            }
            if (1 == _prFlags.Deactivated)
            {
                // Software presence is asserted only when hardware presence is not enabled, and
                // only the states the cached flags show as off are sent.
                if (!_tpmAdmin.GetPhysicalPresenceHWEnableState)
                {
                    if (0 == _prFlags.PhysicalPresenceCMDEnable)
                    {
                        _status = _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
                        if (_status != 0)
                        {
                            AddMessage("Can't Change the Physical Presence : TPM_PHYSICAL_PRESENCE_CMD_ENABLE", Message.Severity.Warning);
                            AddMessage("Can't set to FALSE Deactivated Permanent flag ", Message.Severity.Warning);
                            return;
                        }
                    }
                    if (0 == _stFlags.PhysicalPresence)
                    {
                        _status = _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
                        if (_status != 0)
                        {
                            AddMessage("Can't Change the Physical Presence : TPM_PHYSICAL_PRESENCE_PRESENT", Message.Severity.Warning);
                            AddMessage("Can't set to FALSE Deactivated Permanent flag ", Message.Severity.Warning);
                            return;
                        }
                    }
                }

                AddMessage("Deactivated Permanent flag is set to TRUE, restore it to it's default value (FALSE) in S1 state", Message.Severity.Informational);
                // Passing 0 requests Deactivated = FALSE.
                _status = _tpmAdmin.PhysicalSetDeactivated(0);
                if (_status != 0)
                {
                    AddMessage("Failed to send TPM_PhysicalSetDeactivated (FALSE) - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Warning);
                }
            }
        }

        /// <summary>
        /// Installs the default operator secret when the cached permanent flags show no operator;
        /// physical presence is prepared the same way as in TryPhysicalSetActivated.
        /// </summary>
        public void TryToAddOperator()
        {
            if (!_tpmAdmin.GetPhysicalPresenceHWEnableState &&
                1 == _stFlags.PhysicalPresenceLock)
            {
                AddColoredMessage("Physical Presence is locked - Can't add Operator to the TPM", MessageColor.Yellow, Message.Severity.Informational);
                return;
            }

            if (0 == _prFlags.Operator)
            {
                if (!_tpmAdmin.GetPhysicalPresenceHWEnableState)
                {
                    if (0 == _prFlags.PhysicalPresenceCMDEnable)
                    {
                        _status = _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
                        if (_status != 0)
                        {
                            AddMessage("Can't Change the Physical Presence : TPM_PHYSICAL_PRESENCE_CMD_ENABLE", Message.Severity.Warning);
                            AddMessage("Can't Add an Operator AuthData", Message.Severity.Warning);
                            return;
                        }
                    }
                    if (0 == _stFlags.PhysicalPresence)
                    {
                        _status = _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
                        if (_status != 0)
                        {
                            AddMessage("Can't Change the Physical Presence : TPM_PHYSICAL_PRESENCE_PRESENT", Message.Severity.Warning);
                            AddMessage("Can't Add an Operator AuthData", Message.Severity.Warning);
                            return;
                        }
                    }
                }

                // The operator secret is the SHA-1 of the OPERATOR_AUTHDATA constant;
                // RestoreDefaultAuthData later resets it to the same digest.
                byte[] opAuthData = TpmCrypto.CreateSHA1(TpmUtils.OPERATOR_AUTHDATA);
                _status = _tpmAdmin.SetOperatorAuth(opAuthData);
                if (_status != 0)
                {
                    AddMessage("Can't Set the TPM Operator AuthData", Message.Severity.Error);
                    return;
                }

                AddMessage("Operator AuthData set successfully", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Operator AuthData is already set", Message.Severity.Informational);
            }
        }

        /// <summary>
        /// Opens a transport session under the SRK and switches the session layer so later ordinals
        /// go through it; returns 0 on success and 1 on failure, with _transHandle set by the call.
        /// </summary>
        protected UInt32 SetupTransportSession()
        {
            AddMessage("Create a new transport session with attributes: " + Common.TransportAttributesOutput(_tpmConfig.ConfSession.TransportAttributes), Message.Severity.Informational);

            TPM_TRANSPORT_PUBLIC transPublic = new TPM_TRANSPORT_PUBLIC();
            transPublic.TransAttributes = _tpmConfig.ConfSession.TransportAttributes;

            // AES is used when the TPM reports transport AES support, otherwise MGF1; the
            // encryption scheme is symmetric counter mode either way.
            if (_tpmCapability.AesTransportSupport)
            {
                transPublic.AlgId = (uint)TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_AES;
            }
            else
            {
                transPublic.AlgId = (uint)TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_MGF1;
            }
            transPublic.EncSchem = (UInt16)TPM_ENC_SCHEME._TPM_ENC_SCHEME.TPM_ES_SYM_CTR;

            //generate nonce odd
            byte[] nonceOdd = new byte[20];
            // The 20-byte odd nonce comes from the session object's random generator.
            _tpmSession.Rng.NextBytes(nonceOdd);

            UInt32 validTime;
            TPM_CURRENT_TICKS ctick;

            _status = _tpmSession.EstablishTransport((UInt32)TPM_CONSTANT.TPM_KH_SRK, transPublic, nonceOdd, out _transHandle, out validTime, out ctick);
            if (_status == (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
            {
                AddMessage("New transport session created successfully - Handle #" + Common.ValueOutput(_transHandle), Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to create a new transport session - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return 1;
            }
            //enforce operation in transport session
            _tpmSession.ForceTransportUse = true;
            _tpmSession.ContinueTransport = (byte)TRANSPORT_CONTINUE_SESSION_USAGE._TRANSPORT_CONTINUE_SESSION_USAGE.TRANSPORT_CONTINUE_SESSION_USAGE_STAY_OPEN;

            TpmBasic.SendOrdinalsOverTransport = true; // enforce ordinal execution within transport session unless ordinal is specified as "Not executable in transport session"
            return 0;
        }
        /// <summary>
        /// Ends a logged transport session with a signed release; it creates a fresh 512-bit
        /// signing key for the signature and throws if the returned signature does not verify.
        /// </summary>
        protected void TerminateTransportLog()
        {
            AddMessage("Create a new signing key for Releasing the Transport Session",Message.Severity.Informational);

            byte[] signature;
            bool sigValid;
            UInt32 key12Handle = UInt32.MaxValue;

            TPM_KEY12 key12 = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING);
            key12.KeyLength = 512;

            // The signing key stays loaded here; Dispose calls FlushAllResource afterwards, which
            // flushes keys.
            _status = CreateAndLoadKey12(key12, out key12Handle);
            if (_status != 0)
            {
                AddMessage("Failed to create or load the signing key", Message.Severity.Error);
                return;
            }

            UInt32 currentTransportCount;
            TPM_CURRENT_TICKS currentTransportTicks;

            _status = _tpmSession.ReleaseTransportSigned(key12Handle, _transHandle, out currentTransportCount, out currentTransportTicks, out signature,out sigValid);
            if (_status == (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
            {
                AddMessage("TPM_ReleaseTransportSigned sent successfully", Message.Severity.Informational);
            }
            else
            {
                AddMessage("Failed to send TPM_ReleaseTransportSigned - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error); 
                // A failed release is logged and returns without checking sigValid.
                return;
            }
            if (!sigValid)
            {
                throw new Exception("Verification of the Signature failed!");
            }
        }

        /// <summary>
        /// Reconciles counters on the TPM with the configured CounterStore: known handles are read,
        /// unknown ones are released, then the store is updated with the loaded handle list.
        /// </summary>
        private void SyncUpCounters()
        {
            AddMessage("Read value of all existing counters", Message.Severity.Informational);
            TPM_KEY_HANDLE_LIST handles = _tpmAdmin.GetLoadedCounters;
            // With no counters loaded, the internal counter bookkeeping is cleared instead.
            if (handles.Loaded == 0)
            {
                AddMessage("No counters exist in the TPM", Message.Severity.Informational);
                _tpmCrypto.ClearInternalCounters();
            }
            else
            {
                AddMessage(handles.Loaded + " counters exist in the TPM", Message.Severity.Informational);
                TPM_COUNTER_VALUE counterValue;
                foreach (UInt32 handle in handles.Handle)
                {
                    if (_tpmConfig.ConfCrypto.CounterStore.ContainsKey(handle))
                    {
                        _tpmCrypto.ReadCounter(handle, out counterValue);
                    }
                    else
                    {
                        _tpmCrypto.ReleaseCounterOwner(handle);
                    }
                }
                _tpmCrypto.UpdateCounterStore(handles.Handle);
            }

            // GetCounterID is read twice; UInt32.MaxValue means no active counter, and any
            // exception falls back to counter 0 with a warning.
            try
            {
                if (uint.MaxValue == _tpmAdmin.GetCounterID)
                {
                    AddMessage("No Active Counter in the TPM", Message.Severity.Informational);
                }
                else
                {
                    _countID = _tpmAdmin.GetCounterID;
                    AddMessage("Active Counter in the TPM is Counter #" + Common.ValueOutput(_countID), Message.Severity.Informational);
                }
            }
            catch
            {
                AddMessage("Failed to get active counter ID from TPM, defaulting to 0", Message.Severity.Warning);
                _countID = 0;
            }
        }

        /// <summary>
        /// Dumps locality-0 interface registers; skipped for remote TPMs, where the registers are
        /// not read.
        /// </summary>
        private void LogHimRegisters()
        {
            if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote)
            {
                return;
            }

            LocalityRegisters registers = LocalityRegisters.GetInstance(TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_0);
            // The locality is activated before the registers are read.
            TpmHimUtils.ActivateLocality(registers);
            registers.ReadRegisters();
            AddColoredMessage("TPM HIM Registers (Locality0):", MessageColor.Red, Message.Severity.Informational);
            AddMessage(registers.ToString(), Message.Severity.Informational);
        }
        /// <summary>
        /// Resets per-test state: the clear-disable flags on, transport routing off, every handle
        /// to UInt32.MaxValue and fresh counter data.
        /// </summary>
        private void InitInternalMembers()
        {
            TpmBasic.CallDisableForceClear = true;
            TpmBasic.CallDisableOwnerClear = true;
            TpmBasic.SendOrdinalsOverTransport = false;
            _signingKeyHandle = UInt32.MaxValue;
            _keyHandle12 = UInt32.MaxValue;
            _keyHandle = UInt32.MaxValue;
            _transHandle = UInt32.MaxValue;

            _countID = UInt32.MaxValue;
            _count = null;
            _internalCount = new TPM_COUNTER_VALUE();
            // New random counter authorization is generated on every test construction.
            _counterAuthData = new byte[20];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create())
            {
                r.GetBytes(_counterAuthData);
            }

            _counterLabel = System.Text.Encoding.ASCII.GetBytes("CTR0");
            _after = DateTime.Now;
            _before = DateTime.Now;
            // Reads _tpmCapability, so it must run only after capabilities were fetched.
            _ctrSleepTime = (Int32)_tpmCapability.MinCounterIncTime * 100;
        }
        #endregion
        /// <summary>
        /// Teardown mirrors setup: PK-TPMs return at once, S1 TPMs end the transport session and
        /// restore default authorization, and every other non-PK TPM still gets a full resource
        /// flush and an empty key list.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_tpmConfig.ConfAdmin.PkTpm)
                {
                    return;
                }
                if(_tpmConfig.ConfHim.LogHimRegisters)
                {
                    LogHimRegisters();
                }
                // Transport handling and auth restore need the TPM to satisfy IsTpmInSx(1, true).
                if (_tpmAdmin.IsTpmInSx(1, true))
                {
                    // A signed release happens only if transport was requested, the session is
                    // still open (checked with the exclusive attribute from the configuration) and
                    // the LOG attribute is set.
                    if(_tpmConfig.ConfSession.Transport &&
                       _tpmSession.IsTpmTransportSessionOpen(_transHandle, Convert.ToBoolean(_tpmConfig.ConfSession.TransportAttributes & (UInt32)TPM_TRANSPORT_ATTRIBUTES._TPM_TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_EXCLUSIVE)) &&
                       Convert.ToBoolean(_tpmConfig.ConfSession.TransportAttributes & (UInt32)TPM_TRANSPORT_ATTRIBUTES._TPM_TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_LOG))
                    {
                        TerminateTransportLog();
                    }
                    else
                    {
                        //disable implicit ordinal executions within transport sessions to prevent execution of restore default srk auth ordinal within an open transport session
                        _tpmSession.ForceTransportUse = false;
                        _tpmSession.ContinueTransport = (byte)TRANSPORT_CONTINUE_SESSION_USAGE._TRANSPORT_CONTINUE_SESSION_USAGE.TRANSPORT_CONTINUE_SESSION_USAGE_CLOSE;
                        TpmBasic.SendOrdinalsOverTransport = false;
                    }

                    // Runs after the transport branch so the SRK and owner changes are not sent
                    // inside an open transport session when the else branch disabled transport
                    // use.
                    RestoreDefaultAuthData();
                }

                // Flushing runs after the auth restore, and clearing KeyList keeps the storage
                // object's list in step with the now-empty TPM.
                FlushAllResource();
                _tpmStorage.KeyList.Clear();
            }
        }

        #region Abstract Methods

        /// <summary>
        /// Subclasses put the test body here; it runs after the constructor has prepared the TPM
        /// and before Dispose tears it down.
        /// </summary>
        public abstract override void Execute();

        #endregion
    }
}
