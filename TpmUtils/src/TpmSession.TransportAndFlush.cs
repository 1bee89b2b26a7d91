/*
 * Runs commands through TPM 1.2 transport sessions. ExecuteTransport wraps an ordinal in
 * TPM_ExecuteTransport, optionally encrypts it and signs it with an HMAC keyed by the session's
 * auth data. On the way back it decrypts and unpacks the reply, then checks locality, ticks, the
 * continue flag, the response HMAC and the running log digest. ReleaseTransportSigned closes a
 * session and checks the TPM's signature over that digest; its shorter overload first opens an
 * OSAP or OIAP session when the signing key needs authorisation. Per-handle state lives in
 * _transportStore and is updated on each call, then dropped through UpdateTransportStore once a
 * session ends; the other methods probe open transports and flush contexts, transports and
 * sessions, counting successful flushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using TpmOrdinals;
using TpmOrdinals.Utils;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using Utils;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

// Session management functions
namespace TpmUtils
{
    /// <summary>
    /// Contains TPM session management function Group 
    /// </summary>
    public partial class TpmSession : TpmUtils
    {
        /// <summary>
        /// The result is the outer TPM_ExecuteTransport return code; the wrapped command's own code
        /// ends up in resp.ReturnCode. A return of 1 is this method's own signal that the wrapped
        /// response could not be rebuilt or its size disagreed. currentTicks and locality stay zero
        /// unless the outer command succeeds.
        /// </summary>
        public uint ExecuteTransport(uint tranHandle, TPM_ORD_GEN_REQ req, TPM_ORD_GEN_RESP resp, out ulong currentTicks, out uint locality)
        {
            var transReq = new TPM_ExecuteTransportReq();
            var transResp = new TPM_ExecuteTransportResp();
            var ms_final = new MemoryStream();
            locality = 0;
            currentTicks = 0;

            // For a handle with no local record, the transport request is sent without any of its
            // fields filled in, and the TPM's answer is returned as is; no store entry is created.
            if (!_transportStore.ContainsKey(tranHandle))
            {
                SendTpmOrdinal(transReq, transResp);
                return transResp.ReturnCode;
            }

            // The trailer reuses the TPM's last nonceEven kept for this handle. TransActive
            // records the requested continue flag so it can be compared with the flag the TPM
            // sends back.
            transReq.Trailer1.AuthHandle = _transportStore[tranHandle].TransInternal.TransHandle;
            transReq.Trailer1.AuthLastNonceEven = _transportStore[tranHandle].TransInternal.TransNonceEven;
            transReq.Trailer1.ContinueAuthSession = _continueTransport;
            _transportStore[tranHandle].TransActive = transReq.Trailer1.ContinueAuthSession;

            // The fresh nonceOdd is also kept in the store, because the response HMAC is later
            // checked against this same nonce.
            Rng.NextBytes(transReq.Trailer1.NonceOdd.Nonce);
            _transportStore[tranHandle].TransNonceOdd = transReq.Trailer1.NonceOdd;

            // Bit 0x1 of TransAttributes selects encryption of the wrapped command, but OSAP and
            // OIAP are always sent in clear. AlgId MGF1 uses the MGF1 helper; any other AlgId goes
            // to the AES helper.
            if ((_transportStore[tranHandle].TransInternal.TransPublic.TransAttributes & 0x00000001) == 1
                && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_OSAP
                && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_OIAP)
            {
                byte[] buffWrappedCmd;

                if (_transportStore[tranHandle].TransInternal.TransPublic.AlgId == (uint)TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_MGF1)
                    buffWrappedCmd = TransportEncryptMGF1WrappedCmd(tranHandle, transReq, req);
                else
                    buffWrappedCmd = TransportEncryptAESWrappedCmd(tranHandle, transReq, req);

                TransportWrappedCmd(transReq, req, buffWrappedCmd);
            }
            else
            {
                // Clear path: the wrapped command is req packed with _setSize, and its size is
                // simply the packed length.
                transReq.WrappedCmd = Pack.ToBuffer(req, _setSize);
                transReq.WrappedCmdSize = (uint)transReq.WrappedCmd.Length;
            }

            // When this flag is false, the declared size is replaced by the configured
            // _executeTransportCmdWrappedSize, so the size sent can differ from the real buffer
            // length.
            if (!_setExecuteTransportCmdWrappedSize)
            {
                transReq.WrappedCmdSize = _executeTransportCmdWrappedSize;
            }

            // Pads the wrapped command with random bytes up to 1053 bytes in total. The new
            // length, passed through Swap.SwapUnsignedInt32, is written into bytes 2 to 5 of the
            // command. Example: a 30-byte command gets 1023 random bytes, and 1053 is written into
            // that field.
            if (_corruptTransportWrappedCmd)
            {
                int nDifferenceCmdLength = 1053 - transReq.WrappedCmd.Length;
                byte[] byteCorruption = new byte[nDifferenceCmdLength];
                Rng.NextBytes(byteCorruption);
                transReq.WrappedCmd = TpmGeneral.Concatenate(transReq.WrappedCmd, byteCorruption);
                transReq.WrappedCmdSize = (uint)transReq.WrappedCmd.Length;
                byte[] size_idx2 = BitConverter.GetBytes(Swap.SwapUnsignedInt32(transReq.WrappedCmdSize));
                Buffer.BlockCopy(size_idx2, 0, transReq.WrappedCmd, 2, 4);
            }
            
            // Digest chain for the authorisation. inParamDigest covers req's Sha1Attribute fields,
            // and transDigest is SHA1 of that. in_data is SHA1(ordinal, WrappedCmdSize,
            // transDigest), so it covers whatever size value is actually sent, including an
            // overridden or padded one.
            ms_final = new MemoryStream();
            byte[] inParamDigest = HashParams(ms_final, req, typeof(Sha1Attribute));
            ms_final.Close();
            byte[] transDigest = TpmCrypto.CreateSHA1(inParamDigest);
            ms_final = new MemoryStream();
            ms_final.Write(Pack.ToBuffer(transReq.Ordinal), 0, 4);
            ms_final.Write(Pack.ToBuffer(transReq.WrappedCmdSize), 0, 4);
            ms_final.Write(transDigest, 0, transDigest.Length);
            byte[] in_data = TpmCrypto.CreateSHA1(ms_final.ToArray());
            ms_final.Close();
            ms_final = new MemoryStream();
            ms_final.Write(in_data, 0, in_data.Length);
            // in_data is written into the stream before HashParams adds transReq's HmacAttribute1
            // fields. The HMAC is keyed with the transport session's auth data.
            inParamDigest = HashParams(ms_final, transReq, typeof(HmacAttribute1));
            ms_final.Close();
            transReq.Trailer1.OwnerAuth.AuthData =
                TpmCrypto.CreateHMACSHA1(_transportStore[tranHandle].TransInternal.AuthData.AuthData, inParamDigest);

            // Bit 0x2 enables logging. TransportComputeLogIn receives the same transDigest that
            // was just authorised, so the input log entry matches this wrapped command.
            if ((_transportStore[tranHandle].TransInternal.TransPublic.TransAttributes & 0x00000002) == 2)
            {
                TransportComputeLogIn(tranHandle, transDigest, transReq, req);
            }

            SendTpmOrdinal(transReq, transResp);

            // Session state is updated only when the outer command succeeds; any outer failure
            // drops the local record instead.
            if (transResp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                locality = transResp.Locality;
                currentTicks = transResp.CurrentTicks;

                // A locality mismatch is only logged and processing continues.
                if (transResp.Locality != _tpmConfig.ConfReporting.Locality)
                {
                    _logger.LogMessage("Locality Mismatch!" + Common.NEW_LINE + "TPM was set to Locality: " +
                        Common.LocalitySelectionOutput(_tpmConfig.ConfReporting.Locality) +
                        "Locality returned by TPM in TPM_EstablishTransport was: " +
                        Common.LocalitySelectionOutput(transResp.Locality), Message.Severity.Error);
                }

                // Ticks must not go backwards from the last stored value. The stored value is then
                // overwritten, so the next call compares against this reply.
                if (currentTicks < _tpmConfig.ConfCrypto.CurrentTick.CurrentTicks)
                {
                    _logger.LogMessage("Ticks Error!" + Common.NEW_LINE + "TPM previous tick was: " +
                        Common.ValueOutput(_tpmConfig.ConfCrypto.CurrentTick.CurrentTicks) +
                        "Ticks returned by TPM in TPM_ExecuteTransport was: " +
                        Common.ValueOutput(currentTicks),
                        Message.Severity.Error);
                }
                _tpmConfig.ConfCrypto.CurrentTick.CurrentTicks = currentTicks;

                // The saved nonceOdd is placed into the response so the HMAC check sees the nonce
                // pair that was sent. The new nonceEven becomes AuthLastNonceEven for the next
                // wrapped command.
                transResp.Trailer1.NonceOdd = _transportStore[tranHandle].TransNonceOdd;
                _transportStore[tranHandle].TransInternal.TransNonceEven = transResp.Trailer1.NonceEven;
                // Decryption follows the same attribute bit and AlgId choice as encryption.
                // Responses to OSAP, DSAP and OIAP are unpacked without decryption.
                if ((_transportStore[tranHandle].TransInternal.TransPublic.TransAttributes & 0x00000001) == 1
                    && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_OSAP
                    && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP
                    && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_OIAP)
                {
                    if (_transportStore[tranHandle].TransInternal.TransPublic.AlgId == (uint)TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_MGF1)
                        TransportDecryptMGF1WrappedCmd(tranHandle, transResp, resp);
                    else
                        TransportDecryptAESWrappedCmd(tranHandle, transResp, resp);
                }

                // Pack.ToObject returning 1 marks a failed rebuild. The method then returns 1 at
                // once, without updating TransActive or dropping the record.
                _status = Pack.ToObject(transResp.WrappedRsp, resp);

                if (_status == 1)
                {
                    _logger.LogMessage("Can't rebuild the wrapped response ordinal from wrappedRsp buffer", Message.Severity.Error);
                    return 1;
                }

                // The size the TPM declared for the wrapped response must equal the Size of the
                // object rebuilt from it.
                if (transResp.WrappedRspSize != resp.Size)
                {
                    _logger.LogMessage("the size of the wrapped response ordinal doesn't match the WrappedRspSize", Message.Severity.Error);
                    return 1;
                }

                // To verify the resAuth, resAuth and subsequent authHMAC calc requires both respAuth and wrappedResp.
                //The wrappedResp is unwrapped before responsevalidation
                byte[] outDataDigest;
                // For these wrapped commands, when they succeed, the TPM is expected to end the
                // transport session. Any nonzero continue flag in the reply is logged. The list
                // includes FlushSpecific of this same transport handle and one SetCapability
                // combination: CapArea 1, SubCap 1, first SetValue byte 1.
                if (resp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS
                    && ((req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthOwner
                       || req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_SetTempDeactivated
                       || req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_PhysicalDisable
                       || req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerClear
                       || (req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerSetDisable
                           && ((TPM_OwnerSetDisableReq)req).DisableState == 1)
                       || req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_ForceClear
                       || req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_RevokeTrust
                       || (req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_FlushSpecific
                          && ((TPM_FlushSpecificReq)req).Handle == tranHandle)
                       || (req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_SetCapability
                       && ((TPM_SetCapabilityReq)req).CapArea == 0x00000001
                       && TpmGeneral.IsEqual(((TPM_SetCapabilityReq)req).SubCap, Pack.ToBuffer((uint)0x00000001))
                       && ((TPM_SetCapabilityReq)req).SetValue[0] == 0x01))))
                {
                    if (transResp.Trailer1.ContinueAuthSession != 0)
                    {
                        _logger.LogMessage("continueTransSession must have been set to FALSE", Message.Severity.Error);
                    }
                }
                else if (_transportStore[tranHandle].TransActive != transResp.Trailer1.ContinueAuthSession)
                {
                    _logger.LogMessage("continueTransSession mismatch" + Common.NEW_LINE
                        + "Expected: " + Common.TpmBoolOutput(_transportStore[tranHandle].TransActive) + Common.NEW_LINE
                        + "Received: " + Common.TpmBoolOutput(transResp.Trailer1.ContinueAuthSession), Message.Severity.Error);
                }

                // From here on, the TPM's flag is the stored state; it decides below whether the
                // record is dropped.
                _transportStore[tranHandle].TransActive = transResp.Trailer1.ContinueAuthSession;

                // TransportVerifyAuthorization checks the response authorisation and yields
                // outDataDigest, which becomes the parameter digest of the output log entry.
                TransportVerifyAuthorization(tranHandle, transResp, resp, out outDataDigest);

                if ((_transportStore[tranHandle].TransInternal.TransPublic.TransAttributes & 0x00000002) == 2)
                {
                    // Compare LogOut
                    var logOut = new TPM_TRANSPORT_LOG_OUT();
                    // Only CurrentTicks and Locality come from this response; TickNonce and
                    // TickRate are taken from the stored configuration.
                    logOut.Parameters.Digest = outDataDigest;
                    logOut.CurrentTicks.CurrentTicks = transResp.CurrentTicks;
                    logOut.CurrentTicks.TickNonce = _tpmConfig.ConfCrypto.CurrentTick.TickNonce;
                    logOut.CurrentTicks.TickRate = _tpmConfig.ConfCrypto.CurrentTick.TickRate;
                    logOut.Locality = transResp.Locality;
                    _transportStore[tranHandle].TransLogOut = logOut;

                    // Extends the running log: new digest = SHA1(packed TransDigest structure,
                    // packed LOG_OUT). This mirrors the chain the TPM keeps, so the two can be
                    // compared.
                    _transportStore[tranHandle].TransInternal.TransDigest.Digest = TpmCrypto.CreateSHA1(
                    TpmGeneral.Concatenate(Pack.ToBuffer(_transportStore[tranHandle].TransInternal.TransDigest),
                        Pack.ToBuffer(logOut)));

                    // With bit 0x4 clear, the TPM's own log digest is fetched and compared. This
                    // happens only in test mode, while the session continues, and never for the
                    // SHA1Start, SHA1Update, SHA1Complete or SHA1CompleteExtend ordinals.
                    if ((_transportStore[tranHandle].TransInternal.TransPublic.TransAttributes & 0x00000004) == 0)
                    {
                        if (_tpmConfig.ConfGeneral.Test
                            && transResp.Trailer1.ContinueAuthSession != 0
                            && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Complete
                            && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1CompleteExtend
                            && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Update
                            && req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Start)
                        {
                            // Get the TPM log from the transport handle and compare with the internal one
                            byte[] buff = GetTransportLog(tranHandle);
                            if (!TpmGeneral.IsEqual(_transportStore[tranHandle].TransInternal.TransDigest.Digest, buff))
                                _logger.LogMessage("The Digest of the log doesn't match", Message.Severity.Error);
                        }
                    }
                }

                // The TPM reported the session as ended, so the local record is dropped.
                if (_transportStore[tranHandle].TransActive == (byte)0)
                {
                    UpdateTransportStore(tranHandle);
                }
            }
            else
            {
                // The transport command itself failed, so the local record for this handle is
                // dropped.
                UpdateTransportStore(tranHandle);
            }

            return transResp.ReturnCode;
        }

        /// <summary>
        /// Releases a transport session, signed by keyHandle. result is true only when the logging
        /// attribute is set and the signature over the final log digest verifies; authHandle
        /// authorises use of the key unless the key is TPM_AUTH_NEVER.
        /// </summary>
        public uint ReleaseTransportSigned(uint keyHandle, uint authHandle, uint transHandle, out uint locality, out TPM_CURRENT_TICKS currentTicks, out byte[] signature, out bool result)
        {
            var rtsReq = new TPM_ReleaseTransportSignedReq();
            var rtsResp = new TPM_ReleaseTransportSignedResp();
            byte[] sharedSecret = null;

            // The anti-replay nonce is bound into both the final log entry and the signed
            // structure checked below.
            Rng.NextBytes(rtsReq.AntiReplay.Nonce);
            rtsReq.KeyHandle = keyHandle;


            // As in ExecuteTransport, an unknown handle sends the request unauthorised and returns
            // the TPM's code with all outputs cleared.
            if (!_transportStore.ContainsKey(transHandle))
            {
                SendTpmOrdinal(rtsReq, rtsResp);
                locality = 0;
                currentTicks = null;
                signature = null;
                result = false;
                return rtsResp.ReturnCode;
            }

            // A key that never needs authorisation leaves only the transport authorisation. The
            // tag becomes AUTH1 and trailer 1 carries the transport handle, with continue set to 0
            // because this command ends the session.
            if (_tpmStorage.LoadedKeys[keyHandle].Key.AuthDataUsage == (byte)TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER)
            {
                rtsReq.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND;
                rtsReq.Trailer1.AuthHandle = transHandle;
                Rng.NextBytes(rtsReq.Trailer1.NonceOdd.Nonce);
                rtsReq.Trailer1.ContinueAuthSession = (byte)0;
                rtsReq.Trailer1.AuthLastNonceEven = _transportStore[transHandle].TransInternal.TransNonceEven;
                rtsReq.Trailer1.OwnerAuth.AuthData = TpmCrypto.CreateHMACSHA1(_transportStore[transHandle].TransInternal.AuthData.AuthData,
                    HashParams(rtsReq, 1));
            }
            else
            {
                // Otherwise trailer 1 authorises key use with the key's DataUsageAuth through
                // authHandle. Trailer 2 carries the transport authorisation, with continue set to
                // 0, as an HMAC over HashParams(rtsReq, 2).
                sharedSecret = _tpmStorage.LoadedKeys[keyHandle].DataUsageAuth;
                FillSessionTrailer1(rtsReq, sharedSecret, authHandle, _continueSession); // authorise for key usage
                rtsReq.Trailer2.EntityAuthHandle = transHandle;
                Rng.NextBytes(rtsReq.Trailer2.EntitynonceOdd.Nonce);
                rtsReq.Trailer2.ContinueEntitySession = (byte)0;
                rtsReq.Trailer2.EntitylastNonceEven = _transportStore[transHandle].TransInternal.TransNonceEven;
                rtsReq.Trailer2.EntityAuth.AuthData = TpmCrypto.CreateHMACSHA1(_transportStore[transHandle].TransInternal.AuthData.AuthData,
                    HashParams(rtsReq, 2));
            }

            SendTpmOrdinal(rtsReq, rtsResp);

            if (rtsResp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                // Forced transport use is switched off once the TPM has accepted the release.
                ForceTransportUse = false;
                locality = rtsResp.Locality;
                currentTicks = rtsResp.CurrentTicks;
                signature = rtsResp.Signature;

                if (_tpmStorage.LoadedKeys[keyHandle].Key.AuthDataUsage == (byte)TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER)
                {
                    // The nonceOdd that was sent is copied into the response so the recomputed
                    // HMAC uses the same nonce pair.
                    rtsResp.Trailer1.NonceOdd = rtsReq.Trailer1.NonceOdd;

                    if (TpmGeneral.IsEqual(TpmCrypto.CreateHMACSHA1(_transportStore[transHandle].TransInternal.AuthData.AuthData,
                            HashParams(rtsResp, 1)), rtsResp.Trailer1.ResAuth.AuthData))
                    {
                        _logger.LogMessage("Verification of the Transport Authorization passed!",
                            Message.Severity.Informational);
                    }
                    else
                    {
                        _logger.LogMessage("Verification of the Transport Authorization failed!",
                            Message.Severity.Error);
                    }
                }
                else
                {
                    // VerifySessionTrailer1 returns 0 when the key-session authorisation checks
                    // out.
                    if (VerifySessionTrailer1(rtsResp, sharedSecret, authHandle) == 0)
                        _logger.LogMessage("Verification of the Session Authorization passed!",
                            Message.Severity.Informational);
                    else
                        _logger.LogMessage("Verification of the Session Authorization failed!",
                            Message.Severity.Error);

                    // As with trailer 1, the sent entity nonceOdd goes into the response before
                    // the transport HMAC is recomputed and compared.
                    rtsResp.Trailer2.EntityNonceOdd = rtsReq.Trailer2.EntitynonceOdd;

                    if (TpmGeneral.IsEqual(TpmCrypto.CreateHMACSHA1(_transportStore[transHandle].TransInternal.AuthData.AuthData,
                            HashParams(rtsResp, 2)), rtsResp.Trailer2.EntityAuth.AuthData))
                    {
                        _logger.LogMessage("Verification of the Transport Authorization passed!",
                            Message.Severity.Informational);
                    }
                    else
                    {
                        _logger.LogMessage("Verification of the Transport Authorization failed!",
                            Message.Severity.Error);
                    }
                }

                // The final log entry's digest is SHA1(ordinal passed through
                // Swap.SwapUnsignedInt32, anti-replay nonce). It is chained onto the raw
                // TransDigest.Digest bytes.
                if ((_transportStore[transHandle].TransInternal.TransPublic.TransAttributes & (uint)2)
                    == 2)
                {
                    var logOut = new TPM_TRANSPORT_LOG_OUT();
                    var pack1 = BitConverter.GetBytes(Swap.SwapUnsignedInt32(rtsReq.Ordinal));

                    logOut.Parameters.Digest = TpmCrypto.CreateSHA1(TpmGeneral.Concatenate(pack1, rtsReq.AntiReplay.Nonce));
                    logOut.CurrentTicks = rtsResp.CurrentTicks;
                    logOut.Locality = rtsResp.Locality;

                    _transportStore[transHandle].TransInternal.TransDigest.Digest = TpmCrypto.CreateSHA1(
                        TpmGeneral.Concatenate(_transportStore[transHandle].TransInternal.TransDigest.Digest,
                        Pack.ToBuffer(logOut)));

                    // The signed structure holds the fixed label "TRAN", the anti-replay nonce and
                    // the final log digest. The signature is checked over SHA1 of its packed form,
                    // using the key handle from the request.
                    var sigInfo = new TPM_SIGN_INFO();
                    sigInfo.Fixed = Encoding.ASCII.GetBytes("TRAN");
                    sigInfo.Replay = rtsReq.AntiReplay;
                    sigInfo.Data = _transportStore[transHandle].TransInternal.TransDigest.Digest;
                    sigInfo.DataLen = (uint)sigInfo.Data.Length;

                    result = TpmCrypto.VerifySignature(rtsReq.KeyHandle, TpmCrypto.CreateSHA1(Pack.ToBuffer(sigInfo)), 
                        rtsResp.Signature);

                    if (result)
                    {
                        _logger.LogMessage("Verification of the Signature passed!", Message.Severity.Informational);
                    }
                    else
                    {
                        _logger.LogMessage("Verification of the Signature failed!", Message.Severity.Error);
                    }


                    // Trailer 2's continue flag is checked whichever authorisation branch was
                    // used.
                    if (rtsResp.Trailer2.ContinueEntitySession != (byte)0)
                    {
                        _logger.LogMessage("continueTransSession was not set to FALSE!", Message.Severity.Error);
                    }

                    // Asks the TPM for its loaded transport handles to confirm this one is gone;
                    // that check can itself prune the active list and, in test mode, the store.
                    if (IsTpmTransportSessionOpen(transHandle))
                    {
                        _logger.LogMessage("Transport Session was not closed!", Message.Severity.Error);
                    }
                    else
                    {
                        _logger.LogMessage("Transport Session was closed correctly", Message.Severity.Informational);
                    }

                    // The local record is dropped only on this logging path.
                    UpdateTransportStore(transHandle);
                }
                else
                {
                    // Without the logging attribute the outputs are reset to zero and null and
                    // result is false, even though the TPM succeeded; the store record is kept.
                    locality = 0;
                    currentTicks = null;
                    signature = null;
                    result = false;
                }
            }
            else
            {
                locality = 0;
                currentTicks = null;
                signature = null;
                result = false;
            }
            return rtsResp.ReturnCode;
        }

        /// <summary>
        /// Convenience overload that supplies the key-authorisation session itself before calling
        /// the full version.
        /// </summary>
        public uint ReleaseTransportSigned(uint keyHandle, uint transHandle, out uint locality, out TPM_CURRENT_TICKS currentTicks, out byte[] signature, out bool result)
        {
            uint tempAuthSession;
            if (_tpmStorage.LoadedKeys[keyHandle].Key.AuthDataUsage == (byte)TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER)
            {
                // A TPM_AUTH_NEVER key needs no session, so 0 is passed as authHandle.
                return ReleaseTransportSigned(keyHandle, 0, transHandle, out locality, out currentTicks, out signature, out result);
            }
            else
            {
                // The Osap property chooses between an OSAP session bound to this key, using its
                // usage auth, and an OIAP session. The new session handle is then used to
                // authorise the key.
                if (Osap)
                {
                    _logger.LogMessage("Start OSAP session creation pointed to the Key", Message.Severity.Informational);
                    tempAuthSession = CreateOSAPKeyHandle(_tpmStorage.LoadedKeys[keyHandle].DataUsageAuth, keyHandle);
                }
                else
                {
                    _logger.LogMessage("Start OIAP session creation", Message.Severity.Informational);
                    tempAuthSession = CreateOIAP();
                }
                return ReleaseTransportSigned(keyHandle, tempAuthSession, transHandle, out locality, out currentTicks, out signature, out result);
            }
        }

        /// <summary>
        /// Probes a transport by running TPM_GetRandom for 20 bytes through it; any non-success
        /// code counts as closed.
        /// </summary>
        public bool IsTransportSessionOpen(uint transHandle)
        {
            uint locality;
            ulong currentTicks;
            // TPM_GetRandom does NOT effect global state, and so can be called at any time as a test of session validity.
            var getRandomReq = new TPM_GetRandomReq();
            var getRandomResp = new TPM_GetRandomResp();
            getRandomReq.bytesRequested = 20;

            // The continue flag is forced to 1 for the probe so the probe itself does not end the
            // session, then restored. A successful probe still advances the stored nonces, ticks
            // and, if logging, the log digest.
            var tempContinueTransport = _continueTransport;
            _continueTransport = 0x01;
            _status = ExecuteTransport(transHandle, getRandomReq, getRandomResp, out currentTicks, out locality);
            _continueTransport = tempContinueTransport;
            if (_status == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                return true;
            }

            // A failed probe removes the handle from the active list. The store record is removed
            // only in test mode.
            if (_activeTransportSessionList.Contains(transHandle))
            {
                _activeTransportSessionList.Remove(transHandle);
            }

            if (_tpmConfig.ConfGeneral.Test)
            {
                _transportStore.Remove(transHandle);
            }

            return false;
        }

        /// <summary>
        /// Checks the TPM's own list of loaded transport handles rather than sending anything
        /// through the session, so the session's nonces and log are left untouched.
        /// </summary>
        public bool IsTpmTransportSessionOpen(uint transHandle, params bool[] exclusive)
        {
            byte[] pbData;
            var list = new TPM_KEY_HANDLE_LIST();

            var tempFtu = _forceTransportUse;
            // Only an explicit first argument of true forces transport use for the capability
            // query; the previous setting is restored right after.
            if ((exclusive.Length == 0) || (exclusive.Length > 0 && !exclusive[0]))
            {
                _forceTransportUse = false;
            }
            else
            {
                _forceTransportUse = true;
            }

            _tpmAdmin.GetCapability((uint) TPM_CAPABILITY_AREA.TPM_CAP_HANDLE,
                (uint) TPM_RESOURCE_TYPE._TPM_RESOURCE_TYPE.TPM_RT_TRANS, out pbData);

            _forceTransportUse = tempFtu;

            // When no transports are loaded, the handle is treated as closed and the same cleanup
            // as below applies.
            Pack.ToObject(pbData, list);
            if (list.Loaded == 0)
            {
                if (_activeTransportSessionList.Contains(transHandle))
                {
                    _activeTransportSessionList.Remove(transHandle);
                }

                if (_tpmConfig.ConfGeneral.Test)
                {
                    _transportStore.Remove(transHandle);
                }

                return false;
            }

            // A handle found in the TPM's list returns true without touching any local state.
            var handleList = new List<uint>(list.Handle);
            if (handleList.Contains(transHandle))
            {
                return true;
            }

            if (_activeTransportSessionList.Contains(transHandle))
            {
                _activeTransportSessionList.Remove(transHandle);
            }

            if (_tpmConfig.ConfGeneral.Test)
            {
                _transportStore.Remove(transHandle);
            }

            return false;
        }

        // Flush specific resource - Session Management
        public uint FlushSpecific(uint handle, TPM_RESOURCE_TYPE._TPM_RESOURCE_TYPE resourceType)
        {
            // Sends TPM_FlushSpecific for one handle and resource type and returns the TPM's code;
            // local bookkeeping is left to callers.
            var flushReq = new TPM_FlushSpecificReq();
            var flushResp = new TPM_FlushSpecificResp();

            flushReq.Handle = handle;
            flushReq.ResourceType = (uint)resourceType;
            TpmGeneral.SendTpmOrdinal(flushReq, flushResp);

            return flushResp.ReturnCode;
        }

        public uint FlushContext(uint contextCountValue)
        {
            // The context count value is used as the handle with resource type TPM_RT_CONTEXT; the
            // store entry is removed only on success.
            uint res = FlushSpecific(contextCountValue, TPM_RESOURCE_TYPE._TPM_RESOURCE_TYPE.TPM_RT_CONTEXT);
            if (res == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                _contextStore.Remove(contextCountValue);
            }
            return res;
        }

        /// <summary>
        /// Flushes every context the TPM reports, then reconciles _contextStore. It returns the
        /// number of successful flushes from the TPM's list, or 0 if listing fails or an exception
        /// occurs.
        /// </summary>
        public int FlushAllTpmContexts()
        {
            try
            {
                int flushResults = 0;
                TPM_KEY_HANDLE_LIST handleList;
                if (GetTpmContextCountList(out handleList) != (uint)TPM_RESULT.TPM_SUCCESS)
                    return 0;
                // Sorting puts the handles in ascending order so contexts are flushed from the
                // lowest count value upward.
                if (handleList.Loaded > 1)
                    Array.Sort(handleList.Handle);
                for (int i = 0; i < handleList.Loaded; i++)
                {
                    if (FlushContext(handleList.Handle[i]) == (uint)TPM_RESULT.TPM_SUCCESS)
                    {
                        flushResults++;
                    }
                }
                // The list is fetched again to see whether anything is still loaded.
                GetTpmContextCountList(out handleList);

                if (handleList.Loaded == 0)
                {
                    // The keys are copied first because FlushContext removes store entries. Any
                    // leftover entry that still flushes successfully was known to the TPM but
                    // absent from its list, so it is logged as an error.
                    foreach (uint ctxCountValue in new List<uint>(_contextStore.Keys))
                    {
                        var ctxHandle = _contextStore[ctxCountValue];
                        if (FlushContext(ctxCountValue) == (uint)TPM_RESULT.TPM_SUCCESS)
                        {
                            _logger.LogMessage("Context Store contains a context which didn't reported by TPM_GetCapability"
                                + Common.NEW_LINE + "Context Count = " + ctxCountValue + Common.NEW_LINE + "Context Handle = " +
                                Common.NEW_LINE + ctxHandle.ToString(), Message.Severity.Error);
                        }
                    }
                    // The store is emptied whatever those extra flushes returned.
                    _contextStore.Clear();

                    _logger.LogMessage("Flush all saved contexts succeeds", Message.Severity.Informational);
                }
                else
                {
                    _logger.LogMessage("Failed to flush all saved contexts", Message.Severity.Error);
                }

                // Only flushes from the first loop are counted; the reconciliation flushes are
                // not.
                return flushResults;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(ex.ToString(), Message.Severity.Error);
                _logger.LogMessage("Failed to flush saved contexts", Message.Severity.Error);
            }
            return 0;
        }

        public int FlushAllContexts()
        {
            // Flushes by each stored blob's ContextCount rather than by the store key. The values
            // are gathered first because FlushContext removes entries from _contextStore.
            var ctxCountValues = new List<uint>();
            int flushResults = 0;
            foreach (uint ctxCountValue in _contextStore.Keys)
            {
                ctxCountValues.Add(_contextStore[ctxCountValue].ContextBlob.ContextCount);
            }
            foreach (uint ctxCountValue in ctxCountValues)
            {
                if (FlushContext(ctxCountValue) == (uint)TPM_RESULT.TPM_SUCCESS)
                {
                    flushResults++;
                }
            }
            return flushResults;
        }

        /// <summary>
        /// Works from the TPM's list of loaded transports rather than the local active list,
        /// flushing in ascending handle order.
        /// </summary>
        public int FlushAllTpmTransports()
        {
            int flushResults = 0;
            TPM_KEY_HANDLE_LIST handleList = _tpmAdmin.GetLoadedTransports;
            if (handleList.Loaded > 1)
                Array.Sort(handleList.Handle);
            for (int i = 0; i < handleList.Loaded; i++)
            {
                if (FlushTransportSession(handleList.Handle[i]) == (uint)TPM_RESULT.TPM_SUCCESS)
                {
                    flushResults++;
                }
            }

            // The list is re-read to confirm the flush; the local active list is cleared in either
            // case.
            handleList = _tpmAdmin.GetLoadedTransports;

            if (handleList.Loaded == 0)
            {
                _logger.LogMessage("Flush all transports succeeds", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("Failed to flush all transports", Message.Severity.Error);
            }
            _activeTransportSessionList.Clear();

            return flushResults;
        }

        public uint FlushTransportSession(uint transHandle)
        {
            // The store record is dropped only when the flush succeeds. The capability check
            // afterwards runs either way, logging an error if the handle is still loaded.
            uint result = FlushSpecific(transHandle, TPM_RESOURCE_TYPE._TPM_RESOURCE_TYPE.TPM_RT_TRANS);
            if (result == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                UpdateTransportStore(transHandle);
            }
            if (IsTpmTransportSessionOpen(transHandle))
            {
                _logger.LogMessage("Transport Session handle#" + Common.ValueOutput(transHandle) + " is still open!",
                    Message.Severity.Error);
            }
            return result;
        }

        public int FlushAllTransports()
        {
            // A snapshot is iterated because FlushTransportSession, through
            // IsTpmTransportSessionOpen, can remove handles from _activeTransportSessionList.
            var ctxTransportList = new List<uint>();
            int flushResults = 0;
            foreach (uint ctxTransportList2 in _activeTransportSessionList)
            {
                ctxTransportList.Add(ctxTransportList2);
            }
            foreach (uint ctxTransport in ctxTransportList)
            {
                if (FlushTransportSession(ctxTransport) == (uint)TPM_RESULT.TPM_SUCCESS)
                {
                    flushResults++;
                }
            }
            return flushResults;
        }

        /// <summary>
        /// Flushes every auth session the TPM reports, in ascending handle order, and returns how
        /// many flushes succeeded.
        /// </summary>
        public int FlushAllTpmSessions()
        {
            int flushResults = 0;
            TPM_KEY_HANDLE_LIST handleList = _tpmAdmin.GetLoadedSessions;
            if (handleList.Loaded > 1)
                Array.Sort(handleList.Handle);
            for (int i = 0; i < handleList.Loaded; i++)
            {
                if (FlushSession(handleList.Handle[i]) == (uint)TPM_RESULT.TPM_SUCCESS)
                {
                    flushResults++;
                }
            }

            // The TPM is re-queried to confirm nothing is still loaded.
            handleList = _tpmAdmin.GetLoadedSessions;

            if (handleList.Loaded == 0)
            {
                _logger.LogMessage("Flush all sessions succeeds", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("Failed to flush all sessions", Message.Severity.Error);
            }
            // All four local session lists are cleared whether or not the TPM confirmed the flush.
            _activeOIAPSessionList.Clear();
            _activeOSAPSessionList.Clear();
            _activeDSAPSessionList.Clear();
            _activeSessionList.Clear();

            return flushResults;
        }

        public int FlushAllSessions()
        {
            // Iterates a snapshot of ActiveSessionList, so the loop does not rely on that list
            // staying unchanged while sessions are flushed.
            var sessionList = new List<uint>();
            int flushResults = 0;
            foreach (uint ssn in ActiveSessionList)
            {
                sessionList.Add(ssn);
            }
            foreach (uint ssnHandle in sessionList)
            {
                if (FlushSession(ssnHandle) == (uint)TPM_RESULT.TPM_SUCCESS)
                {
                    flushResults++;
                }
            }
            return flushResults;
        }

    }
}
