using System.Collections.Generic;
using TPMConfig;
using TPMConfig.TpmStorage;
using TpmOrdinals;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using TpmUtils.Session;
using Utils;
using static Utils.Message;

namespace TpmUtils
{
    public partial class TpmSession : TpmUtils
    {

        #region Session Handles

        public void FlushAllSessionsOnStartup()
        {
            if (ActiveSessionList == null)
                return;

            // The loop walks a snapshot copy because UpdateSessionStore changes the session store
            // and its lists. Changing the live list inside a foreach over it would end the
            // enumeration with InvalidOperationException.
            List<uint> temp = new List<uint>();
            foreach (uint session in ActiveSessionList)
            {
                temp.Add(session);
            }
            foreach (uint current in temp)
            {
                // remove the session from the local session store
                UpdateSessionStore(current);
            }
        }

        public void FlushAllContextsOnStartupStClear()
        {
            // This clears only the local context bookkeeping. No command is sent to the TPM, so
            // contexts saved earlier can no longer be matched to their session data on load.
            _contextStore.Clear();
        }

        public void FlushAllTransportsOnStartup()
        {
            // The null check reads the ActiveTransportSessionList property, but the copy loop
            // reads the _activeTransportSessionList field.
            if (ActiveTransportSessionList == null)
                return;

            // The loop walks a snapshot for the same reason as the session flush:
            // UpdateTransportStore edits the live transport list, so it cannot be enumerated
            // directly.
            List<uint> temp = new List<uint>();
            foreach (uint s in _activeTransportSessionList)
            {
                temp.Add(s);
            }

            foreach (uint current in temp)
            {
                UpdateTransportStore(current);
            }
        }


        // This function flushes a resource specified as a session, key or context
        public uint FlushSession(uint resourceHandle)
        {
            // Whatever handle is passed, the request always names TPM_RT_AUTH, so only
            // authorization session handles are flushed here, even though the comment above
            // mentions keys and contexts.
            TPM_FlushSpecificReq req = new TPM_FlushSpecificReq();
            TPM_FlushSpecificResp resp = new TPM_FlushSpecificResp();
            req.ResourceType = (uint)eTpmUtilsResourceType.TPM_RT_AUTH; // Flushes only saved session handles
            req.Handle = resourceHandle;

            TpmGeneral.SendTpmOrdinal(req, resp);

            if (resp.ReturnCode == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                UpdateSessionStore(resourceHandle);
            }

            // This check runs whatever the return code was, so it also logs an error when the
            // flush failed and the session stayed open.
            if (IsTpmSessionOpen(resourceHandle))
            {
                _logger.LogMessage("Session handle#" + Common.ValueOutput(resourceHandle) + " is still open!", Severity.Error);

            }

            return resp.ReturnCode;
        }

        #endregion

        #region Context support


        /// <summary>
        /// This command extracts state, saves to external memory, and if required, frees slots associated with a resource
        /// </summary>
        /// <param name="resourceType">Type of resource in use : Key, Authorization, Transport Session or Intermixb
        /// <param name="resourceHandle"> Handle of the resource in the specified type
        /// <param name="contextBlob">the saved public data associated with the resource</param>
        /// <param name="contextSize">size of the saved private data associated with the resource</param>
        /// <param name="transportHandle"> (Optional) Handle of transport session.</param>
        /// <returns></returns>

        public uint SaveContext(uint resourceType, uint resourceHandle, out TPM_CONTEXT_BLOB contextBlob, out uint contextSize, params uint[] transportHandle)
        {

            // The known resource types go to wrappers that also update the local stores. Any other
            // type goes straight to TPM_SaveContext in the default branch, and no local store is
            // touched.
            switch (resourceType)
            {
                case (uint)eTpmUtilsResourceType.TPM_RT_KEY:
                    return SaveKeyContext(resourceHandle, out contextBlob, out contextSize, transportHandle);
                case (uint)eTpmUtilsResourceType.TPM_RT_AUTH:
                    return SaveAuthContext(resourceHandle, out contextBlob, out contextSize, transportHandle);
                case (uint)eTpmUtilsResourceType.TPM_RT_TRANS:
                    return SaveTransportContext(resourceHandle, out contextBlob, out contextSize, transportHandle);
                case (uint)eTpmUtilsResourceType.TPM_RT_DAA_TPM:
                    return SaveDAAContext(resourceHandle, out contextBlob, out contextSize, transportHandle);
                default:
                    {
                        TPM_SaveContextReq req = new TPM_SaveContextReq();
                        TPM_SaveContextResp resp = new TPM_SaveContextResp();
                        req.ResourceType = resourceType;
                        req.Handle = resourceHandle;

                        // Send the request
                        if (transportHandle.Length == 0)
                        {
                            // Send command over default transport session
                            TpmGeneral.SendTpmOrdinal(req, resp);
                        }
                        else
                        {
                            // executing over transport 
                            uint status;
                            ulong timeTicksElapsed;
                            // The elapsed ticks and status that come back from the transport
                            // execution are thrown away. Only the response return code is passed
                            // to the caller.
                            ExecuteTransport(transportHandle[0], req, resp, out timeTicksElapsed, out status);
                        }

                        contextBlob = resp.ContextBlob;
                        contextSize = resp.ContextSize;

                        return resp.ReturnCode;
                    }
            }
        }


