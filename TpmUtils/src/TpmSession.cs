using System;
using System.Collections.Generic;
using System.IO;
using Math = System.Math;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TPMConfig;
using TpmOrdinals.Utils;
using TPMConfig.TpmStorage;
using TpmUtils.Session;
using static Utils.Message;

namespace TpmUtils
{
	[Serializable]
	public partial class TpmSession : TpmUtils
	{

		#region ConstantsPublic

		public const uint NO_SPECIFIC_VALUE = 0; // Constants used for input in MultipleKeyTable() and the loading of a wrapped key using Multiple key methods
		public const uint BAD_HANDLE = 0xFFFFFFFF; // Value or Constants used as output in MultipleKeyTable() and the loading of a wrapped key using Multiple key methods

		public const int FIRST_SESSION = 1;
		public const int SECOND_SESSION = 2;

		#endregion
		
		#region Types

		Dictionary<uint,TransportSessionHandle> _transportStore; // Contains transport session information
		Dictionary<uint,SessionHandle> _sessionStore; // Contains session information
		Dictionary<uint,ContextHandle> _contextStore; // Contains session information
		Dictionary<int,KeyHandle> _contextKeyStore; // Contains session information
		
		Dictionary<uint,TPM_FAMILY_TABLE_ENTRY> _familyTable; // Contains family table entries
		Dictionary<TPM_DELEGATE_OWNER_BLOB,OwnerDelegationHandle> _ownerDelegateTable; // Contains owner delegations entries
		Dictionary<TPM_DELEGATE_KEY_BLOB,KeyDelegationHandle> _keyDelegateTable; // Contains key delegations entries
		Dictionary<uint,OwnerDelegationHandle> _loadedDelegateTable; // Contains loaded owner delegations entries
		
		List<uint> _activeOIAPSessionList;
		List<uint> _activeOSAPSessionList;
		List<uint> _activeDSAPSessionList;
		List<uint> _activeSessionList;
		List<uint> _activeTransportSessionList;

		uint _latestOsapSessionHandle;
		uint _latestDsapSessionHandle;
		uint _latestOiapSessionHandle;
		uint _latestTransportSessionHandle;
			
		uint _reservedFamilyID;	// Contains a reservedFamilyID
		
		byte _continueSession;	// Contains the value to be used if session is continued or not
		byte _continueTransport; // Contains the value to be used if transport session is continued or not
		
		bool _forceTransportUse; // Contains a value to notify is transport session must be used
		bool _transportExclusive; // Contains a value to notify is transport session must be used in a exclusive way

		bool _setExecuteTransportCmdWrappedSize; // Contains a value to notify if size value must be used
		uint _executeTransportCmdWrappedSize; // Contains a value for wrapped command size

		bool _setSize; // Contains a value to notify if size value must be set
		
		bool _corruptTransportWrappedCmd; // Contains a value to notify if ordinal ExecuteTransport wrapped command should be corrupted
		bool _isOwnerDelegated; // Contains a value to notify whether all sessions, keys or data creation must be delegated
		bool _reservedFamilyCreation; // Contains a value to notify if it is really necessary to create a reserved familyID
	
		#endregion
		
		#region DelegateReference
		
		// none

		#endregion
		
		#region LifeCycleManagement
		
		//private constructor
		private TpmSession()
		{
			_transportStore = new Dictionary<uint, TransportSessionHandle>();
			_sessionStore = new Dictionary<uint, SessionHandle>();
			_contextStore = new Dictionary<uint, ContextHandle>();
			_contextKeyStore = new Dictionary<int, KeyHandle>();

			_familyTable = new Dictionary<uint, TPM_FAMILY_TABLE_ENTRY>();
			_ownerDelegateTable = new Dictionary<TPM_DELEGATE_OWNER_BLOB,OwnerDelegationHandle>();
			_keyDelegateTable = new Dictionary<TPM_DELEGATE_KEY_BLOB,KeyDelegationHandle>();
			_loadedDelegateTable = new Dictionary<uint,OwnerDelegationHandle>();

			_activeTransportSessionList = new List<uint>();
			_activeSessionList = new List<uint>();
			_activeOIAPSessionList = new List<uint>();
			_activeOSAPSessionList = new List<uint>();
			_activeDSAPSessionList = new List<uint>();

			// BAD_HANDLE marks "no session yet" for every latest-handle field.
			_latestOsapSessionHandle = BAD_HANDLE;
			_latestDsapSessionHandle = BAD_HANDLE;
			_latestOiapSessionHandle = BAD_HANDLE;
			_latestTransportSessionHandle = BAD_HANDLE;

			_reservedFamilyID = BAD_HANDLE;

			_continueSession = 0x00;
			_continueTransport = 0x00;

			_forceTransportUse = false;
			_transportExclusive = false;

			_setExecuteTransportCmdWrappedSize = true;
			_executeTransportCmdWrappedSize = 0x00;

			_setSize = true;

			_corruptTransportWrappedCmd = false;
			_isOwnerDelegated = false;
			_reservedFamilyCreation = true;
		}
		
