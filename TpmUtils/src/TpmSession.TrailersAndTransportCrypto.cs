/*
 * Builds and checks TPM authorization session trailers, and wraps, unwraps and authenticates
 * commands sent through a transport session. The reflection-based HashParams turns a request or
 * response into bytes from the fields that carry a chosen attribute, and those bytes feed the SHA1
 * and HMAC computations here. FillSessionTrailer and VerifySessionTrailer share per-handle state
 * in _sessionStore: filling records nonceOdd, the continue flag and the entity auth data, and
 * verifying later reads them back and stores the TPM's nonceEven for the next request, so for a
 * given handle the fill must come before the verify. The transport methods take their key material
 * from _transportStore[tranHandle].TransInternal.AuthData and the nonces in the
 * TPM_ExecuteTransport trailer. Session methods report 0 on success and 1 on any failure.
 */
namespace TpmUtils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Reflection;
    using System.IO;
    using System.Security.Cryptography;
    using TpmOrdinals;
    using TpmOrdinals.Utils;
    using TpmOrdinals.Ordinals.Request;
    using Session;

    /// <summary>
    /// Serializable class: TPM Session
    /// </summary>
    public partial class TpmSession : TpmUtils
    {
        #region Methods

        /// <summary>
        /// Serialize the fields of a TPM request/response marked with the given attribute
        /// (fields of nested trailers are included, except for the Sha1Attribute)
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="obj">TPM Request/Response</param>
        /// <param name="attributeType">Attribute to verify</param>
        /// <returns>Parameters buffer or NULL</returns>
        private byte[] HashParams(MemoryStream buffer, object obj, Type attributeType)
        {
            // Holds the whole buffer contents on success, or null when reflection throws.
            byte[] result;

            byte[] value;
            Attribute[] attrs;
            try
            {
                // Takes public and non-public instance fields, so private members of request and
                // response classes are serialized as well.
                FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.NonPublic |
                                                             BindingFlags.Instance |
                                                             BindingFlags.GetField |
                                                             BindingFlags.Public |
                                                             BindingFlags.SetField);
                // .NET does not guarantee the order GetFields returns, so sorting fixes the order
                // in which field bytes are appended and keeps the digest input stable.
                Pack.SortFieldInfo(fields);
                foreach (FieldInfo fi in fields)
                {
                    // Nested trailers are expanded for every attribute except Sha1Attribute, so
                    // parameter digests for transport encryption never pick up trailer fields.
                    if (attributeType.Name != "Sha1Attribute")
                    {
                        if (fi.FieldType.Name.Contains("TRAILER"))
                        {
                            // The nested object writes into the same buffer ahead of this field's
                            // own bytes, and its returned array is not needed because the buffer
                            // already holds the result.
                            HashParams(buffer, fi.GetValue(obj), attributeType);
                        }
                    }
                    attrs = (Attribute[])(fi.GetCustomAttributes(attributeType, false));
                    // Fields without the requested attribute add nothing, and a field whose packed
                    // value is null is also skipped.
                    if (attrs.Length < 1) continue;
                    value = Pack.ToBuffer(fi.GetValue(obj));
                    if (value == null) continue;
                    buffer.Write(value, 0, value.Length);
                }
                // ToArray returns everything in the stream, including bytes the caller wrote
                // before calling; TransportVerifyAuthorization relies on this to put a digest in
                // front of the trailer fields.
                result = buffer.ToArray();
            }
            catch (FieldAccessException e)
            {
                // Every handler prints the message to the console and returns null instead of
                // rethrowing, so callers receive null rather than an exception.
                Console.WriteLine("FieldAccessException : {0}", e.Message);
                result = null;
            }
            catch (TargetException e)
            {
                Console.WriteLine("TargetException : {0}", e.Message);
                result = null;
            }
            catch (ExecutionEngineException e)
            {
                Console.WriteLine("ExecutionEngineException : {0}", e.Message);
                result = null;
            }
            catch (MemberAccessException e)
            {
                Console.WriteLine("MemberAccessException : {0}", e.Message);
                result = null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception : {0}", e.Message);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Fill session trailer
        /// </summary>
        /// <param name="trailerNumber">Trailer number</param>
        /// <param name="tpmReq">TPM Request</param>
        /// <param name="entityAuthData">Entity authorization data</param>
        /// <param name="authHandle">Authorization handle</param>
        /// <param name="continueAuthSession">Specify if session must be terminated or not</param>
        /// <returns>TPM_RESULT value</returns>
        private uint FillSessionTrailer(uint trailerNumber, TPM_ORD_GEN_REQ tpmReq, byte[] entityAuthData, uint authHandle, byte continueAuthSession, params TpmOrdinals.DataStructure.TPM_NONCE[] authLastNonceEven)
        {
            // Test if request is without authorization
            if (tpmReq.GetType() == typeof(TPM_ORD_REQ))
            {
                // A plain TPM_ORD_REQ has no trailer to fill, so the method reports failure (1)
                // rather than success (0).
                return 1;
            }

            // Trailer 1 requires tpmReq to be a TPM_ORD_REQ_AUTH1 and trailer 2 requires a
            // TPM_ORD_REQ_AUTH2; authHandle must already be a key in _sessionStore because it is
            // indexed without a check.
            if (trailerNumber == 1)
            {
                // Set ContinueAuthSession value
                ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.ContinueAuthSession = continueAuthSession;

                // Store authorization handle in the context of the request
                ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.AuthHandle = authHandle;

                // Set AuthLastNonceEven
                if (authLastNonceEven.Length == 0)
                {
                    // By default : authorization internal session
                    ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.AuthLastNonceEven = this._sessionStore[authHandle].AuthLastNonceEven;
                }
                else
                {
                    // Extra : external authorization session
                    ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.AuthLastNonceEven = authLastNonceEven[0];
                }

                // Generate nonceOdd in the case it was set to default
                TpmOrdinals.DataStructure.TPM_NONCE nonceDefault = new TpmOrdinals.DataStructure.TPM_NONCE();
                // A nonceOdd equal to the Nonce of a freshly constructed TPM_NONCE counts as not
                // set by the caller, so random bytes are written over it; a caller-supplied nonce
                // is kept.
                if (TpmGeneral.IsEqual(nonceDefault.Nonce, ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.NonceOdd.Nonce))
                {
                    // Generate it (it shall be random)
                    RandomNumberGenerator rnd = RandomNumberGenerator.Create();
                    // GetBytes fills the existing nonce array in place, so the trailer keeps its
                    // array and only its contents change.
                    rnd.GetBytes(((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.NonceOdd.Nonce);
                }

                // Store NonceOdd
                if (TpmGeneral.IsEqual(nonceDefault.Nonce, this._sessionStore[authHandle].NonceOdd.Nonce))
                {
                    // The first request on a handle records its nonceOdd in the session; once a
                    // value is stored, later requests on the handle get that stored value copied
                    // into their trailer, replacing the one prepared above.
                    this._sessionStore[authHandle].NonceOdd = ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.NonceOdd;
                }
                else
                {
                    ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.NonceOdd = this._sessionStore[authHandle].NonceOdd;
                }

            }
            else if (trailerNumber == 2)
            {
                // Set ContinueAuthSession value
                ((TPM_ORD_REQ_AUTH2)tpmReq).Trailer2.ContinueEntitySession = continueAuthSession;

                // Set AuthHandle
                ((TPM_ORD_REQ_AUTH2)tpmReq).Trailer2.EntityAuthHandle = authHandle;

                // Set AuthLastNonceEven
                if (authLastNonceEven.Length == 0)
                {
                    // By default : authorization internal session
                    ((TPM_ORD_REQ_AUTH2)tpmReq).Trailer2.EntitylastNonceEven = this._sessionStore[authHandle].AuthLastNonceEven;
                }
                else
                {
                    // Extra : external authorization session
                    ((TPM_ORD_REQ_AUTH2)tpmReq).Trailer2.EntitylastNonceEven = authLastNonceEven[0];
                }

                // Generate nonceOdd (it shall be random)
                RandomNumberGenerator rnd = RandomNumberGenerator.Create();
                // Unlike trailer 1, the second trailer always gets a fresh random nonceOdd, and it
                // always replaces the one stored in the session.
                rnd.GetBytes(((TPM_ORD_REQ_AUTH2)tpmReq).Trailer2.EntitynonceOdd.Nonce);

                // Store NonceOdd
                this._sessionStore[authHandle].NonceOdd = ((TPM_ORD_REQ_AUTH2)tpmReq).Trailer2.EntitynonceOdd;
            }
            else
            {
                return 1;
            }

            // Store terminaison mode : if The session must be terminated
            this._sessionStore[authHandle].Active = continueAuthSession;

            // Compute HMAC authorization
            byte[] hmac;
            // AuthData is left as constructed unless one of the session types below matches, and
            // the null test further down relies on that.
            TpmOrdinals.DataStructure.TPM_AUTHDATA paramAuthData = new TpmOrdinals.DataStructure.TPM_AUTHDATA();
            // OIAP sessions key the HMAC with the caller's entity auth data, while OSAP and DSAP
            // key it with the session's SharedSecret; both hash the request parameters chosen by
            // trailer number.
            if (this._sessionStore[authHandle].Type == (byte)TPM_Const.TPM_PID_OIAP)
            {
                // OIAP session
                hmac = TpmCrypto.CreateHMACSHA1(entityAuthData,
                                                this.HashParams(tpmReq, trailerNumber));
                paramAuthData.AuthData = hmac;
            }
            else if ((this._sessionStore[authHandle].Type == (byte)TPM_Const.TPM_PID_OSAP) ||
                     (this._sessionStore[authHandle].Type == (byte)TPM_Const.TPM_PID_DSAP))
            {
                // OSAP or DSAP session
                hmac = TpmCrypto.CreateHMACSHA1(this._sessionStore[authHandle].SharedSecret,
                                                this.HashParams(tpmReq, trailerNumber));
                paramAuthData.AuthData = hmac;
            }

            // Store HMAC authorization
            if (paramAuthData.AuthData != null)
            {
                // The HMAC goes into OwnerAuth for trailer 1 and into EntityAuth for trailer 2.
                if (trailerNumber == 1)
                {
                    ((TPM_ORD_REQ_AUTH1)tpmReq).Trailer1.OwnerAuth = paramAuthData;
                }
                else if (trailerNumber == 2)
                {
                    ((TPM_ORD_REQ_AUTH2)tpmReq).Trailer2.EntityAuth = paramAuthData;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                // Reached when AuthData is still null, meaning none of the OIAP, OSAP or DSAP
                // branches assigned an HMAC.
                return 1;
            }

            // Store entity authorization data in the session
            if (entityAuthData != null)
                this._sessionStore[authHandle].AuthData = entityAuthData;

            // The entity auth data stored above lets the three-argument VerifySessionTrailer check
            // the response without the caller passing the secret again.
            return 0;
        }

        /// <summary>
        /// Verify session trailer
        /// </summary>
        /// <param name="trailerNumber">Trailer number</param>
        /// <param name="tpmResp">TPM Response</param>
        /// <param name="entityAuthData">Entity authorization data</param>
        /// <param name="authHandle">Authorization handle</param>
        /// <returns>TPM_RESULT value</returns>
        private uint VerifySessionTrailer(uint trailerNumber, TPM_ORD_GEN_RESP tpmResp, byte[] entityAuthData, uint authHandle)
        {
            // Drops the last four characters of the response type name for log output, for example
            // "TPM_SealResp" becomes "TPM_Seal".
            string cmdName = tpmResp.GetType().Name.Substring(0, tpmResp.GetType().Name.Length - 4);
            // Test if response is without authorization
            if (tpmResp.GetType() == typeof(TPM_ORD_RESP))
            {
                // Failure is returned for a response without a trailer and for a handle not
                // present in _sessionStore, before any session state is read.
                return 1;
            }

            // Test if session handle
            if (!this._sessionStore.ContainsKey(authHandle))
            {
                return 1;
            }

            
            // ContinueAuthSession value
            if (trailerNumber == 1)
            {
                // For these delegation ordinals on a DSAP session, the response must clear
                // continueAuthSession; a mismatch is only logged and does not change the return
                // value.
                if (((tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_Manage)) || (tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_LoadOwnerDelegation))) && IsDSAPSession(authHandle)) {
                    if (
                        ((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ContinueAuthSession != (byte)0x00)
                    {
                        _logger.LogMessage("ContinueAuthSession must have been set to FALSE", Utils.Message.Severity.Error);
                    }
                } else
                if (tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateKey) ||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_CreateWrapKey) ||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_Seal) ||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_Sealx) ||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuth) ||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuthOwner) ||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_NV_DefineSpace)||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_CreateCounter)||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_OwnerClear)||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_CreateKeyDelegation)||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_Delegate_CreateOwnerDelegation)||
                    tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_MakeIdentity))

                {
                        // These ordinals must end their session, so any nonzero
                        // ContinueAuthSession is logged as an error; every other ordinal is
                        // compared with the flag saved by FillSessionTrailer.
                        if (((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ContinueAuthSession != (byte)0x00)
                        {
                            _logger.LogMessage("ContinueAuthSession must have been set to FALSE", Utils.Message.Severity.Error);
                        }
                }
                
                else if (tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseCounter) && IsOSAPSession(authHandle))
                {
                    // ReleaseCounter must close only an OSAP session; on other session types it
                    // falls through to the general comparison with the request flag.
                    if (((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ContinueAuthSession != (byte)0x00)
                    {
                        _logger.LogMessage("ContinueAuthSession must have been set to FALSE", Utils.Message.Severity.Error);
                    }
                }
                else if (this._sessionStore[authHandle].Active != ((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ContinueAuthSession)
                {
                    // Check content of ContinueAuthSession value is the same as the request
                    _logger.LogMessage("ContinueAuthSession mismatch" + Common.NEW_LINE +
                        "Expected: " + Common.TpmBoolOutput(this._sessionStore[authHandle].Active) + Common.NEW_LINE +
                        "Received: " + Common.TpmBoolOutput(((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ContinueAuthSession),
                        Utils.Message.Severity.Error);
                }

                // Store ContinueAuthSession value
                this._sessionStore[authHandle].Active = ((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ContinueAuthSession;

                // Store NonceEven
                this._sessionStore[authHandle].AuthLastNonceEven = ((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.NonceEven;

                // Copy NonceOdd
                ((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.NonceOdd = this._sessionStore[authHandle].NonceOdd;
            }
            else if (trailerNumber == 2)
            {
                // On the second trailer only ChangeAuth and MakeIdentity must clear the continue
                // flag; the other ordinals must echo the value sent in the request.
                if ((tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_ChangeAuth)) || (tpmResp.Ordinal == ((uint)TPM_ORD.Ordinals.TPM_ORD_MakeIdentity)))
                {
                    if (((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.ContinueEntitySession != (byte)0x00)
                    {
                        _logger.LogMessage("ContinueAuthSession must have been set to FALSE", Utils.Message.Severity.Error);
                    }
                }
                else if (this._sessionStore[authHandle].Active != ((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.ContinueEntitySession)
                {
                    // Check content of ContinueAuthSession value is the same as the request
                    _logger.LogMessage("ContinueAuthSession mismatch" + Common.NEW_LINE +
                        "Expected: " + Common.TpmBoolOutput(this._sessionStore[authHandle].Active) + Common.NEW_LINE +
                        "Received: " + Common.TpmBoolOutput(((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.ContinueEntitySession),
                        Utils.Message.Severity.Error);
                }

                // Store ContinueAuthSession value
                this._sessionStore[authHandle].Active = ((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.ContinueEntitySession;

                // Store NonceEven
                this._sessionStore[authHandle].AuthLastNonceEven = ((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.EntityNonceEven;

                // Copy NonceOdd
                ((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.EntityNonceOdd = this._sessionStore[authHandle].NonceOdd;
            }
            else
            {
                return 1;
            }

            // Verify HMAC authorization
            byte[] hmac;
            // The nonceOdd copied into the response trailer above must be in place before this
            // point, because the response parameter hash includes it.
            TpmOrdinals.DataStructure.TPM_AUTHDATA paramAuthData = new TpmOrdinals.DataStructure.TPM_AUTHDATA();
            // The HMAC is keyed exactly as in FillSessionTrailer: entity auth data for OIAP,
            // SharedSecret for OSAP and DSAP.
            if (this._sessionStore[authHandle].Type == (byte)TPM_Const.TPM_PID_OIAP)
            {
                // OIAP session
                hmac = TpmCrypto.CreateHMACSHA1(entityAuthData,
                                                this.HashParams(tpmResp, trailerNumber));
                paramAuthData.AuthData = hmac;
            }
            else if ((this._sessionStore[authHandle].Type == (byte)TPM_Const.TPM_PID_OSAP) ||
                (this._sessionStore[authHandle].Type == (byte)TPM_Const.TPM_PID_DSAP))
            {
                // OSAP or DSAP session
                hmac = TpmCrypto.CreateHMACSHA1(this._sessionStore[authHandle].SharedSecret,
                                                this.HashParams(tpmResp, trailerNumber));
                paramAuthData.AuthData = hmac;
            }

            // Session active ?
            if (this._sessionStore[authHandle].Active == 0x00)
            {
                // Update session storage
                this.UpdateSessionStore(authHandle);
                // A cleared continue flag means the TPM should have closed the session, so the
                // local store is updated and the session is confirmed as no longer open; nothing
                // after this reads _sessionStore.
                if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                    _logger.LogMessage("Check session was closed", Utils.Message.Severity.Debug);
                // FieldUpgrade responses skip both open and closed checks; for all other ordinals
                // an unexpected session state is logged as an error but does not affect the return
                // value.
                if (tpmResp.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_FieldUpgrade && this.IsTpmSessionOpen(authHandle))
                    _logger.LogMessage("Session (handle #" + Common.ValueOutput(authHandle) + ") was not closed", Utils.Message.Severity.Error);
                else
                    if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                        _logger.LogMessage("Session (handle #" + Common.ValueOutput(authHandle) + ") was correctly closed", Utils.Message.Severity.Debug);
            }
            else
            {
                if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                {
                    if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                        _logger.LogMessage("Check session is still open", Utils.Message.Severity.Debug);
                }
                // Mirrors the closed-session check: with the continue flag set, the session must
                // still be reported open.
                if (tpmResp.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_FieldUpgrade && !this.IsTpmSessionOpen(authHandle))
                    _logger.LogMessage("Session (handle #" + Common.ValueOutput(authHandle) + ") was closed", Utils.Message.Severity.Error);
                else
                    if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                        _logger.LogMessage("Session (handle #" + Common.ValueOutput(authHandle) + ") is still opened", Utils.Message.Severity.Debug);
            }

            // Display Response AuthData
            string responseDisplay = string.Empty;
            // Trailer numbers other than 1 returned earlier, so the else branch here always
            // handles trailer 2.
            if (trailerNumber == 1)
            {
                responseDisplay =
                "Received resAuth:" + Common.NEW_LINE + HexEncoding.ToString(((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ResAuth.AuthData);
            }
            else
            {
                responseDisplay =
                "Received resAuth:" + Common.NEW_LINE + HexEncoding.ToString(((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.EntityAuth.AuthData); 
            }
            // At debug level 1 or higher, the received resAuth and the locally computed HMAC are
            // logged next to each other for comparison.
            if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                _logger.LogMessage(cmdName + " Response:" + Common.NEW_LINE + responseDisplay + Common.NEW_LINE + "Expected resAuth:" + Common.NEW_LINE + HexEncoding.ToString(paramAuthData.AuthData), Utils.Message.Severity.Debug);

            // Compare HMAC
            if (trailerNumber == 1)
            {
                // The result depends only on the HMAC comparison: 0 when the computed value
                // matches the TPM's resAuth, 1 otherwise.
                if (TpmGeneral.IsEqual(paramAuthData.AuthData, ((TPM_ORD_RESP_AUTH1)tpmResp).Trailer1.ResAuth.AuthData))
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else if (trailerNumber == 2)
            {
                if (TpmGeneral.IsEqual(paramAuthData.AuthData, ((TPM_ORD_RESP_AUTH2)tpmResp).Trailer2.EntityAuth.AuthData))
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }

            // Fallback return for any trailer number other than 1 or 2.
            return 1;
        }

        /// <summary>
        /// Verify session trailer i.e internal session
        /// </summary>
        /// <param name="trailerNumber">Trailer number</param>
        /// <param name="tpmResp">TPM Response</param>
        /// <param name="authHandle">Authorization handle</param>
        /// <returns>TPM_RESULT value</returns>
        private uint VerifySessionTrailer(uint trailerNumber, TPM_ORD_GEN_RESP tpmResp, uint authHandle)
        {
            // Uses the entity auth data that FillSessionTrailer stored for this handle, so it is
            // only meaningful after a request was filled on the same handle.
            return this.VerifySessionTrailer(trailerNumber, tpmResp, this._sessionStore[authHandle].AuthData, authHandle);
        }

        /// <summary>
        /// Compute parameter encryption with MGF1
        /// Ref: TPM Main part 3 Command, Rev 99
        /// </summary>
        /// <param name="tranHandle">Transport handle</param>
        /// <param name="transReq">TPM_ExecuteTransport Request</param>
        /// <param name="req">TPM request</param>
        /// <returns>TPM_ExecuteTransport Request</returns>
        private byte[] TransportEncryptMGF1WrappedCmd(uint tranHandle, TpmOrdinals.Ordinals.Request.TPM_ExecuteTransportReq transReq, TPM_ORD_GEN_REQ req)
        {
            // The MGF1 seed is lastNonceEven, nonceOdd, the tag and the transport auth data; each
            // nonce and the auth data must be at least 20 bytes, because exactly 20 are copied.
            MemoryStream ms = new MemoryStream();

            // Verify command (ref TPM Main part 3 command 2.13.4.3.)
            // Encryption
            //   b)
            //      1)
            // lastNonceEven */
            ms.Write(transReq.Trailer1.AuthLastNonceEven.Nonce, 0, 20);

            // nonceOdd
            ms.Write(transReq.Trailer1.NonceOdd.Nonce, 0, 20);

            // TAG = "in"
            byte[] inTag = Encoding.ASCII.GetBytes("in");
            // ASCII "in" adds 2 bytes, so the finished seed is 20 + 20 + 2 + 20 = 62 bytes.
            ms.Write(inTag, 0, inTag.Length);

            // + A1
            ms.Write(_transportStore[tranHandle].TransInternal.AuthData.AuthData, 0, 20);

            // The seed is captured before the stream is replaced, because the new stream is used
            // as HashParams' output buffer.
            byte[] tmpBuf = ms.ToArray();
            ms.Close();
            ms = new MemoryStream();

            byte[] rq;
            int size;
            // For every ordinal except DSAP, the parameters are the request's Sha1Attribute
            // fields, serialized without trailers.
            if (req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP)
            {
                // Params
                // rq = params of the request
                rq = this.HashParams(ms, req, typeof(TpmOrdinals.Sha1Attribute));
                // The first four serialized bytes are dropped. For example, a 32-byte
                // serialization leaves size 28, and the MGF1 mask below is also 28 bytes long.
                size = rq.Length - 4;

                // Remove ordinal
                byte[] tmp = new byte[size];
                Buffer.BlockCopy(rq, 4, tmp, 0, size);
                rq = tmp;
            }
            else
            {
                // A DSAP request encrypts only its EntityValue, and the copy keeps the XOR below
                // from touching the request's own array.
                rq = ((TPM_DSAPReq)req).EntityValue;
                size = rq.Length;

                byte[] tmp = new byte[size];
                Buffer.BlockCopy(rq, 0, tmp, 0, size);
                rq = tmp;
            }

            // Prepare MGF1
            byte[] mgf1 = TpmCrypto.MGF1(tmpBuf, size);

            // Encrypted content = params XOR MGF1
            byte[] wrappedCmd = TpmCrypto.XOR(mgf1, rq);

            // The mask and the parameters have the same length, so the XOR result is the encrypted
            // parameter block with no padding.
            return wrappedCmd;
        }

        /// <summary>
        /// Compute parameter encryption with AES128-CTR
        /// Ref: TPM Main part 3 Command, Rev 99
        /// </summary>
        /// <param name="tranHandle">Transport handle</param>
        /// <param name="transReq">TPM_ExecuteTransport Request</param>
        /// <param name="req">TPM request</param>
        /// <returns>TPM_ExecuteTransport Request</returns>
        private byte[] TransportEncryptAESWrappedCmd(uint tranHandle, TpmOrdinals.Ordinals.Request.TPM_ExecuteTransportReq transReq, TpmOrdinals.TPM_ORD_GEN_REQ req)
        {
            // Unlike the MGF1 variant, this seed omits the transport auth data, which instead
            // provides the AES key.
            MemoryStream ms = new MemoryStream();

            // Verify command (ref TPM Main part 3 command 2.13.4.3.)
            //
            // Encryption
            //    d)
            //    1)
            //    lastNonceEven */

            int outSize = 16;

            // The seed is lastNonceEven, nonceOdd and "in", which is 20 + 20 + 2 = 42 bytes,
            // reduced by MGF1 to outSize (16) bytes.
            ms.Write(transReq.Trailer1.AuthLastNonceEven.Nonce, 0, 20);

            // nonceOdd
            ms.Write(transReq.Trailer1.NonceOdd.Nonce, 0, 20);

            // TAG = "in"
            byte[] inTag = Encoding.ASCII.GetBytes("in");
            ms.Write(inTag, 0, inTag.Length);

            // The 16-byte MGF1 output is passed to AESCTREncrypt as its third argument, alongside
            // the key and the parameters.
            byte[] tmpBuf = ms.ToArray();
            ms.Close();

            // Prepare MGF1
            byte[] mgf1 = TpmCrypto.MGF1(tmpBuf, outSize);

            ms = new MemoryStream();

            byte[] rq;
            int size;
            // The parameters are selected exactly as in TransportEncryptMGF1WrappedCmd:
            // Sha1Attribute fields without the leading four bytes, or a copy of EntityValue for
            // DSAP.
            if (req.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP)
            {
                // Params
                // rq = params of the request
                rq = this.HashParams(ms, req, typeof(TpmOrdinals.Sha1Attribute));
                size = rq.Length - 4;

                // Remove ordinal
                byte[] tmp = new byte[size];
                Buffer.BlockCopy(rq, 4, tmp, 0, size);
                rq = tmp;
            }
            else
            {
                rq = ((TPM_DSAPReq)req).EntityValue;
                size = rq.Length;

                byte[] tmp = new byte[size];
                Buffer.BlockCopy(rq, 0, tmp, 0, size);
                rq = tmp;
            }

            // Request encryption key
            byte[] key = new byte[outSize];
            // The AES-128 key is the first 16 of the 20 bytes of transport auth data.
            Buffer.BlockCopy(_transportStore[tranHandle].TransInternal.AuthData.AuthData, 0, key, 0, outSize);

            // Encrypted content
            byte[] wrappedCmd = TpmCrypto.AESCTREncrypt(key,
                    rq,
                    mgf1);

            return wrappedCmd;
        }

        /// <summary>
        /// Compute parameter decryption with MGF1
        /// Ref: TPM Main part 3 Command, Rev 99
        /// </summary>
        /// <param name="tranHandle">Transport handle</param>
        /// <param name="transResp">TPM_ExecuteTransport Response</param>
        /// <param name="resp">TPM response</param>
        /// <returns>TPM_ExecuteTransport Response</returns>
        private byte[] TransportDecryptMGF1WrappedCmd(uint tranHandle, TpmOrdinals.Ordinals.Response.TPM_ExecuteTransportResp transResp, TpmOrdinals.TPM_ORD_GEN_RESP resp)
        {
            // DSAP response : the wrapped response is returned as is
            if (resp.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP)
            {
                // DSAP responses are handed back untouched, and their wrapped bytes are not
                // decrypted.
                return transResp.WrappedRsp;
            }

            // The response seed is nonceEven, nonceOdd, "out" and the auth data, which is 20 + 20
            // + 3 + 20 = 63 bytes, one more than on the request side.
            MemoryStream ms = new MemoryStream();

            // Verify response (ref TPM Main part 3 command 2.13.4.3.)
            // Encryption
            //   b)
            //      1)
            // lastNonceEven */
            ms.Write(transResp.Trailer1.NonceEven.Nonce, 0, 20);

            // nonceOdd
            ms.Write(transResp.Trailer1.NonceOdd.Nonce, 0, 20);

            // TAG = "out"
            byte[] inTag = Encoding.ASCII.GetBytes("out");
            ms.Write(inTag, 0, inTag.Length);

            // + A1
            ms.Write(_transportStore[tranHandle].TransInternal.AuthData.AuthData, 0, 20);

            byte[] tmpBuffer = ms.ToArray();
            ms.Close();

            byte[] wrappedCmd;
            byte[] mgf1;
            byte[] unwrappedCmd;

            // TransportUnwrappedCmd supplies the encrypted parameter bytes and reports whether the
            // response carries an output handle; a null result leaves the wrapped response as
            // received.
            bool hasOutHandle = TransportUnwrappedCmd(transResp, resp, out unwrappedCmd);
            if (unwrappedCmd == null)
                return transResp.WrappedRsp;

            // The mask length equals the encrypted length, so the XOR recovers the parameters byte
            // for byte.
            int size2 = unwrappedCmd.Length;

            // Decrypted content = params XOR MGF1
            mgf1 = TpmCrypto.MGF1(tmpBuffer, size2);
            wrappedCmd = TpmCrypto.XOR(mgf1, unwrappedCmd);

            // The plaintext is written back into WrappedRsp after the 10-byte header (2-byte tag,
            // 4-byte size, 4-byte return code), or after 14 bytes when a 4-byte output handle
            // follows the header.
            if (hasOutHandle)
            {
                Buffer.BlockCopy(wrappedCmd, 0, transResp.WrappedRsp, 14, wrappedCmd.Length);
            }
            else
            {
                Buffer.BlockCopy(wrappedCmd, 0, transResp.WrappedRsp, 10, wrappedCmd.Length);
            }

            // The decrypted parameters are returned, and WrappedRsp has also been changed in
            // place.
            return wrappedCmd;
        }

        /// <summary>
        /// Verify TPM_ExecuteTransport Response (AuthData)
        /// Ref: TPM Main part 3 Command, Rev 99
        /// </summary>
        /// <param name="tranHandle">Transport handle</param>
        /// <param name="transResp">TPM_ExecuteTransport Response</param>
        /// <param name="resp">TPM response</param>
        /// <param name="H2">out H2</param>
        private void TransportVerifyAuthorization(uint tranHandle, TpmOrdinals.Ordinals.Response.TPM_ExecuteTransportResp transResp, TpmOrdinals.TPM_ORD_GEN_RESP resp, out byte[] H2)
        {
            MemoryStream ms = new MemoryStream();

            // Verify response (ref TPM Main part 3 command 2.13.4.3.)
            // Step 8
            byte[] rp;
            // A 10-byte response has only a header, so a bare TPM_ORD_GEN_RESP carrying only Tag,
            // Size, ReturnCode and Ordinal is hashed instead of the typed response.
            if (resp.Size != 10)
            {
                rp = HashParams(ms, resp, typeof(Sha1Attribute));
            }
            else
            {
                TPM_ORD_GEN_RESP tmpResp = new TPM_ORD_GEN_RESP();
                tmpResp.Ordinal = resp.Ordinal;
                tmpResp.ReturnCode = resp.ReturnCode;
                tmpResp.Size = resp.Size;
                tmpResp.Tag = resp.Tag;
                rp = HashParams(ms, tmpResp, typeof(Sha1Attribute));
            }
            ms.Close();

            // Step 10)
            H2 = TpmCrypto.CreateSHA1(rp);

            // Step 11)
            ms = new MemoryStream();
            // The digest input is returnCode (4), ordinal (4), currentTicks (8), locality (4),
            // wrappedRspSize (4) and H2 (20), which is 44 bytes in all.
            ms.Write(Pack.ToBuffer(transResp.ReturnCode), 0, 4);
            ms.Write(Pack.ToBuffer(transResp.Ordinal), 0, 4);
            ms.Write(Pack.ToBuffer(transResp.CurrentTicks), 0, 8);
            ms.Write(Pack.ToBuffer(transResp.Locality), 0, 4);
            ms.Write(Pack.ToBuffer(transResp.WrappedRspSize), 0, 4);
            ms.Write(H2, 0, H2.Length);

            // This 20-byte digest is written first, and HashParams then appends the HmacAttribute1
            // fields of transResp, including nested trailers, after it.
            byte[] rp1 = TpmCrypto.CreateSHA1(ms.ToArray());
            ms.Close();

            ms = new MemoryStream();
            ms.Write(rp1, 0, rp1.Length);
            rp = HashParams(ms, transResp, typeof(HmacAttribute1));
            ms.Close();

            // The HMAC is keyed with the transport session's auth data over that combined buffer.
            byte[] Owner_HMAC;
            // Step 12)
            Owner_HMAC = TpmCrypto.CreateHMACSHA1(_transportStore[tranHandle].TransInternal.AuthData.AuthData, rp);


            // Verification of AuthData
            if (!TpmGeneral.IsEqual(Owner_HMAC,
                                       transResp.Trailer1.ResAuth.AuthData))
            {
                // A mismatch is only logged; H2 has already been assigned, so the caller gets it
                // whether or not verification passed.
                _logger.LogMessage("Verification of Transport Session trailer failed", Utils.Message.Severity.Error);

                if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                    _logger.LogMessage("Received AuthData: " + HexEncoding.ToString(transResp.Trailer1.ResAuth.AuthData) +
                                 Common.NEW_LINE +
                                 "Expected AuthData: " + HexEncoding.ToString((byte[])Owner_HMAC), Utils.Message.Severity.Error);
            }
        }

        /// <summary>
        /// Compute log in
        /// Ref: TPM Main part 3 Command, Rev 99
        /// </summary>
        /// <param name="tranHandle">Transport handle</param>
        /// <param name="H1">H1 (Params of the request)</param>
        /// <param name="transReq">TPM_ExecuteTransport Request</param>
        /// <param name="req">TPM request</param>
        private void TransportComputeLogIn(uint tranHandle, byte[] H1, TpmOrdinals.Ordinals.Request.TPM_ExecuteTransportReq transReq, TPM_ORD_GEN_REQ req)
        {
            // The factory's ordinal table supplies the number of key handles each command uses.
            TpmOrdinalsFactory ordFactory = TpmOrdinalsFactory.GetInstance();

            // Store H1 in log in
            TpmOrdinals.DataStructure.TPM_TRANSPORT_LOG_IN transLogIn = new TpmOrdinals.DataStructure.TPM_TRANSPORT_LOG_IN();
            // H1 is recorded as the parameter digest of the log entry, and the entry is attached
            // to the transport session before its key hash is worked out.
            transLogIn.Parameters.Digest = H1;

            // Store LogIn in Transport Session Handle
            _transportStore[tranHandle].TransLogIn = transLogIn;

            # region TPM_TRANSPORT_LOG_IN KeyHandle's hashed public key

            // Get list of tag
            List<ushort> tagList = new List<ushort>((ushort[])TpmGeneral.GetEnumValues(typeof(TpmOrdinals.DataEnum.TPM_TAG._TPM_TAG)));

            // Test request
            if (!ordFactory.Ordinals.ContainsKey(req.Ordinal) ||
                req.Size != Pack.ToBuffer(req).Length ||
                !tagList.Contains(req.Tag))
            {
                // Unknown ordinals, a Size that differs from the packed length, or an unknown tag
                // end processing here, and in that case the transport digest below is not
                // recomputed.
                return;
            }

            // Avoid NULL KeyHandle case : fill NULL hash
            if (ordFactory.Ordinals[req.Ordinal].NumberKeyHandle == (byte)KeyHandleType.NoneKeyHandle)
            {
                // Commands that use no key handle log the hash of a newly constructed TPM_DIGEST.
                transLogIn.PubKeyHash = new TpmOrdinals.DataStructure.TPM_DIGEST();
            }

            // Despite its name, publicKey holds the SHA1 returned by TransportHashPubKey, so the
            // log stores a hash of that hash.
            byte[] publicKey = null;

            // 1/ Particular case : FlushSpecific
            if (req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_FlushSpecific && ((TPM_FlushSpecificReq)req).ResourceType == (uint)TpmOrdinals.DataStructure.TPM_RESOURCE_TYPE.TPM_RT_KEY)
            {
                // FlushSpecific and SaveContext name their key in a Handle field, and only when
                // the resource type is TPM_RT_KEY.
                publicKey = this.TransportHashPubKey(((TPM_FlushSpecificReq)req).Handle);
                if (publicKey != null)
                    transLogIn.PubKeyHash.Digest = TpmCrypto.CreateSHA1(publicKey);
            }

            // 2/ Particular case : ContextSave
            if (req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_SaveContext &&
                    ((TPM_SaveContextReq)req).ResourceType == (uint)TpmOrdinals.DataStructure.TPM_RESOURCE_TYPE.TPM_RT_KEY)
            {
                publicKey = this.TransportHashPubKey(((TPM_SaveContextReq)req).Handle);
                if (publicKey != null)
                    transLogIn.PubKeyHash.Digest = TpmCrypto.CreateSHA1(publicKey);
            }

            // 3/ One KeyHandle is used in the request
            if (ordFactory.Ordinals[req.Ordinal].NumberKeyHandle >= (byte)KeyHandleType.KeyHandle)
            {
                // For other keyed commands, the handle is the first 4 bytes after the 10-byte
                // request header (tag 2, size 4, ordinal 4) of the wrapped command, converted from
                // big-endian.
                uint KeyHandle;
                if (req.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerReadInternalPub)
                {
                    KeyHandle = ((TPM_OwnerReadInternalPubReq)req).KeyHandle;
                }
                else
                {
                    byte[] data = new byte[4];
                    Buffer.BlockCopy(transReq.WrappedCmd, 10, data, 0, 4);
                    KeyHandle = Swap.SwapUnsignedInt32(BitConverter.ToUInt32(data, 0));
                }

                publicKey = this.TransportHashPubKey(KeyHandle);
                if (publicKey != null)
                {
                    transLogIn.PubKeyHash.Digest = TpmCrypto.CreateSHA1(publicKey);
                }
            }

            // 4/ Two KeyHandles are used in the request
            if (ordFactory.Ordinals[req.Ordinal].NumberKeyHandle == (byte)KeyHandleType.TwoKeyHandles)
            {
                byte[] data = new byte[4];
                // The second key handle follows the first at offset 14 of the wrapped command.
                Buffer.BlockCopy(transReq.WrappedCmd, 14, data, 0, 4);

                uint KeyHandle2 = Swap.SwapUnsignedInt32(BitConverter.ToUInt32(data, 0));

                byte[] publicKey2 = this.TransportHashPubKey(KeyHandle2);
                // The combined hash is SHA1 of the first and second key hashes concatenated, and
                // it is written only when both lookups succeeded; otherwise the digest keeps its
                // earlier value.
                if ((publicKey != null) && (publicKey2 != null))
                {
                    transLogIn.PubKeyHash.Digest = TpmCrypto.CreateSHA1(TpmGeneral.Concatenate(publicKey, publicKey2));
                }
            }
            #endregion

            // Transport digest = SHA1(Previous digest, Log in)
            TpmOrdinals.DataStructure.TPM_DIGEST transDigest = _transportStore[tranHandle].TransInternal.TransDigest;
            // The new value is SHA1 over the packed current transport digest followed by the
            // packed log entry, and it is assigned to transDigest.Digest.
            transDigest.Digest = TpmCrypto.CreateSHA1(TpmGeneral.Concatenate(
                            Pack.ToBuffer(_transportStore[tranHandle].TransInternal.TransDigest),
                            Pack.ToBuffer(transLogIn)));
        }

        /// <summary>
        /// Return Hash of Public Key of loaded keys
        /// </summary>
        /// <param name="keyHandle">Key handle</param>
        /// <returns>Hash of public key</returns>
        private byte[] TransportHashPubKey(uint keyHandle)
        {
            // Test if it is SRK key handle
            if (keyHandle == TPMConfig.TpmConfig.SRK_RESERVED_HANDLE)
            {
                // The SRK and EK reserved handles are resolved from the public keys in the
                // configuration, because they are not in the loaded-key table.
                return TpmCrypto.CreateSHA1(Pack.ToBuffer(_tpmConfig.ConfAdmin.SrkPub));
            }

            // Test if it is Endorsement key handle
            if (keyHandle == TPMConfig.TpmConfig.EK_RESERVED_HANDLE)
            {
                return TpmCrypto.CreateSHA1(Pack.ToBuffer(_tpmConfig.ConfReporting.EKPubKey));
            }

            // Test if it is one of the loaded keys
            if (_tpmStorage.LoadedKeys.ContainsKey(keyHandle))
            {
                // Any other handle must appear in LoadedKeys, and the hash covers the packed
                // public key of that entry.
                return TpmCrypto.CreateSHA1(Pack.ToBuffer(_tpmStorage.LoadedKeys[keyHandle].Key.PubKey));
            }
            _logger.LogMessage("Key handle doesn't match any loaded key...", Utils.Message.Severity.Warning);

            // Callers treat null as "no key hash" and leave the log entry's digest as it was.
            return null;
        }

        #endregion
    }
}
