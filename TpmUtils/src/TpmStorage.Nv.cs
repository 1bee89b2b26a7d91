/*
 * Wraps the TPM non-volatile storage commands: directory writes, defining and deleting NV spaces,
 * reading and writing NV values, and locking and unlocking storage. Each method fills a fresh
 * request object and sends it in one of three ways: unauthenticated with the plain request tag,
 * through an OIAP session, or through an OSAP session made by _tpmSession. It then returns the
 * response's return code or data. Many methods copy the TPM return code into the shared _status
 * field. Successful unowned defines and writes bump the configured NoOwnerNvWrite counter.
 * DeleteSpace, ClearAllNvSpace, NvLocked and SetGlobalLock are built on the DefineSpace and
 * WriteValue overloads and on _tpmAdmin flag queries.
 */
using System;
using System.Security.Cryptography;
using Utils;
using System.Security.Cryptography.X509Certificates;
using TPMConfig;
using TpmOrdinals;
using DataEnum = TpmOrdinals.DataEnum;
using DataStructure = TpmOrdinals.DataStructure;
using Ordinals = TpmOrdinals.Ordinals;

namespace TpmUtils
{
    public partial class TpmStorage : TpmUtils
    {
        ///<summary>
        ///Writes data in the specified directory location using a caller defined authentication handle        ///</summary>
        public uint DirWriteAuth(uint dirIndex, DataStructure.TPM_DIGEST newContents, uint authHandle)
        {
            // Request and response objects are created on every call and nothing is kept on this
            // instance afterwards; only the response's ReturnCode leaves the method.
            Ordinals.Request.TPM_DirWriteAuthReq dirWriteAuthRequest = new Ordinals.Request.TPM_DirWriteAuthReq();
            Ordinals.Response.TPM_DirWriteAuthResp dirWriteAuthResponse = new Ordinals.Response.TPM_DirWriteAuthResp();


            dirWriteAuthRequest.dirIndex = dirIndex;
            dirWriteAuthRequest.newContents = newContents;

            // If the authentication is from an OIAP session, the owner auth shall be passed as the third parameter.
            // Otherwise, the authentication internally calculated is from an OSAP session.
            if (_tpmSession.IsOIAPSession(authHandle))
                TpmGeneral.SendTpmOrdinal(dirWriteAuthRequest, dirWriteAuthResponse, authHandle,
                                          _tpmConfig.ConfAdmin.OwnerAuthData);
            else
                TpmGeneral.SendTpmOrdinal(dirWriteAuthRequest, dirWriteAuthResponse, authHandle);

            // Unlike most methods here, neither DirWriteAuth overload updates _status, so callers
            // must use the returned code.
            return dirWriteAuthResponse.ReturnCode;
        }

        ///<summary>
        ///Writes data in the specified directory location using OSAP or OIAP        ///</summary>
        public uint DirWriteAuth(uint dirIndex, Byte[] newContents, bool isOsap)
        {
            // authHandle is only given a value on the OSAP path; the OIAP send takes no handle
            // here.
            uint authHandle = 0;
            Ordinals.Request.TPM_DirWriteAuthReq dirWriteAuthRequest = new Ordinals.Request.TPM_DirWriteAuthReq();
            Ordinals.Response.TPM_DirWriteAuthResp dirWriteAuthResponse = new Ordinals.Response.TPM_DirWriteAuthResp();

            dirWriteAuthRequest.dirIndex = dirIndex;
            // The caller's bytes become the Digest of the request's existing newContents structure
            // rather than a new digest object.
            dirWriteAuthRequest.newContents.Digest = newContents;

            if (isOsap)
            {
                // A new owner OSAP session is created on every call. A result of uint.MaxValue
                // marks a failed creation and is passed straight back as the method result in
                // place of a TPM return code.
                authHandle = _tpmSession.CreateOSAPOwner();
                if (authHandle == uint.MaxValue)
                {
                    _logger.LogMessage("Failed to create a new OIAP session", Message.Severity.Error);
                    return uint.MaxValue;
                }
                _logger.LogMessage("OIAP session created, Handle # " + authHandle.ToString("X"));
                // Sending through the OSAP helper uses the handle just created; no flush of that
                // session is done in this method.
                _tpmSession.SendTpmOrdinalUsingOSAP(dirWriteAuthRequest, dirWriteAuthResponse, authHandle);
            }

            else
            {
                // With isOsap false, no owner secret is passed, so the OIAP helper's no-argument
                // form is used.
                _tpmSession.SendTpmOrdinalUsingOIAP(dirWriteAuthRequest, dirWriteAuthResponse);
            }
            
            return dirWriteAuthResponse.ReturnCode;
        }