		/// <summary>
		/// Creates the shared instance lazily. There is no locking, so the first call is not safe
		/// from several threads at once.
		/// </summary>
		public static TpmSession GetInstance()
		{
			if(_tpmSession == null)
			{
				_tpmSession = new TpmSession();
			}
			return _tpmSession;
		}
		
		#endregion
		
		#region Operation - This instance only

		public void InitTpmSession()
		{
			TPM_KEY_HANDLE_LIST transListObj = _tpmAdmin.GetLoadedTransports;
			TPM_KEY_HANDLE_LIST sessionListObj = _tpmAdmin.GetLoadedSessions;

			if(transListObj.Loaded != 0)
			{
				// The lists are replaced only when the chip reports loaded handles. With zero
				// handles the earlier contents are kept.
				_activeTransportSessionList = new List<uint>(transListObj.Handle);
			}

			if(sessionListObj.Loaded != 0)
			{
				_activeSessionList = new List<uint>(sessionListObj.Handle);
			}

			// Handles the chip reports but _sessionStore does not know are kept in
			// _activeSessionList only; they are not added to any type list. Type lists are added
			// to, not replaced, so calling this twice can duplicate entries.
			foreach(uint handle in _activeSessionList)
			{
				if(IsOIAPSession(handle))
				{
					_activeOIAPSessionList.Add(handle);
				}
				if(IsOSAPSession(handle))
				{
					_activeOSAPSessionList.Add(handle);
				}
				if(IsDSAPSession(handle))
				{
					_activeDSAPSessionList.Add(handle);
				}
			}
		}
		
		public void GotClear()
		{
			_familyTable.Clear();
			_loadedDelegateTable.Clear();
			_ownerDelegateTable.Clear();
			_keyDelegateTable.Clear();

			_activeDSAPSessionList.Clear();
			_activeOIAPSessionList.Clear();
			_activeOSAPSessionList.Clear();
			_activeSessionList.Clear();
			_activeTransportSessionList.Clear();

			_sessionStore.Clear();
			_transportStore.Clear();
			_contextStore.Clear();
			_contextKeyStore.Clear();
		}
		
		public void RebuildActiveSessionList()
		{
			// Only stored sessions with Active == 1 are added. The lists are not cleared first, so
			// call this after GotClear or the entries are duplicated.
			foreach (KeyValuePair<uint, SessionHandle> kvp  in _sessionStore)
			{
				if(kvp.Value.Active == 1)
				{
					_activeSessionList.Add(kvp.Value.AuthHandle);
					
					if(kvp.Value.Type == TpmOrdinals.TPM_Const.TPM_PID_OIAP)
					{
						_activeOIAPSessionList.Add(kvp.Value.AuthHandle);
					}
					else if(kvp.Value.Type == TpmOrdinals.TPM_Const.TPM_PID_OSAP)
					{
						_activeOSAPSessionList.Add(kvp.Value.AuthHandle);
					}
					else if(kvp.Value.Type == TpmOrdinals.TPM_Const.TPM_PID_DSAP)
					{
						_activeDSAPSessionList.Add(kvp.Value.AuthHandle);
					}
				}
			}
		}
		
		#endregion
		
		#region Operation - Static Instanciation
		
