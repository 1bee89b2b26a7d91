/*
 * Handles the client side of TPM transport sessions, context save and load, and delegation setup,
 * and checks each result against TPM_GetCapability data, logging any difference as a warning or
 * error. UpdateTransportStore records a new transport session, and the secret it stores later
 * gives the AES key that TransportDecryptAESWrappedCmd uses. TransportWrappedCmd and
 * TransportUnwrappedCmd find the parameter area of a wrapped command or response by counting
 * header, handle and trailer bytes. SaveResourceContext and LoadResourceContext read the free
 * context slots and the context count list before and after the command, then check that both
 * moved by one entry for non-key resources and by none for keys. The delegation helpers create the
 * reserved family and check that delegated sessions are closed, and the properties hand out the
 * shared session stores and lists themselves.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;

using Utils;
using TpmUtils;
using TpmUtils.Session;
using TpmUtils.RequestGenerate;
using TpmOrdinals;
using TpmOrdinals.Utils;
using TpmOrdinals.Ordinals;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.DataStructure;

namespace TpmUtils
{
    public partial class TpmSession : TpmUtils
	{
        #region Tpm Transport Session

        //--------------------------------------------------------------------------
        #region Transport session functions
        //--------------------------------------------------------------------------
        
        private byte[] TransportDecryptAESWrappedCmd(uint tranHandle, TPM_ExecuteTransportResp transResp, TPM_ORD_GEN_RESP resp)
        {
            // A DSAP response is returned as it is, with no decryption and no copy back into the
            // buffer.
            if (resp.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP)
                return transResp.WrappedRsp;

            MemoryStream tempStream = new MemoryStream();

            // nonceLength is used both as the AES key length and as the length of the MGF1 mask.
            int nonceLength = 16;
            byte[] tempBuf, mask, rspData, cipher;

            byte[] key = new byte[nonceLength];
            // The AES key is the first 16 bytes of the secret that UpdateTransportStore stored as
            // the session AuthData; a handle missing from _transportStore makes the indexer throw
            // KeyNotFoundException.
            Buffer.BlockCopy(_transportStore[tranHandle].TransInternal.AuthData.AuthData, 0, key, 0, nonceLength);

            // TransportUnwrappedCmd returns true when the response carries a handle, so a true
            // flag means the parameters start at offset 14 rather than 10.
            bool NoHandle = TransportUnwrappedCmd(transResp, resp, out cipher);

            //When the wrapped response carries no parameters, cipher will be null 
            if (cipher == null)
                return transResp.WrappedRsp;
            
            // The mask seed is nonceEven (20 bytes), then nonceOdd (20 bytes), then the three
            // ASCII bytes of "out", 43 bytes in all.
            tempStream.Write(transResp.Trailer1.NonceEven.Nonce, 0, 20);
            tempStream.Write(transResp.Trailer1.NonceOdd.Nonce, 0, 20);
            tempBuf = Encoding.ASCII.GetBytes("out");
            tempStream.Write(tempBuf, 0, tempBuf.Length);
            tempBuf = tempStream.ToArray();
            tempStream.Close();

            // MGF1 stretches the 43-byte seed to 16 bytes, which AESCTRDecrypt receives along with
            // the key and the ciphertext.
            mask = TpmCrypto.MGF1(tempBuf, nonceLength);
            // The plaintext is then copied back over the ciphertext inside transResp.WrappedRsp at
            // offset 14 or 10, so the caller's response buffer is decrypted in place.
            rspData = TpmCrypto.AESCTRDecrypt(key, cipher, mask);
            //Copy decrypted data
            if (NoHandle)
            { Buffer.BlockCopy(rspData, 0, transResp.WrappedRsp, 14, rspData.Length); }
            else
            { Buffer.BlockCopy(rspData, 0, transResp.WrappedRsp, 10, rspData.Length); }

            // Only the decrypted parameter bytes are returned; a caller that needs the whole
            // response reads transResp.WrappedRsp, which now holds the plaintext.
            return rspData;
        }
        /// <summary>
        /// Packs the request as the wrapped command and then overwrites its parameter area with E1;
        /// E1 must fit in the packed buffer from the chosen offset, or BlockCopy throws.
        /// </summary>
        private void TransportWrappedCmd(TPM_ExecuteTransportReq transReq, TPM_ORD_GEN_REQ req, byte[] E1)
        {
            // _setSize, exposed as SetSize, controls packing, and WrappedCmdSize is taken from the
            // packed length, so the two agree before E1 is copied in.
            transReq.WrappedCmd = TpmOrdinals.Utils.Pack.ToBuffer(req, _setSize);
            transReq.WrappedCmdSize = (uint)transReq.WrappedCmd.Length;

            TpmOrdinalsFactory factory = TpmOrdinalsFactory.GetInstance();

            if (req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP)
            {
                // For DSAP the parameters are written at offset 40 instead of right after the
                // header and handles.
                Buffer.BlockCopy(E1, 0, transReq.WrappedCmd, 40, E1.Length);
            }
            else if (!factory.Ordinals[req.Ordinal].HandleInReq)
            {
                // With no handle in the request, the parameters start right after the 10-byte
                // header (2-byte tag, 4-byte size, 4-byte ordinal).
                Buffer.BlockCopy(E1, 0, transReq.WrappedCmd, 10, E1.Length);
            }
            else
            {
                //Specify the location in wrapped command 
                //for alllocation of Param for computations
                if (factory.Ordinals[req.Ordinal].NumberKeyHandle == 2)
                    Buffer.BlockCopy(E1, 0, transReq.WrappedCmd, 18, E1.Length);
                else
                    Buffer.BlockCopy(E1, 0, transReq.WrappedCmd, 14, E1.Length);
            }
        }
        /// <summary>
        /// Copies the parameter bytes of a wrapped response into E1 and returns true when the
        /// ordinal's response carries a handle; a header-only response gives false and a null E1.
        /// </summary>
        private bool TransportUnwrappedCmd(TPM_ExecuteTransportResp transResp, TPM_ORD_GEN_RESP resp, out byte[] E1)
        {
            MemoryStream tempStream = new MemoryStream();
            TPM_ORD_GEN_RESP respD = new TPM_ORD_GEN_RESP();
            // Only Size and Tag are read from this unpacked copy, and the byte counts below come
            // from WrappedRspSize.
            TpmOrdinals.Utils.Pack.ToObject(transResp.WrappedRsp, respD);
            // A Size of 10 means the response holds only the tag, the size and the return code.
            if (respD.Size == 10)
            {
                E1 = null;
                return false;
            }

            int byteToCopy;
            TpmOrdinalsFactory factory = TpmOrdinalsFactory.GetInstance();
            if (!factory.Ordinals[resp.Ordinal].HandleInResp)
            {
                // The parameter length is the total minus the 10-byte header, minus one auth
                // trailer for AUTH1 or two for AUTH2. For example, WrappedRspSize 30 with no auth
                // tag copies 30 - 10 = 20 bytes from offset 10.
                if (respD.Tag == (ushort)Constants.STRUCTURE_TAG.TPM_TAG_RSP_AUTH1_COMMAND)
                {
                    byteToCopy = (int)transResp.WrappedRspSize - 2 - 4 - 4 - (int)TpmOrdinals.Utils.Pack.Size(new TPM_TRAILER_RESP_AUTH1());
                }
                else if (respD.Tag == (ushort)Constants.STRUCTURE_TAG.TPM_TAG_RSP_AUTH2_COMMAND)
                {
                    byteToCopy = (int)transResp.WrappedRspSize - 2 - 4 - 4 - (2 * (int)TpmOrdinals.Utils.Pack.Size(new TPM_TRAILER_RESP_AUTH1()));
                }
                else
                {
                    // With no auth tag, nothing follows the parameters, so only the header is
                    // subtracted.
                    byteToCopy = (int)transResp.WrappedRspSize - 2 - 4 - 4;
                }

                E1 = new byte[byteToCopy];
                Buffer.BlockCopy(transResp.WrappedRsp, 10, E1, 0, E1.Length);
                return false;
            }

            // The same calculation removes 4 more bytes for the handle. For example,
            // WrappedRspSize 30 with no auth tag copies 16 bytes from offset 14, and the method
            // returns true.
            if (respD.Tag == (ushort)Constants.STRUCTURE_TAG.TPM_TAG_RSP_AUTH1_COMMAND)
            {
                byteToCopy = (int)transResp.WrappedRspSize - 2 - 4 - 4 - 4 - (int)TpmOrdinals.Utils.Pack.Size(new TPM_TRAILER_RESP_AUTH1());
            }
            else if (respD.Tag == (ushort)Constants.STRUCTURE_TAG.TPM_TAG_RSP_AUTH2_COMMAND)
            {
                byteToCopy = (int)transResp.WrappedRspSize - 2 - 4 - 4 - 4 - (2 * (int)TpmOrdinals.Utils.Pack.Size(new TPM_TRAILER_RESP_AUTH1()));
            }
            else
            {
                byteToCopy = (int)transResp.WrappedRspSize - 2 - 4 - 4 - 4;
            }
            E1 = new byte[byteToCopy];
            Buffer.BlockCopy(transResp.WrappedRsp, 14, E1, 0, E1.Length);
            return true;
        }

        /// <summary>
        /// Records a newly established transport session: it returns the handle, locality and
        /// ticks, warns on mismatches, extends the log digest when logging is requested, and adds
        /// the session to the store and the active list.
        /// </summary>
        private void UpdateTransportStore(TPM_EstablishTransportReq req, TPM_EstablishTransportResp resp, byte[] secret, out uint transHandle, out uint locality, out TPM_CURRENT_TICKS currentTicks)
        {
            transHandle = resp.TransHandle;
            locality = resp.Locality;
            currentTicks = resp.CurrentTicks;
            // LatestTransportSessionHandle is updated here, so callers can read the new handle
            // from the public property.
            LatestTransportSessionHandle = transHandle;
            // A locality that differs from the configured one is only logged as a warning; the
            // session is still stored.
            if (resp.Locality != _tpmConfig.ConfReporting.Locality)
            {
                _logger.LogMessage("Locality Mismatch!" + Common.NEW_LINE +
                                    "iTPM was set to Locality: " + Common.LocalitySelectionOutput(_tpmConfig.ConfReporting.Locality) +
                                    "Locality returned by iTPM in TPM_EstablishTransport was: " + Common.LocalitySelectionOutput(Convert.ToByte(resp.Locality)), Utils.Message.Severity.Warning);
            }
            // Ticks lower than the last recorded value are logged but still stored, so the next
            // comparison starts from the new value.
            if (currentTicks.CurrentTicks < _tpmConfig.ConfCrypto.CurrentTick.CurrentTicks)
            {
                _logger.LogMessage("Ticks Error!" + Common.NEW_LINE +
                                    "TPM previous tick was: " + Common.ValueOutput(_tpmConfig.ConfCrypto.CurrentTick.CurrentTicks) + Common.NEW_LINE +
                                    "Ticks returned by TPM in TPM_EstablishTransport was: " + Common.ValueOutput(currentTicks.CurrentTicks), Utils.Message.Severity.Warning);
            }
            _tpmConfig.ConfCrypto.CurrentTick.CurrentTicks = currentTicks.CurrentTicks;
            TPM_TRANSPORT_INTERNAL transInternal = new TPM_TRANSPORT_INTERNAL();
            // The secret becomes the session AuthData, whose first 16 bytes
            // TransportDecryptAESWrappedCmd later uses as the AES key.
            transInternal.AuthData = new TPM_AUTHDATA(secret);
            transInternal.TransHandle = resp.TransHandle;
            transInternal.TransNonceEven = resp.TransNonceEven;
            transInternal.TransPublic = req.TransPublic;

            TPM_TRANSPORT_LOG_IN logIn = new TPM_TRANSPORT_LOG_IN();
            TPM_TRANSPORT_LOG_OUT logOut = new TPM_TRANSPORT_LOG_OUT();
            // With TPM_TRANSPORT_LOG set, the digest is extended twice, first with logIn and then
            // with logOut, each time as Digest = SHA1(Digest || packed entry); swapping the order
            // gives a different digest.
            if ((req.TransPublic.TransAttributes & (int)Constants.TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_LOG) == (int)Constants.TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_LOG)
            {
                MemoryStream textStream = new MemoryStream();
                // HashParams gets a fresh stream and the Sha1Attribute type, and its result is
                // hashed again with SHA1 to form the entry's parameter digest.
                byte[] hash = HashParams(textStream, req, typeof(Sha1Attribute));
                textStream.Close();
                logIn.Parameters.Digest = TpmCrypto.CreateSHA1(hash);
                transInternal.TransDigest.Digest = TpmCrypto.CreateSHA1(TpmGeneral.Concatenate(transInternal.TransDigest.Digest, TpmOrdinals.Utils.Pack.ToBuffer(logIn)));

                // The response gets its own new stream, so no request bytes enter its hash.
                textStream = new MemoryStream();
                hash = HashParams(textStream, resp, typeof(Sha1Attribute));
                textStream.Close();
                logOut.Parameters.Digest = TpmCrypto.CreateSHA1(hash);
                // logOut also carries the returned locality and ticks, so both feed into the
                // second extension.
                logOut.Locality = resp.Locality;
                logOut.CurrentTicks = resp.CurrentTicks;
                transInternal.TransDigest.Digest = TpmCrypto.CreateSHA1(TpmGeneral.Concatenate(transInternal.TransDigest.Digest, TpmOrdinals.Utils.Pack.ToBuffer(logOut)));
            }
            // This method sets _transportExclusive for an exclusive session but does not clear it
            // when the attribute is absent.
            if ((req.TransPublic.TransAttributes & (int)Constants.TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_EXCLUSIVE) == (int)Constants.TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_EXCLUSIVE)
            {
                _transportExclusive = true;
            }

            // Dictionary.Add throws ArgumentException if the handle is already stored; when
            // logging is off, logIn and logOut are stored with their default values.
            _transportStore.Add(resp.TransHandle, new TransportSessionHandle(transInternal, logOut, logIn));
            _activeTransportSessionList.Add((uint)resp.TransHandle);

            // In test mode, for a logged session that is not exclusive, the TPM's own log digest
            // is fetched and compared with the one computed here; exclusive sessions skip this, as
            // the fetch runs outside any transport.
            if (!Convert.ToBoolean(_transportStore[resp.TransHandle].TransInternal.TransPublic.TransAttributes & (int)Constants.TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_EXCLUSIVE) &&
                Convert.ToBoolean(_transportStore[resp.TransHandle].TransInternal.TransPublic.TransAttributes & (int)Constants.TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_LOG) &&
                _tpmConfig.ConfGeneral.Test)
            {
                byte[] logDigest = GetTransportLog(resp.TransHandle);
                if (!TpmGeneral.IsEqual<byte>(_transportStore[resp.TransHandle].TransInternal.TransDigest.Digest, logDigest))
                    _logger.LogMessage("The Digest of the log doesn't match", Utils.Message.Severity.Error);
            }
        }

        #endregion

        #endregion

        #region Tpm Sessions Outside the Transport Session (for Testing Only)

        //--------------------------------------------------------------------------
        #region Tpm Outside Transport Session
        //--------------------------------------------------------------------------
        private void SendTpmOrdinal(TPM_ORD_GEN_REQ request, TPM_ORD_GEN_RESP response)
        {
            // TpmGeneral.Transport is cleared so the ordinal is sent outside the transport, and it
            // is then set to true, not back to whatever value it had before.
            TpmGeneral.Transport = false;
            TpmGeneral.SendTpmOrdinal(request, response);
            TpmGeneral.Transport = true;
        }

        //--------------------------------------------------------------------------
        //TPM_GetTransportLog : return the TPM log (for Testing Only).
        //--------------------------------------------------------------------------
        private byte[] GetTransportLog(uint transHandle)
        {
            VEN_GetTransportLogReq req = new VEN_GetTransportLogReq();
            VEN_GetTransportLogResp resp = new VEN_GetTransportLogResp();

            // Sends VEN_GetTransportLog for this handle outside the transport; the returned
            // LogDigest bytes are compared with TransDigest in UpdateTransportStore.
            req.TransHandle = transHandle;
            SendTpmOrdinal(req, resp);
            return resp.LogDigest.Nonce;
        }

        #endregion
        #endregion


        #region Save-Load Context Session
        //--------------------------------------------------------------------------
        #region Save-Load Context Session

		/// <summary>
		/// TPM_SaveContext
		/// </summary>
		/// <param name="resourceType">resourceType</param>
		/// <param name="transportHandle">Optional Param: Used if the command has to be executed inside a transport session</param>
        private uint SaveResourceContext(uint resourceType, uint resourceHandle, out TPM_CONTEXT_BLOB contextBlob, out uint contextSize, params uint[] transportHandle)
        {
            //Req Data
            TPM_SaveContextReq saveContextReq = new TPM_SaveContextReq();
            saveContextReq.ResourceType = resourceType;
            saveContextReq.Handle = resourceHandle;
            //Resp Data
            TPM_SaveContextResp saveContextResp = new TPM_SaveContextResp();

            // The readings taken before the command are the baseline that the checks after a
            // successful save compare against.
            uint availableSlotsBefore = 0;
            uint availableSlotsAfter = 0;
            TPM_KEY_HANDLE_LIST contextCountListBefore = null;
            TPM_KEY_HANDLE_LIST contextCountListAfter = null;

            //Cache the available saved session slots
            GetTpmAvailableSavedSessionSlots(out availableSlotsBefore);
            //Cache the context count list
            GetTpmContextCountList(out contextCountListBefore);

            // With no transport handle the command is sent directly; otherwise it runs inside the
            // first handle given, and only the response's ReturnCode is read, not the tick or
            // result code.
            if (0 == transportHandle.Length)
            {
                TpmGeneral.SendTpmOrdinal(saveContextReq, saveContextResp);
            }
            else
            {
                uint resultCode;
                ulong currentTick;
                ExecuteTransport(transportHandle[0], saveContextReq, saveContextResp, out currentTick, out resultCode);
            }

            // The checks run only on a zero ReturnCode; on failure the blob and size are still
            // copied out of the response.
            if (0 == saveContextResp.ReturnCode)
            {
                //Cache the available saved session slots
                GetTpmAvailableSavedSessionSlots(out availableSlotsAfter);
                //Cache the context count list
                GetTpmContextCountList(out contextCountListAfter);

                //Verify the available saved session slots (reported by TPM_GetCapability before/afetr sending TPM_SaveContext)
                uint totalLoadedContexts = 1;
                // Saving a key should leave the slot count and the context count list unchanged,
                // so it counts as 0; any other resource counts as 1.
                if ((uint)Constants.TPM_RESOURCE_TYPE.TPM_RT_KEY == resourceType)
                    totalLoadedContexts = 0;
                // For example, 5 free slots before and 4 after a session save passes, since 5 == 4
                // + 1.
                if (availableSlotsBefore != (availableSlotsAfter + totalLoadedContexts))
                {
                    TpmUtils._logger.LogMessage("Available Context Slots (reported by TPM_GetCapability before TPM_SaveContext and after) aren't accurate" + Common.NEW_LINE + 
                                                "Available Context Slots (Before) = " + availableSlotsBefore + Common.NEW_LINE + 
                                                "Available Context Slots (After) = " + availableSlotsAfter, Utils.Message.Severity.Error);
                }

                //Gets the context count list after sending TPM_SaveContext 
                uint[] loadedHandles;
                // The expected list is the earlier list with the new blob's ContextCount placed in
                // the last entry; both arrays are sorted so the order the TPM reports does not
                // matter. For example, before {3} and a new count of 9 give {3, 9}.
                if (null == contextCountListBefore.Handle)
                {
                    if (0 == totalLoadedContexts)
                        loadedHandles = null;
                    else
                        loadedHandles = new uint[totalLoadedContexts];
                }
                else
                {
                    loadedHandles = new uint[contextCountListBefore.Handle.Length + totalLoadedContexts];
                    Array.Copy(contextCountListBefore.Handle, loadedHandles, contextCountListBefore.Handle.Length);

                }
                //Add the Context Count of the new saved session
                if ((uint)Constants.TPM_RESOURCE_TYPE.TPM_RT_KEY != resourceType)
                    loadedHandles[loadedHandles.Length - 1] = saveContextResp.ContextBlob.ContextCount;

                //Sort the loadedHandles (calculated based on the contextCount in the ContextBlob)
                if (null != loadedHandles)
                    Array.Sort(loadedHandles);

                //Sort the loaded count list for the handler and validate
                if (null != contextCountListAfter.Handle)
                    Array.Sort(contextCountListAfter.Handle);

                // The Loaded count must rise by the same amount, 1 or 0 for keys: 2 before and 3
                // after passes for a session.
                if ((null != loadedHandles && null != contextCountListAfter && !TpmGeneral.IsEqual(loadedHandles, contextCountListAfter.Handle)) ||
                    (null != contextCountListBefore && null != contextCountListAfter && contextCountListBefore.Loaded != contextCountListAfter.Loaded - totalLoadedContexts))
                {
                    TpmUtils._logger.LogMessage("Context Count List (after sending TPM_SaveContext) isn't accurate" + Common.NEW_LINE +
                                                "Context Count List (Before) = " + Common.NEW_LINE +
                                                contextCountListBefore.ToString() + Common.NEW_LINE +
                                                "Context Count List (After) = " + Common.NEW_LINE +
                                                contextCountListAfter.ToString()
                                                , Utils.Message.Severity.Error);
                }
            }

            contextBlob = saveContextResp.ContextBlob;
            contextSize = saveContextResp.ContextSize;

            return saveContextResp.ReturnCode;
        }

        #endregion

        //--------------------------------------------------------------------------
        #region Resource Load and Reinsert
        //--------------------------------------------------------------------------
        /// <summary>
        /// TPM_LoadContext
        /// </summary>
        /// <param name="entityHandle">Optional parameter used to reinsert an entity (used to reinsert key into the TPM)</param>
        private uint LoadResourceContext(TPM_CONTEXT_BLOB contextBlob, uint contextSize, out uint resourceHandle, uint transportHandle, params uint[] entityHandle)
        {
            // Same as the main overload, with KeepHandle sent as 0.
            return LoadResourceContext(contextBlob, contextSize, out resourceHandle, transportHandle, false, entityHandle);
        }

        /// <summary>
        /// TPM_LoadContext
        /// </summary>
        /// <param name="entityHandle">Optional parameter used to reinsert an entity (used to reinsert key into the TPM)</param>
        private uint LoadResourceContext(TPM_CONTEXT_BLOB contextBlob, uint contextSize, out uint resourceHandle, uint transportHandle, bool keepHandle, params uint[] entityHandle)
        {
            //Req Data
            TPM_LoadContextReq loadContextReq = new TPM_LoadContextReq();
            loadContextReq.ContextBlob = contextBlob;
            loadContextReq.ContextSize = contextSize;
            //Resp Data
            TPM_LoadContextResp loadContextResp = new TPM_LoadContextResp();

            // The bool is sent as 1 or 0 in KeepHandle.
            if (keepHandle)
                loadContextReq.KeepHandle = 1;
            else
                loadContextReq.KeepHandle = 0;

            // EntityHandle is set only when a value is given; otherwise the request keeps its
            // default.
            if (0 != entityHandle.Length)
                loadContextReq.EntityHandle = entityHandle[0];

            uint availableSlotsBefore = 0;
            uint availableSlotsAfter = 0;
            TPM_KEY_HANDLE_LIST contextCountListBefore = null;
            TPM_KEY_HANDLE_LIST contextCountListAfter = null;

            //Cache the available saved session slots
            GetTpmAvailableSavedSessionSlots(out availableSlotsBefore);
            //Cache the context count list
            GetTpmContextCountList(out contextCountListBefore);

            // Unlike SaveResourceContext, a transport handle of 0 here means the command is sent
            // directly.
            if (0 == transportHandle)
            {
                TpmGeneral.SendTpmOrdinal(loadContextReq, loadContextResp);
            }
            else
            {
                uint resultCode;
                ulong currentTick;
                ExecuteTransport(transportHandle, loadContextReq, loadContextResp, out currentTick, out resultCode);
            }

            if (0 == loadContextResp.ReturnCode)
            {
                //Cache the available saved session slots
                GetTpmAvailableSavedSessionSlots(out availableSlotsAfter);
                //Cache the context count list
                GetTpmContextCountList(out contextCountListAfter);

                //Verify the available saved session slots (reported by TPM_GetCapability before/afetr sending TPM_LoadContext)
                uint totalLoadedResources = 1;
                // The resource type comes from the blob being loaded.
                uint resourceType = loadContextReq.ContextBlob.ResourceType;
                if ((uint)Constants.TPM_RESOURCE_TYPE.TPM_RT_KEY == resourceType)
                    totalLoadedResources = 0;
                // Loading frees a slot, so the count after must be one higher for non-key
                // resources: 4 before and 5 after passes, since 4 == 5 - 1.
                if (availableSlotsBefore != (availableSlotsAfter - totalLoadedResources))
                {
                    TpmUtils._logger.LogMessage("Available Context Slots (reported by TPM_GetCapability before TPM_LoadContext and after) aren't accurate" + Common.NEW_LINE +
                                                "Available Context Slots (Before) = " + availableSlotsBefore + Common.NEW_LINE +
                                                "Available Context Slots (After) = " + availableSlotsAfter, Utils.Message.Severity.Error);
                }

                //Gets the context count list after sending TPM_LoadContext 
                uint[] loadedHandles = null;
                // This is the reverse of the save check: the list after the load plus the loaded
                // blob's ContextCount must equal the sorted list from before. For example, before
                // {3, 9}, loading count 9 leaves {3}, and {3} plus 9 sorts to {3, 9}.
                if (null == contextCountListAfter.Handle)
                {
                    if (0 == totalLoadedResources)
                        loadedHandles = null;
                    else
                        loadedHandles = new uint[totalLoadedResources];
                }
                else
                {
                    loadedHandles = new uint[contextCountListAfter.Handle.Length + totalLoadedResources];
                    Array.Copy(contextCountListAfter.Handle, loadedHandles, contextCountListAfter.Handle.Length);

                }
                //Add the Context Count of the loaded session
                if ((uint)Constants.TPM_RESOURCE_TYPE.TPM_RT_KEY != resourceType)
                    loadedHandles[loadedHandles.Length - 1] = loadContextReq.ContextBlob.ContextCount;

                //Sort the loadedHandles (calculated based on the contextCount in the ContextBlob)
                if (null != loadedHandles)
                    Array.Sort(loadedHandles);
                //Sort the loaded count list for the handler and validate
                if (null != contextCountListBefore.Handle)
                    Array.Sort(contextCountListBefore.Handle);
                // Loaded must also drop by the same amount: 3 before and 2 after passes for a
                // session.
                if (!TpmGeneral.IsEqual(loadedHandles, contextCountListBefore.Handle) || contextCountListBefore.Loaded != contextCountListAfter.Loaded + totalLoadedResources)
                {
                    TpmUtils._logger.LogMessage("Context Count List (after sending TPM_LoadContext) isn't accurate" + Common.NEW_LINE +
                                                "Context Count List (Before) = " + Common.NEW_LINE +
                                                contextCountListBefore.ToString() + Common.NEW_LINE +
                                                "Context Count List (After) = " + Common.NEW_LINE +
                                                contextCountListAfter.ToString()
                                                , Utils.Message.Severity.Error);
                }
            }

            // The handle is copied out even when ReturnCode is nonzero.
            resourceHandle = loadContextResp.Handle;

            return loadContextResp.ReturnCode;
        }
        #endregion

        #endregion

        #region Delegation functions

        /// <summary>
        /// Creates the reserved family, enables it and clears its admin flag, in that order,
        /// keeping its ID in _reservedFamilyID; a failed step is logged and the next step still
        /// runs with whatever ID was returned.
        /// </summary>
        private void CreateReservedFamily()
        {
            _logger.AddColoredInfoMessage(Logger.MessageColor.White, "Creating Reserved Family");
            uint authHandle0;
            // When owner authorization is available, a new OIAP session is opened for each of the
            // three calls instead of sharing one.
            if (_tpmAdmin.GetOwner)
                authHandle0 = CreateOIAP();
            else
                //set to 0 so that no hmac/crypto calculation is done.
                authHandle0 = 0;
            uint resCode = this.Delegate_Manage_CreateFamily(out this._reservedFamilyID, authHandle0);
            if (resCode != 0)
            {
                _logger.AddFailureMessage("Failed to create reserved family - Error: " + Common.ReturnCodeOutput(resCode));
            }

            if (_tpmAdmin.GetOwner)
                authHandle0 = CreateOIAP();
            else
                //set to 0 so that no hmac/crypto calculation is done.
                authHandle0 = 0;
            resCode = this.Delegate_Manage_EnableFamily(_reservedFamilyID, true, authHandle0);
            if (resCode != 0)
            {
                _logger.AddFailureMessage("Failed to enable the reserved family - Error: " + Common.ReturnCodeOutput(resCode));
            }

            if (_tpmAdmin.GetOwner)
                authHandle0 = CreateOIAP();
            else
                //set to 0 so that no hmac/crypto calculation is done.
                authHandle0 = 0;
            resCode = this.Delegate_Manage_AdminFamily(_reservedFamilyID, false, authHandle0);
            if (resCode != 0)
            {
                _logger.AddFailureMessage("Failed to reset the admin flag of the reserved family - Error: " + Common.ReturnCodeOutput(resCode));
            }
        }

        /// <summary>
        /// Checks each tracked DSAP handle with IsTpmSessionOpen and logs a failure for every one
        /// still open; this body sends no terminate command itself.
        /// </summary>
        private void RemoveAllDsapSessions()
        {
            //First need to clone the list, because TerminateHandle method chanages the item in _activeDSAPSessionList
            List<uint> clonedDSAPSessionList = new List<uint>();
            foreach (uint sess in _activeDSAPSessionList)
            {
                clonedDSAPSessionList.Add(sess);
            }
            foreach (uint sess in clonedDSAPSessionList)
            {
                if (IsTpmSessionOpen(sess))
                {
                    _logger.AddFailureMessage("DSAP session (0x" + sess.ToString("X2") + ") should be invalidated, but it seems that it still opened");
                }
            }
        }

        /// <summary>
        /// Makes the same check as RemoveAllDsapSessions, but only for OSAP sessions on the owner
        /// entity that have IsDelegated set.
        /// </summary>
        private void RemoveAllDelegatedOsapSessions()
        {

            //First need to clone the list, because TerminateHandle method chanages the item in _activeOSAPSessionList
            //Since the clone is a shallow copy, ok to only clone the OSAP sessions that are delegated.
            List<uint> clonedOSAPSessionList = new List<uint>();
            foreach (uint sess in _activeOSAPSessionList)
            {
                // The _sessionStore indexer throws KeyNotFoundException if an active OSAP handle
                // has no entry in the store.
                if ((uint)Constants.TPM_ENTITY_TYPE.TPM_ET_OWNER == _sessionStore[sess].EntityType
                    && _sessionStore[sess].IsDelegated)
                    clonedOSAPSessionList.Add(sess);
            }
            foreach (uint sess in clonedOSAPSessionList)
            {
                if (IsTpmSessionOpen(sess))
                    _logger.AddFailureMessage("OSAP session " + Common.ValueOutput(sess) + " should be invalidated, but it seems that it still opened");
            }

        }

        /// <summary>
        /// Runs both checks, then compares the loaded session count from
        /// _tpmAdmin.GetLoadedSessions with _activeSessionList.Count and logs any difference.
        /// </summary>
        private void RemoveAllDelegatedSessions()
        {
            RemoveAllDsapSessions();
            RemoveAllDelegatedOsapSessions();
            TPM_KEY_HANDLE_LIST sessionList = _tpmAdmin.GetLoadedSessions;
            if (sessionList.Loaded != _activeSessionList.Count)
            {
                _logger.AddFailureMessage("Mismatch loaded auth sessions reported by TPM_GetCapability");
            }
        }

        #endregion
        
        #region Public property
        //--------------------------------------------------------------------------
        #region Public Property for private variables
        //--------------------------------------------------------------------------
        public byte ContinueSession
		{
			get { return _continueSession; }
			set { _continueSession = value; }
        }
        public byte ContinueTransport
        {
            get { return _continueTransport; }
            set { _continueTransport = value; }
        }

        /// <summary>
        /// UpdateTransportStore sets this to true when it records an exclusive session.
        /// </summary>
        public bool TransportExclusive
        {
            get { return _transportExclusive; }
            set { _transportExclusive = value; }
        }
        public bool ForceTransportUse
        {
            get { return _forceTransportUse; }
            set { _forceTransportUse = value; }
        }
        
        public bool SetExecuteTransportCmdWrappedSize
        {
            get { return _setExecuteTransportCmdWrappedSize; }
            set { _setExecuteTransportCmdWrappedSize = value; }
        }
        public uint ExecuteTransportCmdWrappedSize
        {
            get { return _executeTransportCmdWrappedSize; }
            set { _executeTransportCmdWrappedSize = value; }
        }

        public bool CorruptTransportWrappedCmd
        {
            get { return _corruptTransportWrappedCmd; }
            set { _corruptTransportWrappedCmd = value; }
        }

        /// <summary>
        /// For invoking the OIAP with delegated flow
        /// </summary>
        public bool IsOwnerDelegated
        {
            get { return _isOwnerDelegated; }
            set { _isOwnerDelegated = value; }
        }
        public bool ReservedFamilyCreation
        {
            get { return _reservedFamilyCreation; }
            set { _reservedFamilyCreation = value; }
        }

        /// <summary>
        /// TransportWrappedCmd passes this to Pack.ToBuffer when it packs a wrapped command.
        /// </summary>
        public bool SetSize
        {
            get { return _setSize; }
            set { _setSize = value; }
        }

        /// <summary>
        /// UpdateTransportStore also writes this each time it records a transport session.
        /// </summary>
        public uint LatestTransportSessionHandle
        {
            get { return _latestTransportSessionHandle; }
            set { _latestTransportSessionHandle = value; }
        }

        public uint LatestOsapSessionHandle
		{
			get { return _latestOsapSessionHandle; }
			set { _latestOsapSessionHandle = value; }
        }

        public uint LatestDsapSessionHandle
        {
            get { return _latestDsapSessionHandle; }
            set { _latestDsapSessionHandle = value; }
        }

        public uint LatestOiapSessionHandle
		{
			get { return _latestOiapSessionHandle; }
			set { _latestOiapSessionHandle = value; }
		}

        /// <summary>
        /// Counts _activeSessionList, the same list that RemoveAllDelegatedSessions compares with
        /// the TPM's loaded count.
        /// </summary>
        public int TotalActive
        {
            get { return _activeSessionList.Count; }
        }
        /// <summary>
        /// This and the store properties below return the dictionaries themselves, so changes made
        /// by callers alter this session's state.
        /// </summary>
        public Dictionary<uint, ContextHandle> ContextStore
        {
            get
            {
                return _contextStore;
            }
        }

        public Dictionary<uint, SessionHandle> SessionStore
        {
            get
            {
                return _sessionStore;
            }
        }
        public Dictionary<uint, TransportSessionHandle> TransportSessionStore
        {
            get
            {
                return _transportStore;
            }
        }

        /// <summary>
        /// Picks an index with a new Random on each call; with an empty list Next(0) returns 0 and
        /// the indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public uint RandomActiveOIAPSession
        {
            get
            {
                Random randNum = new Random();
                int index = randNum.Next(_activeOIAPSessionList.Count);
                return _activeOIAPSessionList[index];
            }
        }

        /// <summary>
        /// Makes the same random choice over the OSAP list, with the same behavior on an empty
        /// list.
        /// </summary>
        public uint RandomActiveOSAPSession
        {
            get
            {
                Random randNum = new Random();
                int index = randNum.Next(_activeOSAPSessionList.Count);
                return _activeOSAPSessionList[index];
            }
        }
        /// <summary>
        /// This and the list properties below return the lists themselves, not copies.
        /// </summary>
        public List<uint> ActiveOIAPSessionList
        {
            get { return _activeOIAPSessionList; }
        }
        public List<uint> ActiveOSAPSessionList
        {
            get { return _activeOSAPSessionList; }
        }
        public List<uint> ActiveDSAPSessionList
        {
            get { return _activeDSAPSessionList; }
        }
        public List<uint> ActiveSessionList
        {
            get { return _activeSessionList; }
        }
        public List<uint> ActiveTransportSessionList
        {
            get { return _activeTransportSessionList; }
        }
        public Dictionary<TPM_DELEGATE_OWNER_BLOB, OwnerDelegationHandle> OwnerDelegateTable
        {
            get { return _ownerDelegateTable; }
        }
        public Dictionary<TPM_DELEGATE_KEY_BLOB, KeyDelegationHandle> KeyDelegateTable
        {
            get { return _keyDelegateTable; }
        }
        public Dictionary<uint, OwnerDelegationHandle> LoadedDelegateTable
        {
            get { return _loadedDelegateTable; }
        }
        public Dictionary<uint, TPM_FAMILY_TABLE_ENTRY> FamilyTable
        {
            get { return _familyTable; }
        }
        /// <summary>
        /// Read-only here; CreateReservedFamily sets the field through its out argument.
        /// </summary>
        public uint ReservedFamilyID
        {
            get { return _reservedFamilyID; }
        }

        #endregion


        #endregion
    }

    /// <summary>
    /// Serializable holder pairing a TPM_CONTEXT_BLOB with its size, the same two values that
    /// SaveResourceContext returns and LoadResourceContext takes.
    /// </summary>
    [Serializable()]
    public class Context
    {
        private TPM_CONTEXT_BLOB _contextBlob;
        private uint _contextSize;
        /// <summary>
        /// Starts with no blob and a size of 0.
        /// </summary>
        public Context()
        {
            _contextBlob = null;
            _contextSize = 0;
        }

        public TPM_CONTEXT_BLOB ContextBlob
        {
            get { return _contextBlob; }
            set { _contextBlob = value; }
        }
        public uint ContextSize
        {
            get { return _contextSize; }
            set { _contextSize = value; }
        }
    }

}