        /// <summary>
        /// This function invokes TPM_SaveContext with resourceType = TPM_RT_KEY
        /// The function saves a loaded key as a key context
        /// The physical space in the TPM used by the key becomes vacant
        /// </summary>
        /// <param name="keyHandle"> handle of the loaded key. This handle becomes invalid after the function is executed successfully</param>
        /// <param name="contextBlob">the blob that represents the key context</param>
        /// <param name="contextSize">the key context size</param>
        /// <param name="transportHandle">optional parameter. If supplied, execution occurs within a transport session</param>
        /// <returns> 0 for success, error code othewise</returns>
        public uint SaveKeyContext(uint keyHandle, out TPM_CONTEXT_BLOB contextBlob, out uint contextSize, params uint[] transportHandle)
        {
            uint status = SaveResourceContext((uint)eTpmUtilsResourceType.TPM_RT_KEY, keyHandle, out contextBlob, out contextSize, transportHandle);

            if (status == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                // The key data is filed under the blob's hash code, and LoadContextOverTransport
                // looks it up with the same expression. The blob handed back for loading must give
                // the same hash code, or that lookup throws KeyNotFoundException. Add throws
                // ArgumentException if two saved blobs give the same hash code.
                _contextKeyStore.Add((contextBlob.GetHashCode()), _tpmStorage.LoadedKeys[keyHandle]);
            }

            return status;
        }

        /// <summary>
        /// This function invokes TPM_SaveContext with resourceType = TPM_RT_AUTH
        /// This command extracts state, saves to external memory, and if required, frees slots associated with OIAP, OSAP and DSAP sessions
        /// </summary>
        /// <param name="sessionHandle">Handle of the resource that saves state</param>
        /// <param name="contextBlob">the saved public data associated with the resource</param>
        /// <param name="contextSize">size of the saved private data associated with the resource</param>
        /// <param name="transportHandle"> (Optional) Handle of transport session.</param>
        /// <returns></returns>
        public uint SaveAuthContext(uint sessionHandle, out TPM_CONTEXT_BLOB contextBlob, out uint contextSize, params uint[] transportHandle)
        {
            bool OIAPsession = false;
            bool OSAPsession = false;
            bool DSAPsession = false;

            ushort sessionType = (ushort)eSessionTypes.TPM_ST_OIAP; // default value
            ContextHandle contextHandle;

            // The session data is captured before the save because UpdateSessionStore removes the
            // handle after a successful save. The indexer throws KeyNotFoundException for a handle
            // this class never opened, and it does so before any command reaches the TPM.
            var tempSessionHandle = _sessionStore[sessionHandle];

            // The session type is worked out before the save, while the handle is still listed in
            // the active OIAP, OSAP or DSAP lists.
            if (IsOIAPSession(sessionHandle))
            {
                OIAPsession = true;
            }
            else if (IsOSAPSession(sessionHandle))
            {
                OSAPsession = true;
            }
            else if (IsDSAPSession(sessionHandle))
            {
                DSAPsession = true;
            }

            uint status = SaveResourceContext((uint)eTpmUtilsResourceType.TPM_RT_AUTH, sessionHandle, out contextBlob, out contextSize, transportHandle);

            // If a session is still open after the save, the method returns TPM_SUCCESS early. In
            // that case the session store keeps the handle and no context entry is recorded.
            if (status == (uint)eTpmResultCode.TPM_SUCCESS)// if the session was closed or time out this will be unsuccessful
            {
                if (OIAPsession)
                {
                    sessionType = (ushort)eSessionTypes.TPM_ST_OIAP;
                    if (IsTpmSessionOpen(sessionHandle))
                    {
                        _logger.LogMessage("OIAP session still open after saving it using TPM_SaveContext. handle = " + sessionHandle, Severity.Error);
                        return status;
                    }

                }
                else if (OSAPsession)
                {
                    sessionType = (ushort)eSessionTypes.TPM_ST_OSAP;
                    if (IsTpmSessionOpen(sessionHandle))
                    {
                        _logger.LogMessage("OSAP session still open after saving it using TPM_SaveContext. handle = " + sessionHandle, Severity.Error);
                        return status;
                    }
                }
                else if (DSAPsession)
                {
                    sessionType = (ushort)eSessionTypes.TPM_ST_DSAP;
                    if (IsTpmSessionOpen(sessionHandle))
                    {
                        _logger.LogMessage("DSAP session still open after saving it using TPM_SaveContext. handle = " + sessionHandle, Severity.Error);
                        return status;
                    }

                }
                else
                {
                    // An unknown type is only a warning. The context is still stored, tagged with
                    // the default OIAP type set above.
                    _logger.LogMessage("The saved session type seems to be invalid type. handle = " + sessionHandle, Severity.Warning);
                }


                // save the session data in the contextHandle structure
                contextHandle = new ContextHandle((uint)eTpmUtilsResourceType.TPM_RT_AUTH, sessionType, tempSessionHandle, contextBlob, contextSize);

                // remove the context slot from the local session store
                // update the local context store
                UpdateSessionStore(sessionHandle);
                // Context entries are keyed by ContextCount, which is how LoadContextOverTransport
                // finds them again. If the same count is added twice, Add throws
                // ArgumentException.
                _contextStore.Add(contextBlob.ContextCount, contextHandle);
            }

            return status;

        }

        /// <summary>
        /// This function invokes TPM_SaveContext with resourceType = TPM_RT_TRANS
        /// </summary>
        /// <param name="transHandle">Handle of the transport session resource</param>
        /// <param name="contextBlob">the saved public data associated with the resource</param>
        /// <param name="contextSize">size of the saved private data associated with the resource</param>
        /// <param name="transportHandle"> (Optional) Handle of transport session.</param>
        /// <returns></returns>
        public uint SaveTransportContext(uint transHandle, out TPM_CONTEXT_BLOB contextBlob, out uint contextSize, params uint[] transportHandle)
        {
            ContextHandle contextHandle;

            uint status = SaveResourceContext((uint)eTpmUtilsResourceType.TPM_RT_TRANS, transHandle, out contextBlob, out contextSize, transportHandle);

            if (status == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                // create the saved transport session struct
                contextHandle = new ContextHandle((uint)eTpmUtilsResourceType.TPM_RT_TRANS, (ushort)eSessionTypes.TPM_ST_TRANSPORT, _transportStore[transHandle], contextBlob, contextSize);

                // closed the transport session on the TPM 
                if (IsTransportSessionOpen(transHandle))
                {
                    _logger.LogMessage("Transport session still open after saving it using TPM_SaveContext. handle = " + transHandle, Severity.Error);
                    return status;
                }

                // removed the session from the local session store
                UpdateTransportStore(transHandle);

                // update the local context store

                _contextStore.Add(contextBlob.ContextCount, contextHandle);
            }

            return status;

        }