		public void UpdateSessionStore(uint authHandle)
		{
		
			// Each type list is cleaned only when the handle is still in _sessionStore. A handle
			// missing from the store is removed just from _activeSessionList.
			if(_sessionStore.ContainsKey(authHandle) && _sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_OIAP)
			{
				// Update oiap store
				if(_activeOIAPSessionList.Contains(authHandle))
				{
					_activeOIAPSessionList.Remove(authHandle);
				}
			}
			else if(_sessionStore.ContainsKey(authHandle) && _sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_OSAP)
			{
				// Update osap store
				if(_activeOSAPSessionList.Contains(authHandle))
				{
					_activeOSAPSessionList.Remove(authHandle);
				}
			}
			else if(_sessionStore.ContainsKey(authHandle) && _sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_DSAP)
			{
				// Update dsap store
				if(_activeDSAPSessionList.Contains(authHandle))
				{
					_activeDSAPSessionList.Remove(authHandle);
				}
			}
			
			// Update active store
			if(_activeSessionList.Contains(authHandle))
			{
				_activeSessionList.Remove(authHandle);
				
				if(_sessionStore.ContainsKey(authHandle))
				{
					// Active is cleared only for a handle that was in the active list, so a repeat
					// call on the same handle changes nothing here.
					_sessionStore[authHandle].Active = 0;
				}
			}
			
			// In test mode the entry is dropped from the store completely. Otherwise it stays in
			// the store marked inactive, so RebuildActiveSessionList skips it.
			if(_tpmConfig.ConfGeneral.Test)
			{
				_sessionStore.Remove(authHandle);
			}
		}
		
		public void UpdateTransportStore(uint transHandle)
		{
			if(_transportStore.ContainsKey(transHandle))
			{
				if(_activeTransportSessionList.Contains(transHandle))
				{
					_activeTransportSessionList.Remove(transHandle);
					_transportStore[transHandle].TransActive = 0;
				}
				// The latest transport handle is reset whenever the handle is known to the store,
				// even if it was not the latest one.
				this.LatestTransportSessionHandle = BAD_HANDLE;
			}
			
			if(_tpmConfig.ConfGeneral.Test)
			{
				// Remove transport
				_transportStore.Remove(transHandle);
			}
		}
		
		#endregion
		
		#region Operation - This instance only

		public bool IsHandleValid(uint handle)
		{
			if(handle == 0x40000005 || handle == 0x40000006 ||
			   handle == 0x40000004 || handle == 0x40000001 ||
			   handle == 0x40000002 || handle == 0x40000000 ||
			   handle == 0x40000003)
			{
				return false;
			}
			else
				return true;
		}