        ///<summary>
        /// Utility function to delete NV spaces with index @index@
        ///</summary>
        public uint DeleteSpace(uint index)
        {
            // A delete is expressed as a define of the target index with DataSize 0. It goes
            // through the boolean DefineSpace overload and passes a default TPM_AUTHDATA as the
            // auth value.
            DataStructure.TPM_NV_DATA_PUBLIC defInfo = new DataStructure.TPM_NV_DATA_PUBLIC();
            defInfo.DataSize = 0;
            defInfo.NvIndex = index;

            // Physical enable and physical presence are set before the define. Their return codes
            // are ignored, so a failure here only shows up in DefineSpace's result.
            _tpmAdmin.PhysicalEnable();
            _tpmAdmin.PhysicalPresencePresent(DataEnum.TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
            // With an owner, the delete runs through an owner OSAP session (isSession true).
            // Without one, it is sent as an unauthenticated command. AES is never requested.
            if (_tpmAdmin.GetOwner)
                return DefineSpace(defInfo, new DataStructure.TPM_AUTHDATA(), true, false);
            else
                return DefineSpace(defInfo, new DataStructure.TPM_AUTHDATA(), false, false);
        }

        ///<summary>
        /// Getter for an array containing all NV indices by value
        ///</summary>
        public uint[] GetAllNvIndex
        {
            get
            {
                byte[] results;
                // TPM_CAP_NV_LIST returns a flat byte list holding four bytes per defined NV
                // index. The property re-queries the TPM on every access.
                _tpmAdmin.GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_NV_LIST, null, out results);
                if (results == null)
                    return null;
                // Integer division drops trailing bytes that don't make a whole index: 10 bytes
                // give 2 indices, and the last 2 bytes are ignored. An empty byte array gives an
                // empty result, not null.
                uint[] nvIndexArray = new uint[results.Length / sizeof(uint)];
                for (int i = 0; i < nvIndexArray.Length; i++)
                {
                    // Bytes are combined most significant first, so 0x00,0x01,0x00,0x02 becomes
                    // 0x00010002. A first byte of 0x80 or more makes the int negative, and the
                    // uint cast keeps the same bits in C#'s default unchecked context.
                    nvIndexArray[i] = (uint)(results[i * 4] << 24 | results[i * 4 + 1] << 16
                                            | results[i * 4 + 2] << 8 | results[i * 4 + 3]);
                }
                return nvIndexArray;
            }
        }