        /// <summary>
        /// This function invokes TPM_SaveContext with resourceType = TPM_RT_DAA_TPM
        /// This command extracts state, saves to external memory, and if required, frees slots associated with a resource
        /// </summary>
        /// <param name="daaHandle">Handle of the resource that is associated with TPM_DAA_TPM</param>
        /// <param name="contextBlob">the saved public data associated with the resource</param>
        /// <param name="contextSize">size of the saved private data associated with the resource</param>
        /// <param name="transportHandle"> (Optional) Handle of transport session</param>
        /// <returns> 0 for success, error code otherwise</returns>
        public uint SaveDAAContext(uint daaHandle, out TPM_CONTEXT_BLOB contextBlob, out uint contextSize, params uint[] transportHandle)
        {
            uint status = SaveResourceContext((uint)eTpmUtilsResourceType.TPM_RT_DAA_TPM, daaHandle, out contextBlob, out contextSize, transportHandle);

            if (status == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                // A DAA context is stored with session type 0 and no resource data. Loading it
                // returns before this entry is removed, so it stays in the context store.
                _contextStore.Add(contextBlob.ContextCount, new ContextHandle((uint)eTpmUtilsResourceType.TPM_RT_DAA_TPM, 0, null, contextBlob, contextSize));
            }

            return status;
        }

        /// <summary>
        /// This command restores internal state saved by a previous TPM_SaveContext command. The saved resource can take any position within any of the slot context
        /// </summary>
        /// <param name="contextBlob">opaque data with its internal structures defined in clause 5.20 of TPM main part 2</param>
        /// <param name="contextSize">size of the saved data to load</param>
        /// <param name="resourceHandle"> integer used by the host system to reference the internal resource</param>
        /// <param name="entityHandle"> (Optional) If the context belongs to a key the user gets a chooise over where to place the loaded context: New/Previous key handle. If not supplied, the default behaviour is to load the context into a new handle.
        ///                               If the context doesn't belong to a key this parameter is ignored.</param>
        /// <returns>0 for success, error code otherwise</returns>
        public uint LoadContext(TPM_CONTEXT_BLOB contextBlob, uint contextSize, out uint resourceHandle, bool keepHandle, params uint[] entityHandle)
        {
            // A transport handle of 0 is passed here to the transport variant.
            return LoadContextOverTransport(contextBlob, contextSize, out resourceHandle, 0, keepHandle, entityHandle);
        }

        public uint LoadContext(TPM_CONTEXT_BLOB contextBlob, uint contextSize, out uint resourceHandle, params uint[] entityHandle)
        {
            // By default the handle is not kept, the same as calling with keepHandle false.
            return LoadContext(contextBlob, contextSize, out resourceHandle, false, entityHandle);
        }