		// Test if authHandle belongs to an active oiap session
		public bool IsOIAPSession(uint authHandle)
		{
			if(!_sessionStore.ContainsKey(authHandle))
			{
				return false;
			}

			if(_sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_OIAP)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		
		// Test if authHandle belongs to an osap session
		public bool IsOSAPSession(uint authHandle)
		{
			if(!_sessionStore.ContainsKey(authHandle))
			{
				return false;
			}
			
			if(_sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_OSAP)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		
		public bool IsDSAPSession(uint authHandle)
		{
			if(!_sessionStore.ContainsKey(authHandle))
			{
				return false;
			}
			
			if(_sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_DSAP)
			{
				return true;
			}
			
			// An OSAP session on the owner entity that was opened while delegated counts as DSAP
			// too, so IsOSAPSession and this method can both return true for the same handle.
			if(_sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_OSAP && TpmOrdinals.TPM_Const.TPM_ET_OWNER == _sessionStore[authHandle].EntityType && _sessionStore[authHandle].IsDelegated)
			{
				return true;
			}
			
			return false;
		}
		
		public bool IsDelegatedSession(uint authHandle)
		{
			if(!_sessionStore.ContainsKey(authHandle))
			{
				return false;
			}
			
			return _sessionStore[authHandle].IsDelegated;
		}

		// Determines if an oiap or osap session, has not been evited by the TPM
		public bool IsSessionOpen(uint authHandle, params TPM_KEY_GEN[] key)
		{
			if(_sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_OSAP)
			{
				return IsOSAPSessionOpen(authHandle,key);
			}
				
			if(_sessionStore[authHandle].Type == TpmOrdinals.TPM_Const.TPM_PID_OIAP)
			{
				return IsOIAPSessionOpen(authHandle);
			}

			return true;
		}

		// Determines if any sessions, has not been evict by the TPM or the session is referenced during TPM clear		
		public bool IsTpmSessionOpen(uint authHandle)
		{
			byte[] outData;
			TPM_KEY_HANDLE_LIST handleList = new TPM_KEY_HANDLE_LIST();
			
			// Asks the chip for the loaded auth handles and treats the session as open only if its
			// handle is among them; if it is not, local tracking is updated.
			_tpmAdmin.GetCapability((uint)TpmOrdinals.TPM_CAPABILITY_AREA.TPM_CAP_HANDLE, (uint)TPM_RESOURCE_TYPE.TPM_RT_AUTH, out outData);
			
			Pack.ToObject(outData, handleList);
			if(handleList.Loaded == 0)
			{
				UpdateSessionStore(authHandle);
				return false;
			}

			List<uint> loadedSessions = new List<uint>(handleList.Handle);

			if(loadedSessions.Contains(authHandle))
			{
				return true;
			}
			
			UpdateSessionStore(authHandle);
			return false;
		}
		
		// Determines if an oiap session, has not been evited by the TPM, 
		public bool IsOIAPSessionOpen(uint authHandle)
		{
			// Forces continue-session on so the probe command does not close the session it is
			// testing; the caller's setting is put back right after, before the result is checked.
			byte continueSession = _tpmSession.ContinueSession;
			_tpmSession.ContinueSession = TpmOrdinals.TPM_Const.TRUE;
			// Any result other than success counts as the session being gone, and the handle is
			// then dropped from the active lists by UpdateSessionStore.
			_status = _tpmAdmin.ResetLockValue(authHandle);
			_tpmSession.ContinueSession = continueSession;
			
			if(_status == (uint)TPM_RESULT.TPM_SUCCESS)
			{
				return true;
			}

			UpdateSessionStore(authHandle);
			return false;
		}

		// Determines if an osap session, has not been evited by the TPM
		public bool IsOSAPSessionOpen(uint authHandle, params TPM_KEY_GEN[] key)
		{
			if(!_sessionStore.ContainsKey(authHandle))
			{
				return false;
			}

			// For SRK and key-handle entities the session is tested by loading a key under that
			// parent. The key is evicted again afterwards, and a failed eviction is logged without
			// changing the result.
			if(_sessionStore[authHandle].EntityType == TpmOrdinals.TPM_Const.TPM_ET_SRK ||
			   _sessionStore[authHandle].EntityType == TpmOrdinals.TPM_Const.TPM_ET_KEYHANDLE)
			{
				TPM_LoadKey2Req request = new TPM_LoadKey2Req();
				TPM_LoadKey2Resp response = new TPM_LoadKey2Resp();
				
				request.ParentHandle = _sessionStore[authHandle].EntityValue;
				
				if(key.Length == 0)
				{
					request.InKey = _tpmStorage.CreateStorageKey(_sessionStore[authHandle].EntityValue);
				}
				else
				{
					request.InKey = key[0];
				}
				
				// Passes 0x01 as the continue flag so the probe leaves the session open.
				SendTpmOrdinalUsingOSAP(request, response, authHandle, 0x01);
				_status = response.ReturnCode;
				
				if(response.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
				{
					_status = _tpmStorage.EvictKey(response.InKeyHandle);
					
					if(_status != (uint)TPM_RESULT.TPM_SUCCESS)
					{
						_logger.LogMessage("Failed to remove key",Severity.Error);
					}
					
					return true;
				}
				else
				{
					UpdateSessionStore(authHandle);
					return false;
				}
			}
			else
			{
				TPM_ResetLockValueReq request = new TPM_ResetLockValueReq();
				TPM_ResetLockValueResp response = new TPM_ResetLockValueResp();
				
				SendTpmOrdinalUsingOSAP(request, response, authHandle, 0x01);
				_status = response.ReturnCode;
				
				if(response.ReturnCode == (uint)0)
				{
					return true;
				}
				else
				{
					UpdateSessionStore(authHandle);
					return false;
				}
			}
		}

		// Send a tpm ordinal using oiap protocol
		public uint SendTpmOrdinalUsingOIAP(TPM_ORD_REQ_AUTH1 request, TPM_ORD_RESP_AUTH1 response, params byte[][] authData)
		{
			uint authHandle;
			
			_logger.LogMessage("Creating a new OIAP session",Severity.Informational);
			authHandle = CreateOIAP();
						
			// Returns 0x01 instead of a chip return code when no OIAP session could be opened.
			if(authHandle == BAD_HANDLE)
			{
				_logger.LogMessage("Failed to create a new OIAP session",Severity.Error);
				return 0x01;
			}
			
			_logger.LogMessage("OIAP session created, Handle # " + Common.ValueOutput(authHandle),Severity.Informational);

			// Without explicit auth data, the owner auth from the configuration is used. Only the
			// first extra argument is ever read.
			if(authData.Length == 0)
			{
				TpmGeneral.SendTpmOrdinal(request, response, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
			}
			else
			{
				TpmGeneral.SendTpmOrdinal(request, response, authHandle, authData[0]);
			}
			
			return response.ReturnCode;
		}
		
		// Send a tpm ordinal using osap protocol
		public uint SendTpmOrdinalUsingOSAP(TPM_ORD_REQ_AUTH1 request, TPM_ORD_RESP_AUTH1 response, uint osapHandle, params byte[] active)
		{	
			byte continueSession = 0x00;

			// The override applies only for this one send, and the previous continue flag is
			// restored afterwards.
			if(active.Length > 0)
			{
				continueSession = _continueSession;
				_continueSession = active[0];
			}

			TpmGeneral.SendTpmOrdinal(request, response, osapHandle);
			
			if(active.Length > 0)
			{
				_continueSession = continueSession;
			}
				
			return response.ReturnCode;
		}
		
		// Sends a reset command to flush all sessions
		public uint Reset()
		{
			TPM_ResetReq request = new TPM_ResetReq();
			TPM_ResetResp response = new TPM_ResetResp();
			
			TpmGeneral.SendTpmOrdinal(request, response);

			// The outcome is logged from the loaded-session count, but local tracking is cleared
			// only when the reset command itself returns success.
			if(_tpmAdmin.GetLoadedSessions.Loaded == 0)
			{
				_logger.LogMessage("Reset all sessions succeeds",Severity.Informational);
			}
			else
			{
				_logger.LogMessage("Failed to reset all sessions",Severity.Error);
			}
			
			if(response.ReturnCode == (uint)0)
			{
				// UpdateSessionStore removes the handle it is given from _activeSessionList, so
				// taking the last entry each time shrinks the list until the loop ends. If that
				// removal stopped happening, this loop would never end.
				while(_activeSessionList.Count > 0)
				{
					UpdateSessionStore(_activeSessionList[_activeSessionList.Count - 1]);
				}
			}
			
			return response.ReturnCode;
		}
		
		// Sends a terminate command for a specific session
		public uint TerminateSession(uint handle)
		{
			// Unless the configuration is marked deprecated, sessions are closed with FlushSession
			// instead of the terminate command.
			if(!_tpmConfig.ConfGeneral.Deprecated)
			{
				return FlushSession(handle);
			}
			
			TPM_Terminate_HandleReq request = new TPM_Terminate_HandleReq();
			TPM_Terminate_HandleResp response = new TPM_Terminate_HandleResp();
			
			request.Sessionhandle = handle;
			TpmGeneral.SendTpmOrdinal(request, response);
			_status = response.ReturnCode;

			if(response.ReturnCode == 0)
			{
				UpdateSessionStore(handle);
				_logger.LogMessage("Session #" + Common.ValueOutput(request.Sessionhandle) + " successfully terminated",Severity.Informational);
			}
			else
			{
				_logger.LogMessage("Session #" + Common.ValueOutput(request.Sessionhandle) + " can't be terminated" + Common.NEW_LINE +
				                  "TPM_Terminate_Handle Response:" + Common.NEW_LINE + response.ToString(), Severity.Error);
			}

			return response.ReturnCode;
		}
		
		// Sends a terminate command for a set of sessions
		public int TerminateAllActiveSession()
		{
			int ok=0;

			// A terminated handle leaves _activeSessionList through TerminateSession; one the TPM
			// refuses to terminate (a session it already evicted, say) is dropped here, so the
			// loop always ends.
			while(_activeSessionList.Count > 0)
			{
				// Handles are taken from the end so that removal does not shift the index being
				// read.
				uint handle = _activeSessionList[_activeSessionList.Count - 1];
				_status = TerminateSession(handle);
				
				if(_status == 0x00)
				{
					ok++;
				}
				else
				{
					UpdateSessionStore(handle);
				}
			}
			
			return ok;
		}
		
		// Sends a terminate command for a set of sessions
		public int TerminateAllTpmSessions()
		{	
			int ok=0;
			
			TPM_KEY_HANDLE_LIST sessionListObj = _tpmAdmin.GetLoadedSessions;

			// Get loaded sessions
			if(sessionListObj.Loaded > 1)
			{
				System.Array.Sort(sessionListObj.Handle);
			}
				
			// Terminate all sessions
			for(int sessionNumber = 0; sessionNumber< (int)sessionListObj.Loaded; sessionNumber++)
			{
				if(TerminateSession(sessionListObj.Handle[sessionNumber]) == 0)
				{
					ok++;
				}
			}
				
			sessionListObj = _tpmAdmin.GetLoadedSessions;
			if(sessionListObj.Loaded == 0)
			{
				_logger.LogMessage("Terminate all sessions succeeds",Severity.Informational);
			}
			else
			{
				_logger.LogMessage("Failed to terminate all sessions", Severity.Error);
			}
			
			// The local lists are cleared even if some terminations failed, so they can miss
			// sessions that are still loaded on the chip.
			_activeOIAPSessionList.Clear();
			_activeOSAPSessionList.Clear();	
			_activeDSAPSessionList.Clear();
			_activeSessionList.Clear();
			
			return ok;
		}

		// Locattes an oiap session and add it to the session store
		public uint CreateOIAP()
		{
			TPM_OIAPReq request = new TPM_OIAPReq();
			TPM_OIAPResp response = new TPM_OIAPResp();
			
			uint availSessionsBefore = _tpmAdmin.GetAvailableAuthSessions;

			TpmGeneral.SendTpmOrdinal(request, response);
			_status = response.ReturnCode;
			
			if(response.ReturnCode == 0)
			{
				uint availSessionsAfter = _tpmAdmin.GetAvailableAuthSessions;
				// A warning only. When availSessionsBefore is 0, the uint subtraction wraps to
				// 0xFFFFFFFF, and this comparison then fails.
				if(availSessionsAfter != availSessionsBefore -1)
				{
					_logger.LogMessage("The GetCapability didn't report correctly the new number of loaded sessions",Severity.Warning);
				}
				
				LatestOiapSessionHandle = response.AuthHandle;
			
				// Outside test mode a closed session stays stored as inactive; when the chip hands
				// its handle out again, the new session takes the entry's place.
				_sessionStore[response.AuthHandle] = new SessionHandle(TpmOrdinals.TPM_Const.TPM_PID_OIAP, response.NonceEven, response.AuthHandle, _isOwnerDelegated);
				_activeOIAPSessionList.Add(response.AuthHandle);
				_activeSessionList.Add(response.AuthHandle);

				_logger.LogMessage("Total Active Session: " + TotalActive,Severity.Informational);

				return response.AuthHandle;
			}
			else
			{
				return BAD_HANDLE;
			}
		}
		
		// Locate an oiap session and add it to the session store, returning nonces
		public uint OIAP(out uint authHandle, out TPM_NONCE nonceEven)
		{
			TPM_OIAPReq request = new TPM_OIAPReq();
			TPM_OIAPResp response = new TPM_OIAPResp();
			
			uint availSessionsBefore = _tpmAdmin.GetAvailableAuthSessions;

			TpmGeneral.SendTpmOrdinal(request, response);
			_status = response.ReturnCode;
			
			if(response.ReturnCode == 0)
			{
				uint availSessionsAfter = _tpmAdmin.GetAvailableAuthSessions;
				if(availSessionsAfter != availSessionsBefore -1)
				{
					_logger.LogMessage("The GetCapability didn't report correctly the new number of loaded sessions",Severity.Warning);
				}
				
				LatestOiapSessionHandle = response.AuthHandle;
			
				_sessionStore[response.AuthHandle] = new SessionHandle(TpmOrdinals.TPM_Const.TPM_PID_OIAP, response.NonceEven, response.AuthHandle, _isOwnerDelegated);
				_activeOIAPSessionList.Add(response.AuthHandle);
				_activeSessionList.Add(response.AuthHandle);

				_logger.LogMessage("Total Active Session: " + TotalActive,Severity.Informational);

				authHandle = response.AuthHandle;
				nonceEven = response.NonceEven;
			}
			else
			{
				// On failure the out values are BAD_HANDLE and null, and the chip's return code is
				// passed back.
				authHandle = BAD_HANDLE;
				nonceEven = null;
			}
			
			return response.ReturnCode;
		}
			
		// Creates a set of oiap sessions
		public uint CreateXOIAP(int number)
		{
			for(int sessionNumber=0; sessionNumber < number; sessionNumber++)
			{
				// Stops at the first failure and returns that call's _status; sessions already
				// made stay open.
				if(BAD_HANDLE == CreateOIAP())
				{
					_logger.LogMessage(Common.ReturnCodeOutput(_status) + " Error code return - Can't create OIAP session",Severity.Warning);
					return _status;
				}
			}
			
			return (uint)0;
		}
		
		// Creates a set of osap sessions - owner entity
		public uint CreateXOSAPOwner(int number)
		{
			for(int sessionNumber=0; sessionNumber < number; sessionNumber++)
			{
				if(BAD_HANDLE == CreateOSAPOwner())
				{
					_logger.LogMessage(Common.ReturnCodeOutput(_status) + " Error code return - Can't create OSAP Owner session",Severity.Warning);
					return _status;
				}
			}
			return (uint)0;
		}
		
		// Creates a set of osap sessions - storage entity
		public uint CreateXOSAPSrk(int number)
		{
			for(int sessionNumber=0; sessionNumber < number; sessionNumber++)
			{
				if(BAD_HANDLE == CreateOSAPSrk())
				{
					_logger.LogMessage(Common.ReturnCodeOutput(_status) + " Error code return - Can't create OSAP SRK session",Severity.Warning);
					return _status;
				}
			}
			return (uint)0;
		}
		
		// Creates as much as possible oiap sessions
		public int CreateMaxOIAP()
		{
			_status = 0x00;
			// Keeps opening OIAP sessions until one fails. Only CreateOIAP sets _status, so the
			// loop stops on the first non-zero return code. The result is the number of active
			// sessions, which can include sessions that were open before this call.
			do
			{
				CreateOIAP();
			}
			while(_status ==0x00);
			
			if(TotalActive == 0)
			{
				_logger.LogMessage("Couldn't create any session - Error code: " + Common.ReturnCodeOutput(_status), Severity.Error);
			}
			
			return TotalActive;
		}

		// Locattes an osap session and add it to the session store
		public uint OSAP(ushort entityType, uint entityValue, byte[] entityAuthData, out uint authHandle, out TPM_NONCE nonceEven, out TPM_NONCE nonceEvenOSAP)
		{
			byte[] hmacResult;
			byte[] returnAppend;

			TPM_OSAPReq request = new TPM_OSAPReq();
			TPM_OSAPResp response = new TPM_OSAPResp();
			
			uint availSessionsBefore = _tpmAdmin.GetAvailableAuthSessions;
			request.EntityType = entityType;
			request.EntityValue = entityValue;
			
			// The odd OSAP nonce is filled with fresh random bytes on every call, so two sessions
			// on the same entity get different shared secrets.
			System.Security.Cryptography.RandomNumberGenerator rb1 = System.Security.Cryptography.RandomNumberGenerator.Create();
			rb1.GetBytes(request.NonceOddOSAP.Nonce);
			
			TpmGeneral.SendTpmOrdinal(request, response);
			
			if(response.ReturnCode == 0)
			{
				uint availSessionsAfter = _tpmAdmin.GetAvailableAuthSessions;
				if(availSessionsAfter != availSessionsBefore -1)
				{
					_logger.LogMessage("The GetCapability didn't report correctly the new number of loaded sessions",Severity.Warning);
				}
				
				//                         nonce             ||          nonce
				//            |----- nonceEvenOSAP (20 bytes) ---- nonceOddOSAP (20 bytes) ---| 
				
				MemoryStream inAppMemStr = new MemoryStream();
				inAppMemStr.Write(response.NonceEvenOSAP.Nonce ,0,response.NonceEvenOSAP.Nonce.Length);
				inAppMemStr.Write(request.NonceOddOSAP.Nonce,0,request.NonceOddOSAP.Nonce.Length);
				returnAppend = inAppMemStr.ToArray();
				inAppMemStr.Close();
				hmacResult = TpmCrypto.CreateHMACSHA1(entityAuthData, returnAppend);

				LatestOsapSessionHandle = response.AuthHandle;
			
				_sessionStore[response.AuthHandle] = new SessionHandle(TpmOrdinals.TPM_Const.TPM_PID_OSAP, response.NonceEven, response.AuthHandle, hmacResult, entityAuthData, entityType, entityValue, _isOwnerDelegated);
				_activeOSAPSessionList.Add(response.AuthHandle);
				_activeSessionList.Add(response.AuthHandle);

				_logger.LogMessage("Total Active Session: " + TotalActive,Severity.Informational);
				authHandle = response.AuthHandle;
				nonceEven = response.NonceEven;
				nonceEvenOSAP = response.NonceEvenOSAP;
			}
			else
			{
				authHandle = BAD_HANDLE;
				nonceEvenOSAP = null;
				nonceEven = null;
			}
			
			return response.ReturnCode;
		}
				
		// Locattes an osap session and add it to the session store
		public uint CreateOSAP(ushort entityType, uint entityValue, byte[] entityAuthData)
		{	
			byte[] hmacResult;
			byte[] returnAppend;

			TPM_OSAPReq request = new TPM_OSAPReq();
			TPM_OSAPResp response = new TPM_OSAPResp();
			
			uint availSessionsBefore = _tpmAdmin.GetAvailableAuthSessions;
			request.EntityType = entityType;
			request.EntityValue = entityValue;
			
			System.Security.Cryptography.RandomNumberGenerator rb1 = System.Security.Cryptography.RandomNumberGenerator.Create();
			rb1.GetBytes(request.NonceOddOSAP.Nonce);
			
			TpmGeneral.SendTpmOrdinal(request, response);
			
			if(response.ReturnCode == 0)
			{
				uint availSessionsAfter = _tpmAdmin.GetAvailableAuthSessions;
				if(availSessionsAfter != availSessionsBefore -1)
				{
					_logger.LogMessage("The GetCapability didn't report correctly the new number of loaded sessions",Severity.Warning);
				}
				
				
				//                         nonce             ||          nonce
				//            |----- nonceEvenOSAP (20 bytes) ---- nonceOddOSAP (20 bytes) ---| 
				
				MemoryStream inAppMemStr = new MemoryStream();
				byte[] evenNonce = response.NonceEvenOSAP.Nonce; 
				byte[] oddNonce = request.NonceOddOSAP.Nonce;
				
				inAppMemStr.Write(evenNonce ,0, evenNonce.Length);
				inAppMemStr.Write(oddNonce, 0, oddNonce.Length);
				
				returnAppend = inAppMemStr.ToArray();
				inAppMemStr.Close();
				hmacResult = TpmCrypto.CreateHMACSHA1(entityAuthData, returnAppend);
			
				LatestOsapSessionHandle = response.AuthHandle;
				
				_sessionStore[response.AuthHandle] = new SessionHandle(TpmOrdinals.TPM_Const.TPM_PID_OSAP, response.NonceEven, response.AuthHandle, hmacResult /* Shared Secret */, entityAuthData, entityType, entityValue, _isOwnerDelegated);
				_activeOSAPSessionList.Add(response.AuthHandle);
				_activeSessionList.Add(response.AuthHandle);

				_logger.LogMessage("Total Active Session: " + TotalActive,Severity.Informational);

				return response.AuthHandle;
			}
			
			// _status is set only on failure here. On success it keeps whatever value it had
			// before.
			_status = response.ReturnCode;
			return BAD_HANDLE;
		}
		
		#region Owner
		
		// Locates an osap session for owner key and add it to the session store, option between encryption scheme for AES, XOR is the default value
		public uint CreateOSAPOwner(byte[] entityAuthData, params ushort[] adipEncryptionScheme)
		{
			// Without a scheme, or when the chip lacks AES OSAP support, plain owner OSAP is used.
			// The scheme is ORed into the entity type, and more than one scheme gives BAD_HANDLE.
			if(adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
			{
				return CreateOSAP(TpmOrdinals.TPM_Const.TPM_ET_OWNER, 0, entityAuthData);
			}
			else if(adipEncryptionScheme.Length == 1)
			{
				return CreateOSAP((ushort)(TpmOrdinals.TPM_Const.TPM_ET_OWNER | adipEncryptionScheme[0]), 0, entityAuthData);
			}
			
			return BAD_HANDLE;
		}
		
		// Locates an osap session for owner key and add it to the session store, option between encryption scheme for AES, XOR is the default value
		public uint CreateOSAPOwner(params ushort[] adipEncryptionScheme)
		{
			if(adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
			{
				return CreateOSAP(TpmOrdinals.TPM_Const.TPM_ET_OWNER, 0, _tpmConfig.ConfAdmin.OwnerAuthData);
			}
			else if(adipEncryptionScheme.Length == 1)
			{
				return CreateOSAP((ushort)(TpmOrdinals.TPM_Const.TPM_ET_OWNER | adipEncryptionScheme[0]), 0, _tpmConfig.ConfAdmin.OwnerAuthData);
			}
			
			return BAD_HANDLE;
		}
		#endregion
		#endregion
	}
}