        ///<summary>
        /// Deletes all NV indexes
        ///</summary>
        public int ClearAllNvSpace()
        {
            // Returns how many listed indices remain undeleted, or -1 when no index list could be
            // read.
            _logger.LogMessage("Clearing all NV space");
            uint[] nvIndexArray = GetAllNvIndex;
            int successCount = 0;
            // permissions decides below whether indices with the D bit set are skipped; only its
            // NvLocked field is consulted.
            DataStructure.TPM_PERMANENT_FLAGS permissions;
            if (_tpmAdmin.GetTPM_PERMANENT_FLAGS(out permissions) != (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
            {
                //If the GetTPM_PERMANENT_FLAGS ordinal fails, conclude that Tpm may not be locked so 
                //try to delete all NV indices.
                permissions = new DataStructure.TPM_PERMANENT_FLAGS();
                permissions.NvLocked = 0;
            }
            // -1 separates "no index list" from a count of 0. An empty list is not null and gives
            // 0.
            if (nvIndexArray == null)
                return -1;
            foreach (uint nvIndex in nvIndexArray)
            {
                //Do not try to clear NV space 0x10000001
                if (nvIndex == 0x10000001)
                {
                    // This index counts as a success without any delete attempt, so it never adds
                    // to the undeleted count.
                    successCount++;
                    continue;
                }
                //Do not try to clear indices with D bit set, if the TPM is locked(no clear pp)
                if ((nvIndex & DBIT) == DBIT && permissions.NvLocked == 1)
                {
                    // Skipped D-bit indices are not counted as successes, so each one raises the
                    // returned undeleted count by one.
                    continue;
                }
                // Each delete is independent; a failed delete is logged with its return code and
                // the loop moves on to the next index.
                uint result = DeleteSpace(nvIndex);
                if (result != (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Couldn't clear NV index " + TpmOrdinals.Utils.Common.ValueOutput(nvIndex) + ": " +
                                       (DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE)result, Message.Severity.Warning);
                }
                else
                    successCount++;
            }
            _logger.LogMessage((nvIndexArray.Length - successCount) + " NV indices left undeleted");
            // Example: with 5 indices, where one is 0x10000001, one is a D-bit index on a locked
            // TPM, one delete fails and two succeed, successCount is 3 and the result is 5 - 3 =
            // 2.
            return nvIndexArray.Length - successCount;
        }

        ///<summary>
        ///Defines space for writing NV data.
        ///Permission is granted based on the authentication argument passed in
        ///</summary>
        public uint DefineSpace(DataStructure.TPM_NV_DATA_PUBLIC pubInfo, DataStructure.TPM_AUTHDATA encAuth, uint authHandle)
        {
            // This overload takes a caller-owned session handle and never creates or flushes a
            // session itself.
            Ordinals.Request.TPM_NV_DefineSpaceReq defineSpaceRequest = new Ordinals.Request.TPM_NV_DefineSpaceReq();
            Ordinals.Response.TPM_NV_DefineSpaceResp defineSpaceResponse = new Ordinals.Response.TPM_NV_DefineSpaceResp();

            defineSpaceRequest.PubInfo = pubInfo;
            // uint.MaxValue as authHandle selects an unauthenticated define: the tag is switched
            // to the plain request-command tag, and encAuth is not placed in the request.
            if (authHandle == uint.MaxValue)
            {
                defineSpaceRequest.Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(defineSpaceRequest, defineSpaceResponse);
            }
            else
            {
                // The new auth value is wrapped in a new TPM_AUTHDATA and encrypted against the
                // given session before the send.
                defineSpaceRequest.EncAuth = _tpmSession.EncryptAuthData(new DataStructure.TPM_AUTHDATA(encAuth.AuthData),
                                                                         authHandle);
                TpmGeneral.SendTpmOrdinal(defineSpaceRequest, defineSpaceResponse, authHandle);
            }
            // A failed define returns here before the counter, the capability check or _status are
            // touched, so _status keeps its previous value.
            if (defineSpaceResponse.ReturnCode != (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
                return defineSpaceResponse.ReturnCode;
            if (defineSpaceResponse.Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RSP_COMMAND
                && defineSpaceResponse.ReturnCode == (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS
                && !_tpmAdmin.GetOwner)
            {
                // Each successful define without an owner increments NoOwnerNvWrite, and the
                // warning only fires at 64 or more. Example: a count of 63 gives no warning and
                // becomes 64; the next success warns and becomes 65.
                if (_tpmConfig.ConfStorage.NoOwnerNvWrite >= 64)
                    _logger.LogMessage("Succeeded in writing despite noOwnerNVWrite = " + _tpmConfig.ConfStorage.NoOwnerNvWrite,
                                       Message.Severity.Warning);
                _tpmConfig.ConfStorage.NoOwnerNvWrite += 1;
            }
            // 0xFFFFFFFF is the index NvLocked defines. Capability verification is skipped for it
            // but runs for every other successfully defined index.
            if (pubInfo.NvIndex != 0xFFFFFFFF)
                VerifyCapabilities(pubInfo);
            _status = defineSpaceResponse.ReturnCode;
            return defineSpaceResponse.ReturnCode;
        }
        ///<summary>
        ///Utility function that defines NV space with key parameters
        ///</summary>
        public uint DefineSpace(uint index, uint dataSize, uint permission, DataStructure.TPM_AUTHDATA encData, bool isSession, params bool[] isAes)
        {
            // Builds a TPM_NV_DATA_PUBLIC from the loose arguments; any field not set here keeps
            // the value given by its constructor.
            DataStructure.TPM_NV_DATA_PUBLIC pubInfo = new DataStructure.TPM_NV_DATA_PUBLIC();
            pubInfo.DataSize = dataSize;
            pubInfo.NvIndex = index;
            pubInfo.Permission = new DataStructure.TPM_NV_ATTRIBUTES();
            pubInfo.Permission.Attributes = permission;

            // isAes is an optional trailing flag. With no extra argument it is false, and only the
            // first extra value is read.
            return DefineSpace(pubInfo, encData, isSession, (isAes.Length > 0) && isAes[0]);
        }
        ///<summary>
        ///Defines space for writing NV data.
        ///Permission is granted based on the session type(OIAP or OSAP/DSAP)
        ///</summary>
        public uint DefineSpace(DataStructure.TPM_NV_DATA_PUBLIC pubInfo, DataStructure.TPM_AUTHDATA encAuth, bool isSession, bool isAes)
        {
            Ordinals.Request.TPM_NV_DefineSpaceReq defineSpaceRequest = new Ordinals.Request.TPM_NV_DefineSpaceReq();
            Ordinals.Response.TPM_NV_DefineSpaceResp defineSpaceResponse = new Ordinals.Response.TPM_NV_DefineSpaceResp();
            // authHandle stays 0 on the unauthenticated path; it is only used when isSession
            // creates an owner OSAP session.
            uint authHandle = 0;
            // EncAuth first gets the plain auth bytes. The session path replaces it with the
            // encrypted form, while the unauthenticated path sends it as set here.
            defineSpaceRequest.EncAuth.AuthData = encAuth.AuthData;
            defineSpaceRequest.PubInfo = pubInfo;

            if (isSession)
            {
                // With isAes, the owner OSAP session is created with the extra argument 0x0600;
                // otherwise the no-argument form is used.
                if (isAes)
                    authHandle = _tpmSession.CreateOSAPOwner(0x0600);
                else
                    authHandle = _tpmSession.CreateOSAPOwner();

                // The encryption uses the session just created, so it must come after
                // CreateOSAPOwner and before the send.
                defineSpaceRequest.EncAuth = _tpmSession.EncryptAuthData(new DataStructure.TPM_AUTHDATA(encAuth.AuthData), authHandle);
                TpmGeneral.SendTpmOrdinal(defineSpaceRequest, defineSpaceResponse, authHandle);
                // A response with ContinueAuthSession nonzero is logged as an error, but the
                // method continues and may flush the session further down.
                if (defineSpaceResponse.Trailer1.ContinueAuthSession != 0)
                    _logger.LogMessage("ContinueAuthSession was not set to FALSE!", Message.Severity.Error);
            }
            else
            {
                defineSpaceRequest.Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(defineSpaceRequest, defineSpaceResponse);
            }
            // The NoOwnerNvWrite rule is the same as in the handle overload: it counts only
            // successful responses with the plain response tag when there is no owner.
            if (defineSpaceResponse.Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RSP_COMMAND
               && defineSpaceResponse.ReturnCode == (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
            {
                if (!_tpmAdmin.GetOwner)
                {
                    if (_tpmConfig.ConfStorage.NoOwnerNvWrite >= 64)
                        _logger.LogMessage("Succeeded in writing despite noOwnerNVWrite = " + _tpmConfig.ConfStorage.NoOwnerNvWrite,
                                           Message.Severity.Warning);
                    _tpmConfig.ConfStorage.NoOwnerNvWrite += 1;
                }
            }

            // Unlike the handle overload, _status is set before the failure return, so it also
            // reflects failed defines.
            _status = defineSpaceResponse.ReturnCode;
            if (defineSpaceResponse.ReturnCode != (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
                return defineSpaceResponse.ReturnCode;
            //If the TPM returns success and ContinueAuthSession = TRUE, flush the session
            if (defineSpaceResponse.Trailer1.ContinueAuthSession == 1)
                TpmGeneral.VerifyErrorCode(_tpmSession.FlushSession(defineSpaceRequest.Trailer1.AuthHandle),
                                           DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS, "Flushing session after DefineSpace");

            // As in the other overload, the index NvLocked uses (0xFFFFFFFF) is excluded from
            // capability verification.
            if (pubInfo.NvIndex != 0xFFFFFFFF)
                VerifyCapabilities(pubInfo);

            return defineSpaceResponse.ReturnCode;
        }
        ///<summary>
        ///Function to read a defined NV value using OSAP
        ///</summary>
        public byte[] ReadValueUsingOsap(uint nvIndex, uint offset, uint dataSize, params DataStructure.TPM_AUTHDATA[] authData)
        {
            // isAuth1 is true, so the read is always session-authorised. The first authData entry,
            // if any, is handed to owner OSAP session creation in place of the no-argument form.
            return ReadValue(nvIndex, offset, dataSize, true, true, authData);
        }
        ///<summary>
        ///Function to read a defined NV value using OIAP
        ///</summary>
        public byte[] ReadValueUsingOiap(uint nvIndex, uint offset, uint dataSize, params DataStructure.TPM_AUTHDATA[] authData)
        {
            // Same as the OSAP wrapper, but authData, if given, goes to the OIAP send instead of
            // to session creation.
            return ReadValue(nvIndex, offset, dataSize, false, true, authData);
        }
        ///<summary>
        ///Function to read a defined NV value using OIAP or OSAP
        ///</summary>
        public byte[] ReadValue(uint nvIndex, uint offset, uint dataSize, bool isOsap, bool isAuth1, params DataStructure.TPM_AUTHDATA[] authData)
        {
            // Returns the response data, or null on session failure; the TPM return code is left
            // in _status.
            Ordinals.Request.TPM_NV_ReadValueReq readValueRequest = new Ordinals.Request.TPM_NV_ReadValueReq();
            Ordinals.Response.TPM_NV_ReadValueResp readValueResponse = new Ordinals.Response.TPM_NV_ReadValueResp();
            uint authHandle = 0;

            readValueRequest.NvIndex = nvIndex;
            readValueRequest.Offset = offset;
            readValueRequest.DataSize = dataSize;
            // With isAuth1 false, isOsap and authData are ignored and an unauthenticated read is
            // sent.
            if (isAuth1)
            {
                if (isOsap)
                {
                    // Only the first authData entry is used; any further entries are ignored.
                    if (authData.Length != 0)
                        authHandle = _tpmSession.CreateOSAPOwner(authData[0].AuthData);
                    else
                        authHandle = _tpmSession.CreateOSAPOwner();
                    if (authHandle == uint.MaxValue)
                    {
                        _logger.LogMessage("Failed to create a new OSAP session", Message.Severity.Error);
                        // A failed session creation returns null and leaves _status unchanged from
                        // the previous call.
                        return null;
                    }
                    _logger.LogMessage("OSAP session created, Handle # " + authHandle.ToString("X"));
                    _tpmSession.SendTpmOrdinalUsingOSAP(readValueRequest, readValueResponse, authHandle);
                }
                else
                {
                    if (authData.Length == 0)
                        _tpmSession.SendTpmOrdinalUsingOIAP(readValueRequest, readValueResponse);
                    else
                        _tpmSession.SendTpmOrdinalUsingOIAP(readValueRequest, readValueResponse, authData[0].AuthData);
                }
            }
            else
            {//NVData reads can be authenticated as well as unauthenticated depending on the NV Permission Info
                readValueRequest.Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(readValueRequest, readValueResponse);
            }
            _status = readValueResponse.ReturnCode;
            // The size check only logs; the array is returned whatever its length. For example,
            // DataSize 8 with 6 bytes of data logs "Wrong DataSize" and still returns the 6 bytes.
            if (readValueResponse.Data != null && readValueResponse.Data.Length != readValueResponse.DataSize)
                _logger.LogMessage("Wrong DataSize", Message.Severity.Error);
            return readValueResponse.Data;
        }
        ///<summary>
        ///Function to read a defined NV value, given a handle of an authentication  session
        ///If no session is passed, settings for Nv Permission are to be an unauthenticated read.
        ///</summary>
        public uint ReadValue(uint nvIndex, uint offset, uint dataSize, out Byte[] data, params uint[] authHandle)
        {
            // data must be assigned as an out parameter; it starts as null and is overwritten with
            // the response data before the return.
            data = null;
            Ordinals.Request.TPM_NV_ReadValueReq readValueRequest = new Ordinals.Request.TPM_NV_ReadValueReq();
            Ordinals.Response.TPM_NV_ReadValueResp readValueResponse = new Ordinals.Response.TPM_NV_ReadValueResp();

            readValueRequest.NvIndex = nvIndex;
            readValueRequest.Offset = offset;
            readValueRequest.DataSize = dataSize;
            // Only the first handle is used, and an empty params array means an unauthenticated
            // read.
            if (authHandle.Length != 0)
            {
                // OSAP and DSAP handles are sent with the handle itself. Any other handle is
                // treated as OIAP, and its AuthData is looked up in SessionStore, so that handle
                // must be present there.
                if (_tpmSession.IsOSAPSession(authHandle[0]) ||
                         _tpmSession.IsDSAPSession(authHandle[0]))
                    //For OIAP the authAndNextNonce is automatically taken from the session table
                    TpmGeneral.SendTpmOrdinal(readValueRequest, readValueResponse, authHandle[0]);
                else
                    _tpmSession.SendTpmOrdinalUsingOIAP(readValueRequest, readValueResponse,
                        _tpmSession.SessionStore[authHandle[0]].AuthData);
            }
            else
            {
                //NVData reads can be authenticated as well as unauthenticated depending on the NV Permission Info
                readValueRequest.Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(readValueRequest, readValueResponse);
            }
            // The TPM return code goes to both _status and the return value, while the data goes
            // out through the out parameter.
            _status = readValueResponse.ReturnCode;
            if (readValueResponse.Data != null && readValueResponse.Data.Length != readValueResponse.DataSize)
                _logger.LogMessage("Wrong DataSize", Message.Severity.Error);
            data = readValueResponse.Data;
            return readValueResponse.ReturnCode;
        }

        /// <summary>
        /// Reads through the owner-independent auth variant of the read command. With isOsap, an
        /// OSAP session bound to nvIndex is created from authData; otherwise authData is sent
        /// through OIAP.
        /// </summary>
        public byte[] ReadValueAuth(uint nvIndex, uint offset, uint dataSize,
                                         DataStructure.TPM_AUTHDATA authData, bool isOsap, bool isAes)
        {
            Ordinals.Request.TPM_NV_ReadValueAuthReq readValueRequest = new Ordinals.Request.TPM_NV_ReadValueAuthReq();
            Ordinals.Response.TPM_NV_ReadValueAuthResp readValueResponse = new Ordinals.Response.TPM_NV_ReadValueAuthResp();
            uint authHandle = 0;

            readValueRequest.NvIndex = nvIndex;
            readValueRequest.Offset = offset;
            readValueRequest.DataSize = dataSize;
            if (isOsap)
            {
                authHandle = _tpmSession.CreateOSAPNv(authData.AuthData, nvIndex); ;
                // A failed session creation sets _status to uint.MaxValue and returns null, so
                // callers can tell it apart from a TPM failure by checking _status.
                if (authHandle == uint.MaxValue)
                {
                    _logger.LogMessage("Failed to create a new OSAP session", Message.Severity.Error);
                    _status = uint.MaxValue;
                    return null;
                }
                _logger.LogMessage("OSAP session created, Handle # " + authHandle.ToString("X"));
                _tpmSession.SendTpmOrdinalUsingOSAP(readValueRequest, readValueResponse, authHandle);
            }
            else
                _tpmSession.SendTpmOrdinalUsingOIAP(readValueRequest, readValueResponse, authData.AuthData);

            _status = readValueResponse.ReturnCode;
            // As in ReadValue, a length mismatch between Data and DataSize is only logged, and the
            // data is returned unchanged.
            if (readValueResponse.Data != null && readValueResponse.Data.Length != readValueResponse.DataSize)
                _logger.LogMessage("Wrong DataSize", Message.Severity.Error);
            return readValueResponse.Data;
        }
        ///<summary>
        /// Utility function to lock and unlock NV/nv storage
        ///</summary>
        public uint NvLocked(bool isLocked)
        {
            // With isLocked true, the method defines index 0xFFFFFFFF with size 0 and PCR0
            // selected for read and write. The define is unauthenticated and uses a 20-byte auth
            // buffer.
            DataStructure.TPM_NV_DATA_PUBLIC pubInfo = new DataStructure.TPM_NV_DATA_PUBLIC();
            if (isLocked)
            {
                pubInfo.NvIndex = 0xFFFFFFFF;
                pubInfo.DataSize = 0;
                pubInfo.PcrInfoRead.PcrSelection = TpmReporting.GetPCRSelection((int)DataEnum.PCRs.PCR0);
                pubInfo.PcrInfoWrite.PcrSelection = TpmReporting.GetPCRSelection((int)DataEnum.PCRs.PCR0);
                return DefineSpace(pubInfo, new DataStructure.TPM_AUTHDATA(new byte[20]), false, false);
            }
            // With isLocked false, unlocking only acts when the permanent NvLocked flag is 1;
            // otherwise success is returned without any TPM change.
            DataStructure.TPM_PERMANENT_FLAGS pFlags;
            _tpmAdmin.GetTPM_PERMANENT_FLAGS(out pFlags);
            DataStructure.TPM_STCLEAR_FLAGS stFlags;
            _tpmAdmin.GetTPM_STCLEAR_FLAGS(out stFlags);
            if (pFlags.NvLocked == 1)
            {
                uint result;
                // The clear method is chosen from the flags: RevokeTrust when EnableRevokeEK is 1,
                // otherwise OwnerClear when DisableOwnerClear is 0, otherwise ForceClear.
                if (pFlags.EnableRevokeEK == 1)
                    result = _tpmReporting.RevokeTrust();
                else if (pFlags.DisableOwnerClear == 0)
                    result = _tpmAdmin.OwnerClear();
                else result = _tpmAdmin.ForceClear(true);
                // A failed clear returns its code right away, and SetToS1 is not attempted.
                if (result != (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to clear" + TpmOrdinals.Utils.Common.ReturnCodeOutput(result), Message.Severity.Warning);
                    return result;
                }
                _logger.LogMessage("Cleared TPM");
                // After a successful clear, the caller receives the result of SetToS1 rather than
                // the clear's code.
                return _tpmAdmin.SetToS1();
            }
            return (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS;
        }
        ///<summary>
        ///Sets bGlobalLock Global Setting
        ///</summary>
        public bool SetGlobalLock(bool v)
        {
            // Returns whether bGlobalLock ends up equal to v. If it already matches, true is
            // returned and no TPM command is sent.
            DataStructure.TPM_STCLEAR_FLAGS stFlags;
            _tpmAdmin.GetTPM_STCLEAR_FLAGS(out stFlags);
            _logger.LogMessage("Changing bGlobalLock to " + v + "; currently is " + (stFlags.BGlobalLock == 1));
            if ((stFlags.BGlobalLock == 1) == v)
                return true;

            if (!v)
            {
                // Clearing is done by restarting the platform and re-running TPMInit, then the
                // flags are re-read to confirm bGlobalLock is 0.
                TpmGeneral.RestartPlatform();
                _tpmAdmin.TPMInit();
                _tpmAdmin.GetTPM_STCLEAR_FLAGS(out stFlags);
                if (stFlags.BGlobalLock != 0)
                    _logger.LogMessage("bGlobalLock did not set to false after platform restart", Message.Severity.Error);
                return stFlags.BGlobalLock == 0;
            }
            // Setting is done by an unauthenticated zero-length WriteValue to index 0. Its result
            // is checked against success, then the flags are re-read to confirm bGlobalLock is 1.
            uint result = WriteValue(0, 0, 0, new Byte[0], false, false);
            TpmGeneral.VerifyErrorCode(result, "Trying to WriteValue(index=TPM_NV_INDEX0, dataSize=0)",
                                       DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS);
            _tpmAdmin.GetTPM_STCLEAR_FLAGS(out stFlags);
            if (stFlags.BGlobalLock == 0)
                _logger.LogMessage("Failed to set bGlobalLock = TRUE!", Message.Severity.Error);
            return stFlags.BGlobalLock == 1;
        }


        ///<summary>
        ///Writes data to an NV space using OSAP.
        ///<param name="nvIndex"></param> is the NV Defined index to which data is written
        ///<param name="offset"></param> Offset from which data is written
        ///<param name="dataSize"></param> Size of the data in bytecount that is written
        ///<param name="data"></param> byte array of data to write
        ///</summary>
        public uint WriteValueUsingOSAP(uint nvIndex, uint offset, uint dataSize, Byte[] data)
        {
            // Both wrappers pass isAuth1 true and no authData, so the no-argument forms of session
            // creation and the OIAP send are used.
            return WriteValue(nvIndex, offset, dataSize, data, true, true);
        }
        ///<summary>
        ///Writes data to an NV space using OIAP
        ///<param name="nvIndex"></param> is the NV Defined index to which data is written
        ///<param name="offset"></param> Offset from which data is written
        ///<param name="dataSize"></param> Size of the data in bytecount that is written
        ///<param name="data"></param> byte array of data to write
        ///</summary>
        public uint WriteValueUsingOIAP(uint nvIndex, uint offset, uint dataSize, Byte[] data)
        {
            // The OIAP wrapper differs from the OSAP one only by passing isOsap false.
            return WriteValue(nvIndex, offset, dataSize, data, false, true);
        }
        ///<summary>
        //Writes data to an NV space.
        //AuthHandle can be zero, if no authorization is required to write data i.e. WRITE_STCLEAR = true or
        //otherwise can be an OIAP or OSAP generated session.
        ///</summary>
        public uint WriteValue(uint nvIndex, uint offset, uint dataSize, Byte[] data, uint authHandle)
        {
            Ordinals.Request.TPM_NV_WriteValueReq writeValueRequest = new Ordinals.Request.TPM_NV_WriteValueReq();
            Ordinals.Response.TPM_NV_WriteValueResp writeValueResponse = new Ordinals.Response.TPM_NV_WriteValueResp();

            writeValueRequest.NvIndex = nvIndex;
            writeValueRequest.Offset = offset;
            writeValueRequest.DataSize = dataSize;
            writeValueRequest.Data = data;
            // Ownership, not authHandle, picks the path. With an owner, the handle is used as OIAP
            // if the session store reports it as OIAP, and as OSAP otherwise. Without an owner,
            // the handle is ignored and the write is unauthenticated.
            if (_tpmAdmin.GetOwner)
            {

                // For OIAP, the AuthData stored under that handle in SessionStore is supplied, so
                // the handle must already be in the store.
                if (_tpmSession.IsOIAPSession(authHandle))
                    _tpmSession.SendTpmOrdinalUsingOIAP(writeValueRequest, writeValueResponse,
                                                        _tpmSession.SessionStore[authHandle].AuthData);
                //For OIAP the authAndNextNonce is automatically taken from the session table
                else
                    _tpmSession.SendTpmOrdinalUsingOSAP(writeValueRequest, writeValueResponse, authHandle);
            }
            else
            {
                //Nv Writes can be authenticated, or unauthenticated
                //If it is Write_defineSpace Pcr may not be set and WriteInit could be zero, so unauthenticated write will work
                writeValueRequest.Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(writeValueRequest, writeValueResponse);
            }
            _status = writeValueResponse.ReturnCode;
            // Same counting rule as the define paths: a successful response with the plain
            // response tag and no owner increments NoOwnerNvWrite and warns at 64 or more.
            if (writeValueResponse.Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RSP_COMMAND
                && writeValueResponse.ReturnCode == (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
            {
                if (!_tpmAdmin.GetOwner)
                {
                    if (_tpmConfig.ConfStorage.NoOwnerNvWrite >= 64)
                        _logger.LogMessage("Succeeded in writing despite noOwnerNVWrite = " + _tpmConfig.ConfStorage.NoOwnerNvWrite,
                                           Message.Severity.Warning);
                    _tpmConfig.ConfStorage.NoOwnerNvWrite += 1;
                }
            }
            return writeValueResponse.ReturnCode;
        }
        ///<summary>
        //Writes data to an NV space.
        //isAuth1 - authorized write, using OSAP if isOsap is set, otherwise OIAP
        //otherwise - unauthorized write
        ///</summary>
        public uint WriteValue(uint nvIndex, uint offset, uint dataSize, Byte[] data, bool isOsap, bool isAuth1,
                               params DataStructure.TPM_AUTHDATA[] authData)
        {
            // Creates any session it needs itself, unlike the handle overload; the caller only
            // picks the mode and an optional secret.
            Ordinals.Request.TPM_NV_WriteValueReq writeValueRequest = new Ordinals.Request.TPM_NV_WriteValueReq();
            Ordinals.Response.TPM_NV_WriteValueResp writeValueResponse = new Ordinals.Response.TPM_NV_WriteValueResp();
            uint authHandle = 0;

            writeValueRequest.NvIndex = nvIndex;
            writeValueRequest.Offset = offset;
            writeValueRequest.DataSize = dataSize;
            writeValueRequest.Data = data;
            // With isAuth1 false, an unauthenticated write is sent regardless of isOsap and
            // authData.
            if (isAuth1)
            {
                if (isOsap)
                {
                    // Only the first authData entry is used, as the secret for owner OSAP session
                    // creation.
                    if (authData.Length != 0)
                        authHandle = _tpmSession.CreateOSAPOwner(authData[0].AuthData);
	                else
                        authHandle = _tpmSession.CreateOSAPOwner();

                    // On a failed session creation, both _status and the result are set to
                    // uint.MaxValue, and no write is attempted.
                    if (authHandle == uint.MaxValue)
                    {
                        _logger.LogMessage("Failed to create a new OIAP session", Message.Severity.Error);
                        _status = uint.MaxValue;
                        return uint.MaxValue;
                    }
                    _logger.LogMessage("OIAP session created, Handle # " + authHandle.ToString("X"));
                    _tpmSession.SendTpmOrdinalUsingOSAP(writeValueRequest, writeValueResponse, authHandle);
                }
                else
                {
                    if (authData.Length != 0)
                        _tpmSession.SendTpmOrdinalUsingOIAP(writeValueRequest, writeValueResponse, authData[0].AuthData);
	                else
		                _tpmSession.SendTpmOrdinalUsingOIAP(writeValueRequest, writeValueResponse);
                }
            }
            else
            {
                //Nv Writes can be authenticated, or unauthenticated
                //If it is Write_defineSpace Pcr may not be set and WriteInit could be zero, so unauthenticated write will work
                writeValueRequest.Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(writeValueRequest, writeValueResponse);
            }

            _status = writeValueResponse.ReturnCode;
            // Unowned successful writes are counted the same way as in the handle overload,
            // including the warning at 64 or more.
            if (writeValueResponse.Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RSP_COMMAND
                && writeValueResponse.ReturnCode == (uint)DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
            {
                if (!_tpmAdmin.GetOwner)
                {
                    if (_tpmConfig.ConfStorage.NoOwnerNvWrite >= 64)
                        _logger.LogMessage("Succeeded in writing despite noOwnerNVWrite = " + _tpmConfig.ConfStorage.NoOwnerNvWrite,
                                           Message.Severity.Warning);
                    _tpmConfig.ConfStorage.NoOwnerNvWrite += 1;
                }
            }

            return writeValueResponse.ReturnCode;
        }

        /// <summary>
        /// Writes through the auth variant of the write command. With authData, OSAP binds the
        /// session to nvIndex; without it, an owner OSAP session is used. The OIAP path sends
        /// authData or nothing.
        /// </summary>
        public uint WriteValueAuth(uint nvIndex, uint offset, uint dataSize, Byte[] data,
                                   bool isOsap, params DataStructure.TPM_AUTHDATA[] authData)
        {
            Ordinals.Request.TPM_NV_WriteValueAuthReq writeValueAuthRequest = new Ordinals.Request.TPM_NV_WriteValueAuthReq();
            Ordinals.Response.TPM_NV_WriteValueAuthResp writeValueAuthResponse = new Ordinals.Response.TPM_NV_WriteValueAuthResp();
            uint authHandle = 0;

            writeValueAuthRequest.NvIndex = nvIndex;
            writeValueAuthRequest.Offset = offset;
            writeValueAuthRequest.DataSize = dataSize;
            writeValueAuthRequest.Data = data;
            if (isOsap)
            {
                if (authData.Length != 0)
                    authHandle = _tpmSession.CreateOSAPNv(authData[0].AuthData, nvIndex);
		        else
			        authHandle = _tpmSession.CreateOSAPOwner();

                // A failed session creation returns uint.MaxValue without updating _status.
                if (authHandle == uint.MaxValue)
                {
                    _logger.LogMessage("Failed to create a new OIAP session", Message.Severity.Error);
                    return uint.MaxValue;
                }
                _logger.LogMessage("OIAP session created, Handle # " + authHandle.ToString("X"));
                _tpmSession.SendTpmOrdinalUsingOSAP(writeValueAuthRequest, writeValueAuthResponse, authHandle);
            }
            else
            {
                if(authData.Length != 0)
                    _tpmSession.SendTpmOrdinalUsingOIAP(writeValueAuthRequest, writeValueAuthResponse, authData[0].AuthData);
		        else
			        _tpmSession.SendTpmOrdinalUsingOIAP(writeValueAuthRequest, writeValueAuthResponse);
            }

            // Unlike WriteValue, this command leaves NoOwnerNvWrite unchanged, whatever the
            // ownership state.
            _status = writeValueAuthResponse.ReturnCode;
            return writeValueAuthResponse.ReturnCode;
        }

    }
}