        /// <summary>
        /// This command restores internal state saved by a previous TPM_SaveContext command.
        /// The saved resource can take any position within any of the slot context. 
        /// Execution of this command occurs inside the named transport session.
        /// </summary>
        /// <param name="contextBlob">opaque data with its internal structures defined in clause 5.20 of TPM main part 2</param>
        /// <param name="contextSize">size of the saved data to load</param>
        /// <param name="resourceHandle"> integer used by the host system to reference the internal resource</param>
        /// <param name="transportHandle"> Handle of the transport session.</param>
        /// <param name="entityHandle"> (Optional) If the context belongs to a key the user gets a chooise over where to place the loaded context: new/previous key handle. If not supplied, the default behaviour is to load the context into a new handle.
        ///                               If the context doesn't belong to a key this parameter is ignored.</param>
        /// <returns>0 for success, error code otherwise</returns>
        public uint LoadContextOverTransport(TPM_CONTEXT_BLOB contextBlob, uint contextSize, out uint resourceHandle, uint transportHandle, bool keepHandle, params uint[] entityHandle)
        {
            uint status = LoadResourceContext(contextBlob, contextSize, out resourceHandle, transportHandle, keepHandle, entityHandle);

            if (status != (uint)eTpmResultCode.TPM_SUCCESS)
            {
                return status;
            }

            // The blob's Handle is the handle the resource had when it was saved. The TPM may load
            // the resource under a different handle, so both are kept and compared.
            uint oldResourceHandle = contextBlob.Handle;
            uint newResourceHandle = resourceHandle; // may receive a handle different from the old one

            ushort sessionType = (ushort)eSessionTypes.TPM_ST_OIAP; // default value
            if (contextBlob.ResourceType == (uint)eTpmUtilsResourceType.TPM_RT_AUTH)
            {
                // For an auth context, the session type comes from the local record made at save
                // time. This throws KeyNotFoundException if the context was not saved through this
                // class, or if that record was already removed.
                sessionType = _contextStore[contextBlob.ContextCount].SessionType;
            }
            else if (contextBlob.ResourceType == (uint)eTpmUtilsResourceType.TPM_RT_TRANS)
            {
                sessionType = (ushort)eSessionTypes.TPM_ST_TRANSPORT;
            }
            else if (contextBlob.ResourceType == (uint)eTpmUtilsResourceType.TPM_RT_DAA_TPM)
            {
                // DAA contexts skip all local bookkeeping.
                return status; // we don't have to do anything
            }

            // In test mode, an auth or transport context is always registered under the new handle
            // without comparing it to the old one. Add throws ArgumentException if the new handle
            // is already in the store.
            if (_tpmConfig.ConfGeneral.Test == true)
            {
                if (contextBlob.ResourceType == (uint)eTpmUtilsResourceType.TPM_RT_AUTH || contextBlob.ResourceType == (uint)eTpmUtilsResourceType.TPM_RT_TRANS)
                {
                    if (sessionType == (uint)eSessionTypes.TPM_ST_OIAP)
                    {
                        // A new SessionHandle is built from the saved resource rather than reusing
                        // the stored object, so the loaded session and the saved context hold
                        // separate records.
                        _sessionStore.Add(newResourceHandle, new global::TpmUtils.Session.SessionHandle((global::TpmUtils.Session.SessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                        _activeSessionList.Add(newResourceHandle);
                        _activeOIAPSessionList.Add(newResourceHandle);
                    }
                    else if (sessionType == (uint)eSessionTypes.TPM_ST_OSAP)
                    {
                        _sessionStore.Add(newResourceHandle, new global::TpmUtils.Session.SessionHandle((global::TpmUtils.Session.SessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                        _activeSessionList.Add(newResourceHandle);
                        _activeOSAPSessionList.Add(newResourceHandle);
                    }
                    else if (sessionType == (uint)eSessionTypes.TPM_ST_DSAP)
                    {
                        _sessionStore.Add(newResourceHandle, new global::TpmUtils.Session.SessionHandle((global::TpmUtils.Session.SessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                        _activeSessionList.Add(newResourceHandle);
                        _activeDSAPSessionList.Add(newResourceHandle);
                    }
                    else if (sessionType == (uint)eSessionTypes.TPM_ST_TRANSPORT)
                    {
                        _transportStore.Add(newResourceHandle, new TransportSessionHandle((TransportSessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                        _activeTransportSessionList.Add(newResourceHandle);
                    }
                    // The context record is removed after loading, so the same ContextCount cannot
                    // be mapped a second time. A second load of that blob fails at the lookup
                    // above.
                    _contextStore.Remove(contextBlob.ContextCount);
                    return status;
                }
            }

            // update the local session store
            // &&     update the local context store
            if (_sessionStore.ContainsKey(oldResourceHandle))
            {
                if (oldResourceHandle == newResourceHandle)
                {
                    // The else branch adds under contextBlob.Handle, which here equals the new
                    // handle, so either branch leaves one entry for that handle.
                    if (_sessionStore.ContainsKey(newResourceHandle))// it must always be true
                    {
                        _sessionStore[newResourceHandle].Active = 1;
                    }
                    else
                    {
                        _sessionStore.Add(contextBlob.Handle, new global::TpmUtils.Session.SessionHandle((global::TpmUtils.Session.SessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                    }

                    // The OIAP, OSAP and DSAP lists are checked with Contains before adding, so
                    // reloading into the same handle does not create duplicate entries.
                    if (_sessionStore[oldResourceHandle].Type == (uint)eSessionTypes.TPM_ST_OIAP)
                    {
                        if (!_activeOIAPSessionList.Contains(newResourceHandle))
                        {
                            _activeOIAPSessionList.Add(newResourceHandle);
                        }
                    }
                    else if (_sessionStore[oldResourceHandle].Type == (uint)eSessionTypes.TPM_ST_OSAP)
                    {
                        if (!_activeOSAPSessionList.Contains(newResourceHandle))
                        {
                            _activeOSAPSessionList.Add(newResourceHandle);
                        }
                    }
                    else if (_sessionStore[oldResourceHandle].Type == (uint)eSessionTypes.TPM_ST_DSAP)
                    {
                        if (!_activeDSAPSessionList.Contains(newResourceHandle))
                        {
                            _activeDSAPSessionList.Add(newResourceHandle);
                        }
                    }

                    if (!_activeSessionList.Contains(newResourceHandle))
                    {
                        _activeSessionList.Add(newResourceHandle);
                    }
                }
                else // the new resource was loaded in another handle
                {
                    // Active 0 on the old handle means its slot was free, so the TPM had no need
                    // to pick another handle. This is logged but not treated as a failure.
                    if (_sessionStore[oldResourceHandle].Active == 0)
                    {
                        _logger.LogMessage("TPM_LoadContext didn't load the resource with its previous handle, in spite of the previous hadle isn't occupid by another resource" + Common.NEW_LINE +
                                            "Old handle = " + oldResourceHandle + Common.NEW_LINE + "New handle = " + newResourceHandle, Severity.Error);
                    }

                    if (_sessionStore.ContainsKey(newResourceHandle))
                    {
                        // A new handle already marked active means two resources now share one
                        // local record. That entry is left unchanged, and only the error is
                        // logged.
                        if (1 == _sessionStore[newResourceHandle].Active)
                        {
                            _logger.LogMessage("TPM_LoadContext load the resource with handle which is currently in use by another resource" + Common.NEW_LINE +
                            "Old handle = " + oldResourceHandle + Common.NEW_LINE + "New handle = " + newResourceHandle, Severity.Error);
                        }
                        else
                        {
                            _sessionStore[newResourceHandle].Active = 1;
                        }
                    }
                    else
                    {
                        _sessionStore.Add(newResourceHandle, new global::TpmUtils.Session.SessionHandle((global::TpmUtils.Session.SessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                        _activeSessionList.Add(newResourceHandle);
                        // The session type is read from the entry under the old handle, because
                        // the new entry was just copied from the saved context.
                        if (_sessionStore[oldResourceHandle].Type == (uint)eSessionTypes.TPM_ST_OIAP)
                        {
                            _activeOIAPSessionList.Add(newResourceHandle);
                        }
                        else if (_sessionStore[oldResourceHandle].Type == (uint)eSessionTypes.TPM_ST_OSAP)
                        {
                            _activeOSAPSessionList.Add(newResourceHandle);
                        }
                        else if (_sessionStore[oldResourceHandle].Type == (uint)eSessionTypes.TPM_ST_DSAP)
                        {
                            _activeDSAPSessionList.Add(newResourceHandle);
                        }
                    }

                }

                //update the local context store
                _contextStore.Remove(contextBlob.ContextCount);

            }
            else if (_transportStore.ContainsKey(oldResourceHandle))
            {
                if (oldResourceHandle == newResourceHandle)
                {
                    // The same handle logic as for auth sessions applies here. Only the transport
                    // list is kept, because any wrapping session is set up by the caller.
                    if (_transportStore.ContainsKey(newResourceHandle))// it must always be true
                    {
                        _transportStore[newResourceHandle].TransActive = 1;
                    }
                    else
                    {
                        _transportStore.Add(contextBlob.Handle, new TransportSessionHandle((TransportSessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                    }
                    // transport session is very special - other sessions must wrap around it if required - leave the ADIP part for the wrapper
                    if (!_activeTransportSessionList.Contains(newResourceHandle))
                    {
                        _activeTransportSessionList.Add(newResourceHandle);
                    }
                }
                else // the new resource was loaded in another handle
                {
                    if (_transportStore[oldResourceHandle].TransActive == 0)
                    {
                        _logger.LogMessage("TPM_LoadContext didn't load the resource with its previous handle, in spite of the previous hadle isn't occupid by another resource" + Common.NEW_LINE +
                                            "Old handle = " + oldResourceHandle + Common.NEW_LINE + "New handle = " + newResourceHandle, Severity.Error);
                    }

                    if (_transportStore.ContainsKey(newResourceHandle))
                    {
                        if (1 == _transportStore[newResourceHandle].TransActive)
                        {
                            _logger.LogMessage("TPM_LoadContext load the resource with handle which is currently in use by another resource" + Common.NEW_LINE +
                            "Old handle = " + oldResourceHandle + Common.NEW_LINE + "New handle = " + newResourceHandle, Severity.Error);
                        }
                        else
                        {
                            _transportStore[newResourceHandle].TransActive = 1;
                        }
                    }
                    else
                    {
                        _transportStore.Add(newResourceHandle, new TransportSessionHandle((TransportSessionHandle)_contextStore[contextBlob.ContextCount].Resource));
                        _activeTransportSessionList.Add(newResourceHandle);
                    }
                }

                //update the local context store
                _contextStore.Remove(contextBlob.ContextCount);
            }
            else if (contextBlob.ResourceType == (uint)eTpmUtilsResourceType.TPM_RT_KEY)
            {
                // Keys are tried last, only when the old handle is in neither the session store
                // nor the transport store. The key data is found by the blob's hash code, as
                // recorded in SaveKeyContext. Add throws ArgumentException if the new handle is
                // already a loaded key.
                _tpmStorage.LoadedKeys.Add(resourceHandle, new KeyHandle(_contextKeyStore[(contextBlob.GetHashCode())]));
                return status;
            }
            return status;

        }

        public uint LoadContextOverTransport(TPM_CONTEXT_BLOB contextBlob, uint contextSize, out uint resourceHandle, uint transportHandle, params uint[] entityHandle)
        {
            return LoadContextOverTransport(contextBlob, contextSize, out resourceHandle, transportHandle, false, entityHandle);
        }

        /// <summary>
        /// This function finds the available number of saved session slots in the TPM
        /// </summary>
        /// <param name="availableSlots">number of available saved session slots in the TPM</param>
        /// <returns>0 for success, error code othewise</returns>
        public uint GetTpmAvailableSavedSessionSlots(out uint availableSlots)
        {
            // initialize out parameters
            availableSlots = 0;
            byte[] resultBuffer;
            _status = _tpmAdmin.GetCapability(
                (uint)eTpmCapabilityAreas.TPM_CAP_PROPERTY,
                 TPM_CAPABILITY_AREA._TPM_CAP_PROPERTY.TPM_CAP_PROP_AVAIL_SAVED_SESSIONS,
                out resultBuffer);

            if (_status != (uint)eTpmResultCode.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetCapability failed with error: " + Common.ReturnCodeOutput(_status), Severity.Warning);
                return _status;
            }

            // The capability result is read as a single 32-bit value from the start of the buffer.
            availableSlots = Pack.ToUInt32(resultBuffer);
            return _status;
        }

        /// <summary>
        /// This function finds the maximum saved session slots that the TPM has
        /// </summary>
        /// <param name="maxSlots">the maximum number of saved session slots that the TPM has</param>
        /// <returns>0 for success, error code othewise</returns>
        public uint GetTpmMaxSavedSessionSlots(out uint maxSlots)
        {
            // initialize out parameters
            maxSlots = 0;
            byte[] resultBuffer;
            _status = _tpmAdmin.GetCapability(
                (uint)eTpmCapabilityAreas.TPM_CAP_PROPERTY,
                TPM_CAPABILITY_AREA._TPM_CAP_PROPERTY.TPM_CAP_PROP_MAX_SAVED_SESSIONS,
                out resultBuffer);

            if (_status != (uint)eTpmResultCode.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetCapability failed with error: " + Common.ReturnCodeOutput(_status), Severity.Warning);
                return _status;
            }

            maxSlots = Pack.ToUInt32(resultBuffer);
            return _status;
        }

        /// <summary>
        /// This command returns a list of handles executed in TPM_SaveContext
        /// The list is a list of 32 bit numbers each representing the handle to the saved context
        /// The list may be empty
        /// </summary>
        /// <param name="contextCounts">the list of context numbers reutned by this command </param>
        /// <returns> 0 for success, error code otherwise</returns>
        public uint GetTpmContextCountList(out TPM_KEY_HANDLE_LIST contextCounts)
        {
            contextCounts = new TPM_KEY_HANDLE_LIST();
            byte[] resultBuffer;

            _status = _tpmAdmin.GetCapability(
                (uint)eTpmCapabilityAreas.TPM_CAP_HANDLE,
                (uint)eTpmUtilsResourceType.TPM_RT_CONTEXT,
                out resultBuffer);

            if (_status != (uint)eTpmResultCode.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetCapability failed with error: " + Common.ReturnCodeOutput(_status), Severity.Warning);
                return _status;
            }

            // The list is decoded in place into the object created above, so a failed call still
            // returns an empty, non-null list object.
            Pack.ToObject(resultBuffer, contextCounts);
            return _status;


        }

        /// <summary>
        /// This function returns the Context Index of a context that has a Context Count equal to the parameter passed 
        /// The function will search the context count list to determine the count informtation of a context that is stored 
        /// outside the TPM and no longer has an internal TPM handle
        /// </summary>
        /// <param name="contextCount">the context count to search for</param>
        /// <returns>BAD_HANDLE if failed, otherwise the index</returns>
        public uint GetContextIndex(uint contextCount)
        {
            TPM_KEY_HANDLE_LIST contextCounts;

            GetTpmContextCountList(out contextCounts);

            // The status of the capability call is not checked. A failed or empty query leaves
            // Handle null, and the method returns BAD_HANDLE.
            if (contextCounts.Handle == null)
            {
                return TpmSession.BAD_HANDLE;
            }

            for (uint i = 0; i < contextCounts.Handle.Length; i++)
            {
                if (contextCounts.Handle[i] == contextCount)
                {
                    // The result is the position within the TPM's list, not the context count
                    // itself. For example, with the list 7, 9, 12, a count of 9 gives index 1.
                    return i;
                }
            }

            return TpmSession.BAD_HANDLE;
        }


        #endregion

        #region Delegate functions support

        /// <summary>
        /// AN extra parameter "authHandle" added in order to be used in order to delegate ownership when opCode is
        /// TPM_FAMILY_CREATE which will end up increasing the index 0.
        /// the purpose of adding it is to allow SAP operations.
        /// </summary>
        /// <param name="familyID"></param>
        /// <param name="opCode"></param>
        /// <param name="opDataSize"></param>
        /// <param name="opData"></param>
        /// <param name="retDataSize"></param>
        /// <param name="retData"></param>
        /// <param name="authHandle"></param>
        /// <returns></returns>
        public uint Delegate_Manage(uint familyID, uint opCode, uint opDataSize, byte[] opData,
            out uint retDataSize, out byte[] retData, params uint[] authHandle)
        {
            if (opCode == (uint)eFamilyOpCode.TPM_FAMILY_CREATE)
            {
                // The reserved family is created first, only once (while the reserved ID is still
                // BAD_HANDLE) and only when ReservedFamilyCreation is set. After that, the family
                // the caller asked for is created.
                if (_reservedFamilyID == BAD_HANDLE && ReservedFamilyCreation)
                {
                    CreateReservedFamily();
                }
            }

            retDataSize = 0;
            retData = null;
            TPM_Delegate_ManageReq request = new TPM_Delegate_ManageReq();
            TPM_Delegate_ManageResp response = new TPM_Delegate_ManageResp();

            request.FamilyID = familyID;
            request.OpCode = opCode;
            request.OpData = opData;
            request.OpDataSize = opDataSize;

            // An authHandle of 0, or no authHandle at all, sends the command with no
            // authorization. An OIAP session uses the configured owner auth data. OSAP and DSAP
            // sessions send no extra auth data here.
            if (authHandle.Length > 0 && authHandle[0] != 0)
            {
                if (IsOIAPSession(authHandle[0]))
                {
                    TpmGeneral.SendTpmOrdinal(request, response, authHandle[0], _tpmConfig.ConfAdmin.OwnerAuthData);
                }
                else if (IsOSAPSession(authHandle[0]))
                {
                    TpmGeneral.SendTpmOrdinal(request, response, authHandle[0]);
                }
                else if (IsDSAPSession(authHandle[0]))
                {
                    TpmGeneral.SendTpmOrdinal(request, response, authHandle[0]);
                }
                else
                {
                    // A handle that is not a known OIAP, OSAP or DSAP session is rejected locally
                    // with TPM_INVALID_AUTHHANDLE, and nothing is sent.
                    return (uint)eTpmResultCode.TPM_INVALID_AUTHHANDLE;
                }
            }
            else
            {
                request.Tag = (ushort)eTpmTagTypes.TPM_TAG_RQU_COMMAND; // no authorisation is sent
                TpmGeneral.SendTpmOrdinal(request, response);
            }

            // This block runs for every return code except these three, including other error
            // codes. It runs before the success check below, so owner auth may be restored and
            // delegated sessions dropped even when the command failed.
            if (response.ReturnCode != (uint)eTpmResultCode.TPM_BADINDEX
                && response.ReturnCode != (uint)eTpmResultCode.TPM_DELEGATE_FAMILY
                && response.ReturnCode != (uint)eTpmResultCode.TPM_AUTHFAIL)
            {
                if (_tpmConfig.ConfSession.IsBackupOwnerInstalled)
                {
                    // When a backup owner is installed, the configured owner auth is switched back
                    // to the backup value, and the owner is no longer treated as delegated.
                    _tpmConfig.ConfAdmin.OwnerAuthData =
                        _tpmConfig.ConfSession.BackupOwnerAuthData;
                    _isOwnerDelegated = false;
                }

                _logger.AddInfoMessage("Check that TPM_Delegate_Manage invalidates all DSAP sessions and all OSAP sessions associated with the delegation table");
                RemoveAllDelegatedSessions();
            }

            if (response.ReturnCode != (uint)eTpmResultCode.TPM_SUCCESS)
            {
                // The shared _status field is set on both the failure and the success return
                // paths.
                return _status = response.ReturnCode;
            }

            retData = response.RetData;
            retDataSize = response.RetDataSize;

            switch (opCode)
            {
                // After successful execution of TPM_Delegate_Manage the familyTable will contain a new entry 
                // that contains FamilyID, label and verification count.
                case (uint)eFamilyOpCode.TPM_FAMILY_CREATE:
                    // The first four bytes of the returned data are taken as the new family ID.
                    uint _familyID = Pack.ToUInt32(retData);

                    TPM_FAMILY_LABEL fLabel = new TPM_FAMILY_LABEL();
                    // The label comes from the request's opData, not the response, so create calls
                    // must send a packed TPM_FAMILY_LABEL.
                    Pack.ToObject(request.OpData, fLabel);

                    // add this new entry to the table data structure
                    _familyTable[_familyID] =
                        new TPM_FAMILY_TABLE_ENTRY(
                        new TPM_FAMILY_LABEL(fLabel.Label), _familyID, 1, 0);
                    break;

                case (uint)eFamilyOpCode.TPM_FAMILY_ENABLE:
                    // Only opData[0] is read. A value of 1 enables, and any other byte takes the
                    // disable branch. Null or empty opData throws here, but only after the TPM
                    // already reported success.
                    bool enabled = (opData[0] == 1) ? true : false;
                    if (enabled)
                    {
                        // The family indexer throws KeyNotFoundException if the family was never
                        // recorded locally, for example when it was created outside this class.
                        _familyTable[familyID].Flags |= (uint)eTableFlags.TPM_FAMFLAG_ENABLED;
                    }
                    else
                    {
                        // This ANDs the flags with the TPM_FAMFLAG_DISABLED value, so only the
                        // bits set in that value survive.
                        _familyTable[familyID].Flags &= (uint)eTableFlags.TPM_FAMFLAG_DISABLED;
                    }
                    break;

                case (uint)eFamilyOpCode.TPM_FAMILY_ADMIN:
                    bool admin = (opData[0] == 1) ? true : false;
                    if (admin)
                    {
                        _familyTable[familyID].Flags |= (uint)eTableFlags.TPM_FAMFLAG_ADMIN;
                    }
                    else
                    {
                        // As with enable, this ANDs with the TPM_FAMFLAG_NOADMIN value rather than
                        // setting a bit.
                        _familyTable[familyID].Flags &= (uint)eTableFlags.TPM_FAMFLAG_NOADMIN;
                    }
                    break;

                case (uint)eFamilyOpCode.TPM_FAMILY_INVALIDATE:
                    // Remove does nothing if the ID is absent, so invalidating an unknown family
                    // leaves the table unchanged.
                    _familyTable.Remove(familyID);
                    break;
            }

            return _status = response.ReturnCode;
        }

        /// <summary>
        /// performs the same functionality as TPM_Delegate_Manage except that it takes the familyLabel parameter instead of the opData parameter
        /// the familyID in this case is 0 as required by spec 1.2
        /// </summary>
        public uint Delegate_Manage_CreateFamily(out uint familyID, params uint[] authHandle)
        {
            // The single-argument overload uses label 0.
            return _status = Delegate_Manage_CreateFamily(out familyID, 0, authHandle);
        }

        /// <summary>
        /// Performs the same functionality as TPM_Delegate_Manage except that it takes the
        /// familyLabel parameter instead of the opData parameter
        /// the familyID in this case is 0 as required by spec 1.2
        /// </summary>
        public uint Delegate_Manage_CreateFamily(out uint familyID, byte familyLabel,
            params uint[] authHandle)
        {
            familyID = 0;
            uint opCode = (uint)eFamilyOpCode.TPM_FAMILY_CREATE;
            TPM_FAMILY_LABEL f = new TPM_FAMILY_LABEL(familyLabel);

            byte[] opData = Pack.ToBuffer(f, true);
            uint opDataSize = Pack.Size(f);

            byte[] retData;
            uint retDataSize;

            // Family ID 0 is passed, because a create names no existing family.
            _status = Delegate_Manage(0, opCode, opDataSize, opData, out retDataSize, out retData, authHandle);

            if (_status == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                // A size other than 4 is logged, but the ID is still parsed from whatever bytes
                // came back.
                if (retDataSize != 4)
                {
                    _logger.LogMessage("TPM_Delegate_Manage returned invalid retDataSize" + Common.NEW_LINE +
                        "Expected retDataSize = 4" + Common.NEW_LINE +
                        "Actual retDataSize = " + retDataSize + Common.NEW_LINE, Severity.Error);

                }
                familyID = Pack.ToUInt32(retData);
            }


            return _status;
        }

        /// <summary>
        /// performs the same functionality as TPM_Delegate_Manage except that it takes the required enable parameter instead of the opData parameter
        /// </summary>
        /// <param name="familyID"></param>
        /// <param name="enable"></param>
        /// <param name="authHandle"></param>
        /// <returns></returns>
        public uint Delegate_Manage_EnableFamily(uint familyID, bool enable, params uint[] authHandle)
        {
            uint opCode = (uint)eFamilyOpCode.TPM_FAMILY_ENABLE;
            byte enableValue = enable ? (byte)1 : (byte)0;

            byte[] retData;
            uint retDataSize;
            // The enable flag goes as a single byte, 1 or 0, which matches what Delegate_Manage
            // reads back from opData[0].
            byte[] opData = new byte[] { enableValue };
            uint opDataSize = (uint)opData.Length;

            _status = Delegate_Manage(familyID, opCode, opDataSize, opData, out retDataSize, out retData, authHandle);

            if (_status == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                if (retDataSize != 0)
                {
                    _logger.LogMessage("TPM_Delegate_Manage returned invalid retDataSize" + Common.NEW_LINE +
                        "Expected retDataSize = 0" + Common.NEW_LINE +
                        "Actual retDataSize = " + retDataSize + Common.NEW_LINE, Severity.Error);
                }
            }


            return _status;
        }

        /// <summary>
        /// performs the same functionality as TPM_Delegate_Manage except that it takes the required enable and admin parameters instead of the opData parameter
        /// </summary>
        /// <param name="familyID"></param>
        /// <param name="admin"></param>
        /// <param name="authHandle"></param>
        /// <returns></returns>
        public uint Delegate_Manage_AdminFamily(uint familyID, bool admin, params uint[] authHandle)
        {
            uint opCode = (uint)eFamilyOpCode.TPM_FAMILY_ADMIN;
            byte adminValue = admin ? (byte)1 : (byte)0;

            byte[] retData;
            uint retDataSize;
            // The admin flag is encoded the same way as enable: one byte, 1 or 0.
            byte[] opData = new byte[] { adminValue };
            uint opDataSize = (uint)opData.Length;

            _status = Delegate_Manage(familyID, opCode, opDataSize, opData, out retDataSize, out retData, authHandle);

            if (_status == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                if (retDataSize != 0)
                {
                    _logger.LogMessage("TPM_Delegate_Manage returned invalid retDataSize" + Common.NEW_LINE +
                        "Expected retDataSize = 0" + Common.NEW_LINE +
                        "Actual retDataSize = " + retDataSize + Common.NEW_LINE, Severity.Error);

                }
            }


            return _status;
        }

        /// <summary>
        /// Performs the same functionality as TPM_Delegate_Manage except that it doesn't take any opDate parameters
        /// </summary>
        public uint Delegate_Manage_InvalidateFamily(uint familyID, params uint[] authHandle)
        {
            uint opCode = (uint)eFamilyOpCode.TPM_FAMILY_INVALIDATE;
            byte[] retData;
            uint retDataSize;

            // Invalidate sends no operation data, with opData null and size 0. Delegate_Manage
            // does not read opData for this opcode.
            _status = Delegate_Manage(familyID, opCode, 0, null, out retDataSize, out retData, authHandle);

            if (_status == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                if (retDataSize != 0)
                {
                    _logger.LogMessage("TPM_Delegate_Manage returned invalid retDataSize" + Common.NEW_LINE +
                        "Expected retDataSize = 0" + Common.NEW_LINE +
                        "Actual retDataSize = " + retDataSize + Common.NEW_LINE, Severity.Error);

                }
            }


            return _status;
        }

        /// <summary>
        /// This command returns the internal TPM_FAMILY_TABLE and TPM_DElEGATE TABLE
        /// They should be filled with data structures populated by TPM_Delegate_Manage
        /// </summary>
        /// <param name="familyTable"></param>
        /// <param name="delegateIndexTable"></param>
        /// <param name="delegatePublicTable"></param>
        /// <returns></returns>
        public uint Delegate_ReadTable(out TPM_FAMILY_TABLE familyTable,
            out List<uint> delegateIndexTable, out List<TPM_DELEGATE_PUBLIC> delegatePublicTable)
        {
            familyTable = null;
            delegateIndexTable = null;
            delegatePublicTable = null;
            TPM_Delegate_ReadTableReq request = new TPM_Delegate_ReadTableReq();
            TPM_Delegate_ReadTableResp response = new TPM_Delegate_ReadTableResp();

            // The table read is sent without authorization.
            TpmGeneral.SendTpmOrdinal(request, response);

            if (response.ReturnCode == (uint)eTpmResultCode.TPM_SUCCESS)
            {
                // The returned family table is copied into a new object rather than handed out as
                // is.
                familyTable = new TPM_FAMILY_TABLE(response.FamilyTable);
                delegateIndexTable = new List<uint>();
                delegatePublicTable = new List<TPM_DELEGATE_PUBLIC>();

                uint index;
                uint sz;
                TPM_DELEGATE_PUBLIC delegatePublic;

                uint tableSize = response.DelegateTableSize;
                uint counter = 0;
                // Each delegate table entry is a 4-byte index followed by a packed
                // TPM_DELEGATE_PUBLIC.
                uint ui32Size = 4;
                byte[] _index = new byte[ui32Size];
                // The scratch buffer is sized to the whole table, so copying all of the remaining
                // bytes always fits.
                byte[] _delegatePublic = new byte[tableSize];

                while (tableSize > 0)
                {
                    delegatePublic = new TPM_DELEGATE_PUBLIC();

                    System.Array.Copy(response.DelegateTable, counter, _index, 0, ui32Size);
                    index = Pack.ToUInt32(_index);
                    delegateIndexTable.Add(index);


                    counter += ui32Size;
                    tableSize -= ui32Size;

                    // All bytes left after the index are copied. The parser reads one structure
                    // from the front, and Pack.Size then says how far to move on.
                    System.Array.Copy(response.DelegateTable, counter, _delegatePublic, 0, tableSize);
                    Pack.ToObject(_delegatePublic, delegatePublic);
                    delegatePublicTable.Add(delegatePublic);


                    // The cursor moves by the packed size of the parsed structure. For example, a
                    // 100-byte table with 46-byte structures gives two entries: 4 + 46 + 4 + 46.
                    sz = Pack.Size(delegatePublic);
                    counter += sz;
                    tableSize -= sz;
                }

            }

            return _status = response.ReturnCode;
        }



        #endregion
    }
}
