/*
 * Static helpers that send TPM command objects to a target and check the replies, plus the
 * platform control a test run needs. SendTpmOrdinal is the hub: it picks a pipe through
 * GetRelevantPipe, then either wraps the request in the latest transport session or packs it to
 * bytes and transmits it. It unpacks the reply into the caller's response object, then checks
 * tags, open sessions, lockout and failure mode. The verification helpers mutate or reuse a
 * request and resend it through that hub, comparing return codes with what the ordinal table
 * predicts. Restart, flash and dev-platform methods reset the target and reopen its pipe. All
 * state is static, so _tpmConfig must be loaded (by GetRelevantPipe, InitPipe or a restart) before
 * methods that read it directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using TPMConfig;
using TpmOrdinals;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Tddl;
using TpmOrdinals.Utils;
using Utils;

namespace TpmUtils
{
    public class TpmGeneral {
        /// <summary>
        /// Upper bound in milliseconds for RestartRemotePlatform's ping loop. The loop counts
        /// seconds in steps of 5 and compares counter*1000 against this value, so 65000 allows 13
        /// five-second sleeps, stopping once counter reaches 65.
        /// </summary>
        private static int _sleepTime = 65000;            // time to wait for the platform after restart

        #region Members

        /// <summary>
        /// Set by StartDevPlatform, either to a new process or to an already running one found by
        /// name, and by StopDevPlatform's lookup. StopDevPlatform kills whichever process it holds.
        /// </summary>
        private static Process _devPlatformProc;                                    // holds the user mode process of the devPlatform

        /// <summary>
        /// Read by Pack.ToBuffer inside SendTpmOrdinal on every send, so a value set here applies
        /// to all later sends until it is changed. VerifySpecificReturnCode swaps it only around
        /// its own send.
        /// </summary>
        private static bool _setSize = true;                                        // if set the tag and size will be built from the request values, otherwise we'll set them 
                                                                                    // manually in the test - in order to do error verifications

        private static UInt32 _transportErrorCode;                                  // in case of failure in transport, this is the return code of the remote ordinal

        /// <summary>
        /// When false, a TPM_FAILEDSELFTEST reply to any ordinal other than GetTestResult makes
        /// SendTpmOrdinal log the test result and throw. Setting it true lets such replies return
        /// to the caller normally.
        /// </summary>
        private static bool _failureMode = false;

        /// <summary>
        /// When true, SendTpmOrdinal skips all of its checks on failed replies: the 10-byte error
        /// header check, the open-session warnings and the automatic ResetLockValue after
        /// authorization failures.
        /// </summary>
        private static bool _DAMode = false;

        /// <summary>
        /// One of three conditions for wrapping in TPM_ExecuteTransport, together with
        /// TpmSession.ForceTransportUse and a valid LatestTransportSessionHandle. Setting it false
        /// forces a plain send even while a transport session is active.
        /// </summary>
        private static bool _transport = true;


        /// <summary>
        /// Cached config singleton, reassigned by GetRelevantPipe, InitPipe, both RestartPlatform
        /// overloads and EnterState. StopDevPlatform, RemoteRestart and RestartRemotePlatform read
        /// it without loading it, so one of those must have run first.
        /// </summary>
        private static TpmConfig _tpmConfig;

        /// <summary>
        /// Incremented by both RestartPlatform overloads and shown in their log line. Nothing in
        /// this class resets it, so it counts restarts for the life of the process.
        /// </summary>
        private static UInt32 _numPlatformRestart;          //count number of restarts for test

        /// <summary>
        /// Written by SendTpmOrdinal with the duration in milliseconds of the last successful key,
        /// seal, sign, bind or certify ordinal.
        /// </summary>
        private static double _asymetricCommandDuration;    //save unseal/sign duration for benchmark

        #endregion

        #region Properties

        /// <summary>
        /// Holds the result of the last transport-wrapped send in SendTpmOrdinal. Plain sends leave
        /// it unchanged, so it may still show an older transport result.
        /// </summary>
        public static UInt32 TransportErrorCode {
            get {
                return _transportErrorCode;
            }
        }
        public static bool SetSize {
            get {
                return _setSize;
            }
            set {
                _setSize = value;
            }
        }
        public static bool FailureMode {
            get {
                return _failureMode;
            }
            set {
                _failureMode = value;
            }
        }
        public static bool DAMode {
            get {
                return _DAMode;
            }
            set {
                _DAMode = value;
            }
        }
        public static bool Transport {
            get {
                return _transport;
            }
            set {
                _transport = value;
            }
        }

        /// <summary>
        /// The setter lets a test clear or preset the value before measuring. SendTpmOrdinal
        /// overwrites it only on the listed asymmetric ordinals.
        /// </summary>
        public static double AsymetricCommandDuration {
            get {
                return _asymetricCommandDuration;
            }
            set {
                _asymetricCommandDuration = value;
            }
        }

        #endregion

        /// <summary>
        /// Restores a clean flash image and restarts the target. It then optionally runs TPMInit
        /// and, in every case that gets this far, ForceToDefaultState. Calling it with no argument
        /// or with true runs TPMInit, while BurnFlash(false) skips it. A target that is neither
        /// remote nor dev platform throws before anything is changed.
        /// </summary>
        public static void BurnFlash(params bool[] doInit) {
            var log = Logger.GetInstance();
            // Also reloads _tpmConfig, which the branch conditions below read.
            var pipe = GetRelevantPipe();

            // A remote target without APS throws before the burn, so nothing on the remote host is
            // touched.
            if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote) {
                if (!_tpmConfig.ConfGeneral.ConfigRemote.Aps) {
                    throw new Exception("Burning flash can only be done on remote with APS");
                }
                log.AddColoredInfoMessage(Logger.MessageColor.Yellow, "Burning a clean image");
                ((TpmRemotePipe)pipe).BurnFlashImageOnRemoteHost(_tpmConfig.ConfGeneral.ConfigRemote.ImagePath);
                log.AddColoredInfoMessage(Logger.MessageColor.Yellow, "Clean image burnt - transition " +
                    "S0 to G3 to S0");
                // A new array is zero-filled, so its single element is default(RESTART_TYPE).
                // Because the array is non-empty, RestartRemotePlatform uses that value instead of
                // the configured RestartType.
                TpmGeneralConfig.Remote.RESTART_TYPE[] arr = new TpmGeneralConfig.Remote.RESTART_TYPE[1];
                RestartRemotePlatform(arr);
            }
            else if (_tpmConfig.ConfGeneral.ConfigDevPlatform.IsDevPlatform) {
                StopDevPlatform();
                string workingDir = _tpmConfig.ConfGeneral.ConfigDevPlatform.WorkingDir;
                // Normalises the directory so that plain concatenation below yields a path. For
                // example, "C:\dp" becomes "C:\dp/", while "C:\dp\" is kept as is.
                if (!workingDir.EndsWith("\\") && !workingDir.EndsWith("/")) {
                    workingDir = workingDir + "/";
                }

                // Overwrite is true, so an existing working image is replaced. StopDevPlatform
                // runs before the copy and StartDevPlatform after it, so the restarted process
                // sees the copied image.
                File.Copy(workingDir + _tpmConfig.ConfGeneral.ConfigDevPlatform.CleanFlashImage,
                    workingDir + _tpmConfig.ConfGeneral.ConfigDevPlatform.WorkingFlashImage, true);

                StartDevPlatform();
            }
            else {
                throw new Exception("Burning flash is only supported on remote or devplatform");
            }

            // With params, a call with no argument passes an empty array, and that counts the same
            // as true.
            if (doInit.Length == 0 || doInit[0]) {
                TpmAdmin.GetInstance().TPMInit();
            }

            // Runs after every successful restore, whether or not TPMInit ran.
            TpmAdmin.GetInstance().ForceToDefaultState();
        }

        /// <summary>
        /// Corrupts a request's header and, for single-auth commands, its auth trailer, resending
        /// each variant through VerifySpecificReturnCode to log whether the TPM returned the
        /// expected code. The header is restored after its tests, and the trailer is rebuilt on
        /// fresh sessions by CreateTrailerAndSessionForRequest. Every send overwrites the response
        /// object, so afterwards it holds the reply to the last variant. The request ends with a
        /// trailer filled for the last session opened, not its original trailer.
        /// </summary>
        public static void VerifyErrorCodes(TPM_ORD_GEN_REQ request, TPM_ORD_GEN_RESP response, params byte[] authdata) {
            global::TpmUtils.Session.SessionHandle sessionHandle = null;
            TpmSession tpmSession = TpmSession.GetInstance();

            // Only AUTH1 requests that are not ExecuteTransport or ReleaseTransportSigned get a
            // SessionHandle copied from the store entry for their current auth handle. Otherwise
            // sessionHandle stays null, and the closed-session checks below read null as a
            // transport session.
            if (((TPM_ORD)request).Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND &&
                    request.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_ExecuteTransport &&
                    request.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseTransportSigned) {

                sessionHandle = new global::TpmUtils.Session.SessionHandle(
                    tpmSession.SessionStore[((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle]);  // request as TPM_ORD_REQ_AUTH1 != null because of the IF condition above
            }

            Logger log = Logger.GetInstance();

            // Reflection over every instance field, public or not, finds the header and trailer
            // wherever the request class declares them. Both checks below select fields by type.
            System.Reflection.FieldInfo[] fi = request.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public
                                                                            | BindingFlags.NonPublic);


            // One unseeded Random drives every mutation in this call, so the values sent differ
            // from run to run.
            Random rand = new Random();
            foreach (System.Reflection.FieldInfo f in fi) {
                // Three working copies each carry one kind of corruption, and all start from the
                // original tag and size.
                if (f.FieldType == typeof(TPM_HEADER)) {
                    // save the original
                    TPM_HEADER original = (TPM_HEADER)f.GetValue(request);
                    TPM_HEADER tagOnly = new TPM_HEADER(original.Tag, original.Size);      // only the tag will be wrong
                    TPM_HEADER sizeOnly = new TPM_HEADER(original.Tag, original.Size);     // only the size will be wrong
                    TPM_HEADER tagAndSize = new TPM_HEADER(original.Tag, original.Size);   // tag and size will be wrong

                    // The factory table gives each ordinal's TpmModes, which predicts the error
                    // that a changed tag should cause.
                    TpmOrdinalsFactory tof = TpmOrdinalsFactory.GetInstance();      //get table of all ordinals.

                    // the tag value is evaluated randomly 10 times,
                    // in order to cover all possible values
                    for (int i = 0; i < 10; i++) {
                        // rand.Next() is a non-negative int and the cast keeps its low 16 bits, so
                        // any tag from 0 to 65535 can come up. A draw equal to the original tag is
                        // skipped, so fewer than 10 sends can happen.
                        ushort tagValue = (ushort)rand.Next();
                        if (tagValue != original.Tag) {

                            TpmModes tm;                //check which mode is needed to run the ordinal 
                            // If the ordinal is missing from the table, nothing is sent for that
                            // draw. A random tag equal to a request tag the ordinal supports
                            // (AUTH1, AUTH2 or plain) expects TPM_AUTHFAIL, and every other tag
                            // expects TPM_BADTAG.
                            bool ret = tof.Ordinals.TryGetValue(request.Ordinal, out tm); // tm contains mode of request.Ordinal
                            if (ret) {
                                if (tm.Auth1 == true && tagValue == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND){
                                    tagOnly.Tag = tagValue;
                                    f.SetValue(request, tagOnly);
                                    VerifySpecificReturnCode(request, response,
                                                        TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " TAG ");
                                }
                                else if (tm.Auth2 == true && tagValue == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH2_COMMAND) {
                                    tagOnly.Tag = tagValue;
                                    f.SetValue(request, tagOnly);
                                    VerifySpecificReturnCode(request, response,
                                                        TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " TAG ");
                                }
                                else if (tm.RQU == true && tagValue == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND) {
                                    tagOnly.Tag = tagValue;
                                    f.SetValue(request, tagOnly);
                                    VerifySpecificReturnCode(request, response,
                                                        TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " TAG ");
                                }
                                else {
                                    // now set tag to tagValue
                                    tagOnly.Tag = tagValue;
                                    f.SetValue(request, tagOnly);
                                    VerifySpecificReturnCode(request, response,
                                                        TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_BADTAG, true, " TAG ");
                                }
                            }
                        }
                    }

                      // the tag value is evaluate in all the possible enum values
                      foreach (TPM_TAG._TPM_TAG tag in Enum.GetValues(typeof(TPM_TAG._TPM_TAG))) {
                          // A second pass walks every named TPM_TAG member instead of random
                          // values, so each defined tag other than the original is sent once,
                          // using the same expected-code rule as the random loop.
                          if ((int)tag != original.Tag) {
                              TpmModes tm;  //check which mode is needed to run the ordinal 
                              bool ret = tof.Ordinals.TryGetValue(request.Ordinal, out tm);
                              if (ret) {
                                  if (tm.Auth1 == true && (int)tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND) {
                                        tagOnly.Tag = (ushort)tag;
                                        f.SetValue(request, tagOnly);
                                        VerifySpecificReturnCode(request, response,
                                                            TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " TAG ");
                                    }
                                  else if (tm.Auth2 == true && (int)tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH2_COMMAND) {
                                      tagOnly.Tag = (ushort)tag;
                                      f.SetValue(request, tagOnly);
                                      VerifySpecificReturnCode(request, response,
                                                          TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " TAG ");
                                  }
                                  else if (tm.RQU == true && (int)tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND) {
                                      tagOnly.Tag = (ushort)tag;
                                      f.SetValue(request, tagOnly);
                                      VerifySpecificReturnCode(request, response,
                                                          TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " TAG ");
                                  }
                                  else {
                                      // now set tag to tagValue
                                      tagOnly.Tag = (ushort)tag;
                                      f.SetValue(request, tagOnly);
                                      VerifySpecificReturnCode(request, response,
                                                          TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_BADTAG, true, " TAG ");
                                  }
                              }
                          }
                      }

                    // the size value is evaluate 10 times
                    for (int i = 0; i < 10; i++) {
                        // (uint)rand.Next() stays within 0..0x7FFFFFFF. Size corruption keeps the
                        // original tag and expects TPM_BAD_PARAM_SIZE; setSize false means Pack is
                        // not asked to rebuild tag and size from the request.
                        uint sizeValue = (uint)rand.Next();
                        if (sizeValue != original.Size) {
                            sizeOnly.Size = sizeValue;
                            f.SetValue(request, sizeOnly);
                            VerifySpecificReturnCode(request, response,
                                                        TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_BAD_PARAM_SIZE, false, " SIZE ");
                        }
                    }

                    // tag value and size value evaluated 10 times
                    for (int i = 0; i < 10; i++) {
                        ushort tagValue = (ushort)rand.Next();
                        uint sizeValue = (uint)rand.Next();
                        // Both fields must differ from the original before anything is sent.
                        // TPM_BAD_PARAM_SIZE is expected even though the tag is also wrong.
                        if (tagValue != original.Tag && sizeValue != original.Size) {
                            tagAndSize.Tag = tagValue;
                            tagAndSize.Size = sizeValue;
                            f.SetValue(request, tagAndSize);
                            VerifySpecificReturnCode(request, response,
                                                        TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_BAD_PARAM_SIZE, false, " TAG & SIZE  ");
                        }
                    }
                    // finally set the request object to its default state
                    f.SetValue(request, original);
                }

                //Authorization
                if (f.FieldType == typeof(TPM_TRAILER_REQ_AUTH1) && (((TPM_ORD)request).Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND)) {
                    // keep copy of original
                    TPM_TRAILER_REQ_AUTH1 original = (TPM_TRAILER_REQ_AUTH1)f.GetValue(request);

                    //keep copy of authhandle
                    UInt32 auth = original.AuthHandle;

                    //Random Authorization Handle 
                    TPM_TRAILER_REQ_AUTH1 authHandleOnly = new TPM_TRAILER_REQ_AUTH1(original);
                    // A random handle is expected to be rejected with TPM_INVALID_AUTHHANDLE. The
                    // untouched original trailer is put back right after the send.
                    authHandleOnly.AuthHandle = (UInt32)rand.Next();
                    f.SetValue(request, authHandleOnly);
                    VerifySpecificReturnCode(request, response,
                                             TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_INVALID_AUTHHANDLE, true, " AUTHHANDLE ");
                    f.SetValue(request, original);

                    //get authhndle
                    auth = CreateTrailerAndSessionForRequest(request, sessionHandle, authdata);
                    // Whichever field reflection lists first, the header already holds its
                    // original value here, because the header block restores it before moving on.
                    // The trailer is re-read after CreateTrailerAndSessionForRequest filled it, so
                    // the nonce corruption starts from a trailer valid for the new session.
                    original = (TPM_TRAILER_REQ_AUTH1)f.GetValue(request);

                    // Nonce Odd
                    TPM_TRAILER_REQ_AUTH1 nonceOddOnly = new TPM_TRAILER_REQ_AUTH1(original);
                    // Random nonceOdd bytes no longer match the authorization HMAC, so the TPM is
                    // expected to answer TPM_AUTHFAIL.
                    rand.NextBytes(nonceOddOnly.NonceOdd.Nonce);
                    f.SetValue(request, nonceOddOnly);
                    VerifySpecificReturnCode(request, response,
                                             TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " NONCEODD ");

                    //verify AuthHandle is closed
                    if (sessionHandle != null) {
                        if (tpmSession.IsTpmSessionOpen(auth)) {
                            log.LogMessage("Session is still open", Message.Severity.Error);
                        }
                        else {
                            log.LogMessage("Session is closed as expected", Message.Severity.Informational);
                        }
                    }
                    else {
                        if (tpmSession.IsTpmTransportSessionOpen(auth)) {
                            log.LogMessage("Transport Session is still open", Message.Severity.Error);
                        }
                        else {
                            log.LogMessage("Transport Session is closed as expected", Message.Severity.Informational);
                        }
                    }

                    //get authhndle
                    auth = CreateTrailerAndSessionForRequest(request, sessionHandle, authdata);
                    // A second fresh session is opened because the nonce test above is expected to
                    // have closed the first one.
                    original = (TPM_TRAILER_REQ_AUTH1)f.GetValue(request);

                    // Owner Auth
                    TPM_TRAILER_REQ_AUTH1 ownerAuthOnly = new TPM_TRAILER_REQ_AUTH1(original);
                    // Random bytes in the auth data field also give a wrong HMAC, so TPM_AUTHFAIL
                    // and a closed session are expected again.
                    rand.NextBytes(ownerAuthOnly.OwnerAuth.AuthData);
                    f.SetValue(request, ownerAuthOnly);
                    VerifySpecificReturnCode(request, response,
                                             TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL, true, " AUTHDATA ");

                    //verify AuthHandle is closed
                    if (sessionHandle != null) {
                        if (tpmSession.IsTpmSessionOpen(auth)) {
                            log.LogMessage("Session is still open", Message.Severity.Error);
                        }
                        else {
                            log.LogMessage("Session is closed as expected", Message.Severity.Informational);
                        }
                    }
                    else {
                        if (tpmSession.IsTpmTransportSessionOpen(auth)) {
                            log.LogMessage("Transport Session is still open", Message.Severity.Error);
                        }
                        else {
                            log.LogMessage("Transport Session is closed as expected", Message.Severity.Informational);
                        }
                    }
                }
            }
        }

        // called by VerifyErrorCodes()
        // create the session handle according to the type of the request
        private static UInt32 CreateTrailerAndSessionForRequest(TPM_ORD_GEN_REQ request, global::TpmUtils.Session.SessionHandle sessionHandle, params byte[] authdata) {
            // Opens a new authorization session of the same kind as sessionHandle, fills the
            // request's first auth trailer for it and returns the new handle. ExecuteTransport
            // instead gets a new transport session through EstablishTransport. UInt32.MaxValue is
            // returned for a session kind that is not OSAP, DSAP or OIAP. It is also the failure
            // value of the Create calls, in which case the trailer is left unfilled.
            TpmSession tpmSession = TpmSession.GetInstance();

            // trailer elements
            TPM_TRAILER_REQ_AUTH1 trailer = new TPM_TRAILER_REQ_AUTH1(((TPM_ORD_REQ_AUTH1)request).Trailer1);

            // ExecuteTransport - special ordinal
            if (request.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_ExecuteTransport) {
                UInt32 auth;
                UInt32 retVal;
                UInt32 locality = 0;
                TPM_CURRENT_TICKS ticks = null;

                // On a nonzero result, the handle from EstablishTransport is returned without
                // filling the trailer.
                retVal = tpmSession.EstablishTransport(out auth, out locality, out ticks);   // result is established transport session
                if (retVal != 0) {
                    return auth;
                }
                tpmSession.FillTransportSessionTrailer((TPM_ExecuteTransportReq)request, auth, tpmSession.ContinueSession);
                return auth;
            }

            // OSAP and DSAP reuse the entity data and secret stored with the template session,
            // while OIAP uses the authdata passed by the caller.
            if (sessionHandle.Type == TPM_Const.TPM_PID_OSAP) {
                UInt32 osap = tpmSession.CreateOSAP(sessionHandle.EntityType, sessionHandle.EntityValue, sessionHandle.AuthData);
                if (osap != UInt32.MaxValue) {      // if malloc failed let the caller process retVal
                    tpmSession.FillSessionTrailer1(request, (byte[])sessionHandle.AuthData, osap, tpmSession.ContinueSession);
                }
                return osap;
            } 
            else if (sessionHandle.Type == TPM_Const.TPM_PID_DSAP) {
                UInt32 dsap = tpmSession.CreateDSAP(sessionHandle.EntityType, sessionHandle.DSAPEntityValueBuffer, sessionHandle.DSAPKeyHandle);
                if (dsap != UInt32.MaxValue) {      // if malloc failed let the caller process retVal
                    tpmSession.FillSessionTrailer1(request, (byte[])sessionHandle.AuthData, dsap, tpmSession.ContinueSession);
                }
                return dsap;
            } 
            else if (sessionHandle.Type == TPM_Const.TPM_PID_OIAP) {
                UInt32 oiap;
                oiap = tpmSession.CreateOIAP();
                if (oiap != UInt32.MaxValue) {      // if malloc failed let the caller process retVal
                    tpmSession.FillSessionTrailer1(request, authdata, oiap, tpmSession.ContinueSession);
                }
                return oiap;
            }
            return UInt32.MaxValue;
        }

        /// <summary>verify error code after sending a command to TPM.</summary>
        /// <param name="retValue">The return value.</param>
        /// <param name="desired">The desired error code.</param>
        /// <param name="desc">The description of the command.</param>
        public static bool VerifyErrorCode(UInt32 retValue, TPM_RETURN_CODE._TPM_RETURN_CODE desired, string desc) {
            // Wraps the single code in a one-element array, so the array overload's rules apply
            // unchanged.
            return VerifyErrorCode(retValue, new TPM_RETURN_CODE._TPM_RETURN_CODE[] { desired }, desc);
        }

        /// <summary>
        /// Logs how retValue compares with the expected codes, and returns true only when success
        /// and failure disagree. Only desired[0] decides whether success was expected. An exact
        /// match, or a failure with a different error code, returns false (logged as informational
        /// or warning). For example, retValue TPM_AUTHFAIL with desired {TPM_BADTAG} returns false
        /// with a warning, while retValue 0 with desired {TPM_BADTAG} returns true with an error.
        /// </summary>
        public static bool VerifyErrorCode(UInt32 retValue, TPM_RETURN_CODE._TPM_RETURN_CODE[] desired, string desc) {
            // An empty array leaves nothing to compare, so it is rejected with an exception.
            if (desired.Length < 1) {
                throw new Exception("VerifyErrorCode should receive at least one possible error code");
            }

            // ordinalCrashed becomes true when retValue equals any listed code, TPM_SUCCESS
            // included, and it selects the informational outcome.
            Logger log = Logger.GetInstance();
            bool ordinalCrashed = false;
            string retString;
            string desiredString = string.Empty;

            if (retValue == (UInt32)TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS) {
                retString = " succeeded";
            }
            else {
                // Casting to the enum prints the member name, or the raw number when no member has
                // that value.
                retString = " failed with error code " + (TPM_RETURN_CODE._TPM_RETURN_CODE)retValue;
            }

            if (desired[0] == (TPM_RETURN_CODE._TPM_RETURN_CODE)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS) {
                desiredString = " succeeded";
            }
            else {
                // Several codes are joined with "/", for example " failed with error code
                // TPM_AUTHFAIL/TPM_BADTAG". When desired[0] is TPM_SUCCESS, the other entries are
                // not listed.
                desiredString = " failed with error code " + desired[0];
                for (int i = 1; i < desired.Length; i++) {
                    desiredString = desiredString + "/" + desired[i];
                }
            }

            // iterating over the list of desired return codes
            foreach (TPM_RETURN_CODE._TPM_RETURN_CODE code in desired) {
                if (retValue == (UInt32)code) {
                    ordinalCrashed = true;
                    break;
                }
            }

            // verifying result of the ordinal's code compared to the returned code in the desired list
            if (ordinalCrashed) {
                log.LogMessage(desc + retString + " as expected", Message.Severity.Informational);
                return false;
            }
            // failed as expected, but with another error code
            else if ((retValue == 0) == (desired[0] == (TPM_RETURN_CODE._TPM_RETURN_CODE)0)) {
                log.LogMessage(desc + retString + "; should have " + desiredString,
                                Message.Severity.Warning);
                return false;
            }
            // succeeded where it should have failed or failed where it should have succeeded
            else {
                log.LogMessage(desc + retString + "; should have " + desiredString,
                                Message.Severity.Error);
                return true;
            }
        }

        /// <summary>
        /// The params overload lets callers list codes inline, with the arguments in a different
        /// order. With no codes the array is empty and the callee throws.
        /// </summary>
        public static bool VerifyErrorCode(UInt32 retValue, string desc, params TPM_RETURN_CODE._TPM_RETURN_CODE[] desired) {
            return VerifyErrorCode(retValue, desired, desc);
        }

        /// <summary>
        /// Sends the request once, with SetSize temporarily set to setSize, and compares the
        /// reply's return code with returnCode. It returns TPM_SUCCESS (0) on a match and 1
        /// otherwise. TPM_BAD_ORDINAL is logged as a warning rather than an error, but it still
        /// returns 1.
        /// </summary>
        public static UInt32 VerifySpecificReturnCode(TPM_ORD_GEN_REQ request, TPM_ORD_GEN_RESP response, TPM_RETURN_CODE._TPM_RETURN_CODE returnCode, bool setSize, string testedObject) {
            Logger log = Logger.GetInstance();

            // checking the return code equals returnCode
            log.LogMessage("Error code verification for: " + testedObject + Common.NEW_LINE + request.ToString(), Message.Severity.Informational);

            // prepare for the return code test
            bool oldVal = SetSize;
            // The old value is restored right after the send, so the change affects only this one
            // packing.
            SetSize = setSize;

            SendTpmOrdinal(request, response);

            // set the flag back
            SetSize = oldVal;

            // check if the return code I expted is the same as the return code from TPM
            if (response.ReturnCode == (UInt32)returnCode) {
                log.LogMessage("Return code returned: " + Common.ReturnCodeOutput((UInt32)returnCode),
                                 Message.Severity.Informational);
                return (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS;

            }
            else if (response.ReturnCode == (UInt32)TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_BAD_ORDINAL)
            {
                log.LogMessage("Return code returned: " + Common.ReturnCodeOutput(response.ReturnCode),
                                 Message.Severity.Warning);
            }
            // unexpected return code
            else {
                log.LogMessage("Return code returned: " + Common.ReturnCodeOutput(response.ReturnCode) +
                                Common.NEW_LINE + "Expected return code : " + Common.ReturnCodeOutput((UInt32)returnCode),
                                 Message.Severity.Error);
            }
            // problem...
            return 1;
        }

        //This method loads the given dll and returns its exported types whose full name
        //contains the filter, sorted by name
        public static Type[] GetTypesFromDLL(string dllName, string filter) {
            // The path is built from the process's current working directory. If the DLL is not
            // there, Assembly.LoadFrom throws.
            string currDir = Directory.GetCurrentDirectory();
            currDir = currDir + "/" + dllName;
            Assembly a = Assembly.LoadFrom(currDir);
            Type[] ts = a.GetExportedTypes();

            if (ts.Length > 0) {
                List<string> nameList = new List<string>();
                List<Type> myTS = new List<Type>();

                foreach (Type t in ts) {
                    // A null or empty filter keeps every exported type. Otherwise a type is kept
                    // when its full name contains the filter as a case-sensitive substring.
                    if (filter != null && filter.CompareTo("") != 0) {
                        int i;
                        i = t.FullName.IndexOf(filter);
                        if (i != -1) {
                            nameList.Add(t.Name);
                            myTS.Add(t);
                        }
                    }
                    else {
                        nameList.Add(t.Name);
                        myTS.Add(t);
                    }
                }

                //we need to call ToArray() since you cant apply Sort
                //to a List<Type>
                Type[] Ts = myTS.ToArray();

                //so we can sort by name
                Array.Sort(nameList.ToArray(), Ts);
                // Ts was reordered by the Array.Sort key/item call above, which sorts a throwaway
                // copy of the short names and moves each type along with its name. For example,
                // Ns.Zeta and Ns.Alpha come back with Alpha first. A filter that matches nothing
                // yields an empty array.
                return Ts;
            }
            // null is returned only when the assembly exports no types at all, unlike the empty
            // array returned when nothing matches.
            return null;
        }

        // returns from Set FIPS command
        public static UInt32 SetFips(byte state) {

            // Builds a vendor SetFIPS request with only the state byte set and returns the TPM's
            // return code. Transport wrapping, lockout reset and failure-mode handling all come
            // from SendTpmOrdinal.
            VEN_SetFIPSReq request;
            VEN_SetFIPSResp response = new VEN_SetFIPSResp();

            request = new VEN_SetFIPSReq();
            request.State = state;

            SendTpmOrdinal(request, response);

            return response.ReturnCode;
        }

        /// <summary>
        /// Element-wise comparison with Equals, in which null and zero-length arrays count as equal
        /// to each other. IsEqual(null, new byte[0]) is true, while IsEqual(null, new byte[]{0}) is
        /// false.
        /// </summary>
        public static bool IsEqual<T>(T[] array1, T[] array2) where T : IComparable<T> {
            // null arrays are equal to empty arrays
            if ((array1 == null || array1.Length == 0) &&
                (array2 == null || array2.Length == 0)) {
                return true;
            }

            // Once both arrays are not empty, one empty side means the arrays differ.
            if (array1 == null || array1.Length == 0 ||
                array2 == null || array2.Length == 0) {
                return false;
            }

            if (array1.Length != array2.Length) {
                return false;
            }

            for (int i = 0; i < array1.Length; i++) {
                if (!array1[i].Equals(array2[i])) {
                    return false; ;
                }
            }

            return true;
        }

        /// <summary>
        /// Asks the current pipe to switch locality and records the new value in the reporting
        /// config only when the pipe returns 0. The byte cast keeps the low 8 bits of the locality.
        /// </summary>
        public static UInt32 SetLocality(UInt32 locality) {
            TpmPipe pipe = GetRelevantPipe();

            UInt32 retVal = pipe.SetLocality(locality);
            if (retVal == 0) {
                _tpmConfig.ConfReporting.Locality = (byte)locality;
            }
            return retVal;
        }

        /// <summary>
        /// Sends one command and fills response in place. It returns early, with no further checks,
        /// when the transport wrap fails or the reply cannot be unpacked. Otherwise it runs success
        /// checks (tag echo, asymmetric timing, transport shut-off) or failure checks (error
        /// header, lingering sessions, lockout reset). It ends by throwing if the TPM reports a
        /// failed self-test.
        /// </summary>
        public static void SendTpmOrdinal(TPM_ORD_GEN_REQ request, TPM_ORD_GEN_RESP response) {
            TpmAdmin admin = TpmAdmin.GetInstance();
            TpmSession _tpmSession = TpmSession.GetInstance();
            Logger log = Logger.GetInstance();
            byte[] sendbuf, recbuf;
            // Type names are taken to end in "Req" and "Resp", and the suffix is cut for log text.
            // For example, TPM_SignReq becomes TPM_Sign and TPM_SignResp becomes TPM_Sign.
            string reqname = request.GetType().Name.Substring(0, (request.GetType().Name).Length - 3);
            string respname = response.GetType().Name.Substring(0, (response.GetType().Name).Length - 4); ;

            UInt32 retVal;

            // GetRelevantPipe also refreshes _tpmConfig, which the rest of this method reads.
            TpmPipe pipe = GetRelevantPipe();

            // The pipe is opened only while its PreviousCommand is null. A pipe that has already
            // carried a command is reused as is.
            if (pipe.PreviousCommand == null) {
                pipe.Open();
            }

            // Wrapping needs all three: the class-level Transport switch, the session's
            // ForceTransportUse, and a transport handle other than UInt32.MaxValue.
            if (_transport && _tpmSession.ForceTransportUse &&
                    _tpmSession.LatestTransportSessionHandle != UInt32.MaxValue) {
                _transportErrorCode = SendTpmOrdinalOverTransport(request, response);
                // On a wrap failure the method returns before any reply checks, and the code stays
                // readable through TransportErrorCode.
                if (_transportErrorCode != 0) {
                    log.AddFailureMessage("Failed to send " + reqname + " wrapped into transport session"
                        + " - Error: " + Common.ReturnCodeOutput(_transportErrorCode));
                    return;
                }
                log.AddColoredInfoMessage(Logger.MessageColor.Magenta, reqname + " wrapped into transport session successfully sent");
            }
            else {
                // SetSize decides whether Pack writes tag and size from the request contents or
                // keeps the values already in its header.
                sendbuf = Pack.ToBuffer(request, SetSize);
                // DebugLevel 1 logs the decoded request, and level 2 or higher also logs the hex
                // buffer.
                if (_tpmConfig.ConfGeneral.DebugLevel >= 1) {
                    log.LogMessage(reqname + " Request:" + Common.NEW_LINE + request.ToString(), Message.Severity.Informational);
                }
                if (_tpmConfig.ConfGeneral.DebugLevel >= 2) {
                    log.LogMessage(reqname + " Request Buffer:" + Common.NEW_LINE + HexEncoding.ToString(sendbuf), Message.Severity.Informational);
                }
                // recbuf is cleared first, so a transmit exception leaves it null when it reaches
                // Pack.ToObject.
                recbuf = null;

                try {
                    recbuf = pipe.TransmitData(sendbuf);   //This should send the data and receive TPM response
                }
                catch (Exception e) {
                    log.LogMessage(e.Message, Message.Severity.Warning);
                }

                // Compare the sent command duration to the defined one
                if (request.Ordinal < 0x20000000 && !_tpmConfig.ConfGeneral.Infineon)       // vendor-specific ordinals have no definition about the duration
                {
                    // spec_duration is compared with milliseconds × 1000 and printed divided by
                    // 1000 as ms, so it is treated as microseconds. For example, a 2500 ms command
                    // against a spec value of 2,000,000 gives 2,500,000 > 2,000,000 and logs a
                    // warning.
                    double spec_duration = admin.CommandDuration[(int)(TpmOrdinalsFactory.GetInstance().Ordinals[request.Ordinal].Duration)];
                    if (spec_duration < pipe.LastCommandDuration.TotalMilliseconds * 1000) {
                        log.LogMessage(respname + " takes more time than expected" + Common.NEW_LINE
                                + "Expected duration should have been less than " + spec_duration / 1000 + " ms" + Common.NEW_LINE
                                + "Actual duration was " + pipe.LastCommandDuration.TotalMilliseconds + " ms",
                                Message.Severity.Warning);
                    }
                }

                //NEVER DO *recbuf = response - it will only overwrite the Response object and change its reference
                retVal = Pack.ToObject(recbuf, response);
                // A result of 1 from Pack.ToObject means the bytes could not be mapped onto the
                // response. The partly filled object is logged only when some bytes arrived, and
                // the method returns without the success or failure checks.
                if (retVal == 1) {
                    log.LogMessage("Failure when Rebuilding the Object from the Buffer", Message.Severity.Warning);

                    if (recbuf != null && recbuf.Length != 0) {
                        log.LogMessage(respname + " Response Ordinal:" + Common.NEW_LINE + response.ToString(),
                        Message.Severity.Warning);
                    }
                    log.LogMessage(respname + " Response Buffer:" + Common.NEW_LINE + HexEncoding.ToString(recbuf),
                                Message.Severity.Warning);
                    return;
                }
                
                if (_tpmConfig.ConfGeneral.DebugLevel >= 1) {
                    log.LogMessage(respname + " Response:" + Common.NEW_LINE + response.ToString(),
                                    Message.Severity.Informational);
                }
                
                if (_tpmConfig.ConfGeneral.DebugLevel >= 2) {
                    log.LogMessage(respname + " Response Buffer:" + Common.NEW_LINE + HexEncoding.ToString(recbuf),
                                    Message.Severity.Informational);
                }
            }

            // If we got return-code value = 0 (Success) from TPM
            if (response.ReturnCode == (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS) {
                // Make sure the TPM resonse tag equals the request tag + 3 
                if ((((TPM_ORD)request).Tag + 3) != ((TPM_ORD)response).Tag) {
                    // A tag mismatch is only logged, and the response still goes back to the
                    // caller. For example, a request tag of 0x00C1 must come back as 0x00C4.
                    log.LogMessage(
                                    "Mismatch in Tag!" + Common.NEW_LINE +
                                    "Tag in request was :" + Common.TpmTagOutput((((TPM_ORD)request).Tag)) + Common.NEW_LINE +
                                    "Tag in response was :" + Common.TpmTagOutput((((TPM_ORD)response).Tag)),
                                    Message.Severity.Error);
                }

                // Successful key creation, loading, sealing, signing, unbinding and certification
                // ordinals get their duration logged, appended to <respname>.txt and stored in
                // AsymetricCommandDuration.
                if (request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_TakeOwnership
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_CreateRevocableEK
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_CreateEndorsementKeyPair
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_LoadKey
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_LoadKey2
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_CreateWrapKey
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_CMK_CreateKey
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_MakeIdentity
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_UnBind
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_Sign
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_Seal
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_Sealx
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_CertifyKey
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_CertifyKey2) {
                    log.LogMessage(respname + " done in " + CommandDurationFormated(pipe.LastCommandDuration), Message.Severity.Informational);
                    
                    // File.AppendText creates the file in the working directory on first use, so
                    // each listed ordinal builds up its own timing history across runs.
                    StreamWriter sw = File.AppendText(respname + ".txt");
                    sw.WriteLine(pipe.LastCommandDuration.TotalMilliseconds);
                    sw.Flush();
                    sw.Close();
                    // Only these ordinals update the value, so after any other command it still
                    // holds the last asymmetric timing.
                    _asymetricCommandDuration = pipe.LastCommandDuration.TotalMilliseconds;
                }

                // since we can get here from SetCapability, add condition for checking the capId and value being set
                if (request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_SetTempDeactivated
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_PhysicalDisable
                        || request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_OwnerClear
                        || (request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_OwnerSetDisable
                                && ((TPM_OwnerSetDisableReq)request).DisableState == (byte)1)
                        || (request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_SetCapability
                                && ((TPM_SetCapabilityReq)request).CapArea == 1
                                && compareByteArrays(((TPM_SetCapabilityReq)request).SubCap, Pack.ToBuffer((UInt32)1))
                                && ((TPM_SetCapabilityReq)request).SetValue[0] == 1
                                || ((request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_ForceClear)
                                || (request.Ordinal == (UInt32)TPM_ORD.Ordinals.TPM_ORD_RevokeTrust)))) {
                    // After a successful command that deactivates, disables or clears the TPM,
                    // ForceTransportUse is switched off, so later commands go out unwrapped.
                    // Because && binds tighter than ||, ForceClear and RevokeTrust match on the
                    // ordinal alone, outside the SetCapability conditions.
                    _tpmSession.ForceTransportUse = false;
                }
            }
            else {
                // All failure checks are skipped in DAMode. An error reply is expected to be the
                // bare 10-byte header (2-byte tag, 4-byte size, 4-byte return code) with the plain
                // response tag.
                if (!DAMode) {
                    if (((TPM_ORD)response).Tag != (UInt16)TPM_TAG._TPM_TAG.TPM_TAG_RSP_COMMAND ||
                        ((TPM_ORD)response).Size != 10) {
                        log.LogMessage(
                                        "Error in Tag or Size of the response!" + Common.NEW_LINE +
                                        "Tag in response was :" + Common.TpmTagOutput((((TPM_ORD)response).Tag)) + Common.NEW_LINE +
                                        "Size in response was :" + ((TPM_ORD)response).Size + Common.NEW_LINE,
                                        Message.Severity.Error);
                    }

                    // verify that all sessions are closed
                    // Close session if enrty was not cleared or an error ocures even if it was cleared successfuly
                    if (response.ReturnCode < (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_RETRY)
                    {
                        // Only return codes numerically below TPM_RETRY reach these session
                        // checks. For AUTH1 requests, the first trailer's handle is looked up in
                        // the transport table for ExecuteTransport and ReleaseTransportSigned, and
                        // in the session table otherwise. Each handle still open is logged as a
                        // warning.
                        if (((TPM_ORD)request).Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND)
                        {
                            // BaseType compares only the direct parent class, so requests derived
                            // through an extra level are not checked here.
                            if (request.GetType().BaseType == typeof(TPM_ORD_REQ_AUTH1)
                                    || request.GetType().BaseType == typeof(TPM_ORD_REQ_AUTH2))
                            {
                                if (request.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_ExecuteTransport
                                        || request.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseTransportSigned)
                                {
                                    if (_tpmSession.IsTpmTransportSessionOpen(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle))
                                    {
                                        log.LogMessage("Transport Session (handle #" +
                                                    Common.ValueOutput(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle) +
                                                        ") was not closed", Message.Severity.Warning);
                                    }
                                }
                                else
                                {
                                    if (_tpmSession.IsTpmSessionOpen(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle))
                                    {
                                        log.LogMessage("Session (handle #" + Common.ValueOutput(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle) +
                                                        ") was not closed", Message.Severity.Warning);
                                    }
                                }
                            }
                        }
                        else if (((TPM_ORD)request).Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH2_COMMAND)
                        {
                            // AUTH2 requests check both handles: the first is read through the
                            // AUTH1 cast, and the second comes from Trailer2.EntityAuthHandle.
                            if (request.GetType().BaseType == typeof(TPM_ORD_REQ_AUTH2))
                            {
                                if (request.Ordinal == (uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseTransportSigned)
                                {
                                    if (_tpmSession.IsTpmTransportSessionOpen(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle))
                                    {
                                        log.LogMessage("Transport Session (handle #" +
                                                        Common.ValueOutput(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle) +
                                                        ") was not closed", Message.Severity.Warning);
                                    }
                                }
                                else
                                {
                                    if (_tpmSession.IsTpmSessionOpen(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle))
                                    {
                                        log.LogMessage("1st Session (handle #" + Common.ValueOutput(((TPM_ORD_REQ_AUTH1)request).Trailer1.AuthHandle) +
                                                        ") was not closed", Message.Severity.Warning);
                                    }
                                }

                                if (_tpmSession.IsTpmSessionOpen(((TPM_ORD_REQ_AUTH2)request).Trailer2.EntityAuthHandle))
                                {
                                    log.LogMessage("2nd Session (handle #" + Common.ValueOutput(((TPM_ORD_REQ_AUTH2)request).Trailer2.EntityAuthHandle) +
                                                    ") was not closed", Message.Severity.Warning);
                                }
                            }
                        }
                    }
                }
                // no need to reset the lock value after a failed ResetLockValue itself
                if (!DAMode && (request.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_ResetLockValue) )
                {
                    // TPM_AUTHFAIL, TPM_AUTH2FAIL and TPM_DEFEND_LOCK_RUNNING trigger
                    // admin.ResetLockValue. Because ResetLockValue itself is excluded, a failed
                    // ResetLockValue reply does not lead to another call from here.
                    if (response.ReturnCode == (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL
                            || response.ReturnCode == (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_DEFEND_LOCK_RUNNING
                            || response.ReturnCode == (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTH2FAIL)
                    {
                        log.LogMessage("Authorization failed occurs, Let's reset the lock value counter", Message.Severity.Informational);
                        admin.ResetLockValue();
                    }
                }
            }

            // if TPM entered Failure-Mode I want to know which ordinal caused it
            if (!FailureMode && (response.ReturnCode == (UInt32)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_FAILEDSELFTEST
                                    && request.Ordinal != (uint)TPM_ORD.Ordinals.TPM_ORD_GetTestResult))
            {
                // Excluding GetTestResult means its own failed-self-test reply is returned
                // normally. For any other ordinal, the test result is fetched for the log and an
                // exception stops the test.
                string me_status = "N/A";
                byte[] testresult;
                admin.GetTestResult(out testresult);
                if (testresult != null)
                {
                    // Byte 2 of the test result selects how byte 3 is decoded. Any other value in
                    // byte 2 leaves "N/A".
                    if (testresult[2] == (byte)TPM_TEST_RESULT_ID.ME_STATUS)
                    {
                        me_status = ME_STATUS.MeStatusOutput(testresult[3]);
                    }
                    else if (testresult[2] == (byte)TPM_TEST_RESULT_ID.TPM_STATUS)
                    {
                        me_status = TPM_STATUS.TpmErrorOutput(testresult[3]);
                    }
                }
                log.LogMessage("Test Result: " + me_status + " - " + HexEncoding.ToString(testresult), Message.Severity.Error);
                log.LogMessage("iTPM entered failure mode after sending " + reqname + " ordinal - Test is halted!",
                                Message.Severity.Error);
                // The exception message is the enum member name TPM_FAILEDSELFTEST.
                throw new System.Exception(((TPM_RETURN_CODE._TPM_RETURN_CODE)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_FAILEDSELFTEST).ToString());
            }
        }

        // For Remote tests - to get the remote address and port from the Class TpmPipe
        // and not from copnfig file
        private static TpmPipe GetRelevantPipe() {
            // Selects the pipe by briefly overwriting the remote IP in the shared config, and also
            // the DLL path when TpmPipe.Ip is the migration machine. It then asks
            // TpmTestTemplate.GetPipeByConfig for a pipe and restores both fields.
            _tpmConfig = TpmConfig.GetInstance();

            // Saved before the override, so the shared config can be put back once the pipe is
            // chosen.
            string currMachineIp = _tpmConfig.ConfGeneral.ConfigRemote.IpAddress;
            string currMachineDllPath = _tpmConfig.ConfGeneral.ConfigRemote.DllPathOnRemoteMachine;

            // TpmPipe.Ip is set when a different TPM will be used. Later used by MigrationTpmPipe()
            // The request IP from the TpmPipe class
            if (TpmPipe.Ip != null && TpmPipe.Ip != String.Empty) {
                // A null or empty TpmPipe.Ip keeps the configured address.
                _tpmConfig.ConfGeneral.ConfigRemote.IpAddress = TpmPipe.Ip;

                // When we talk with the migration machine - we need to overwrite the path of the DLL on it
                if (_tpmConfig.ConfMigration.IpAddress == TpmPipe.Ip) {
                    // The DLL path is replaced only when the override address equals the
                    // configured migration machine address.
                    _tpmConfig.ConfGeneral.ConfigRemote.DllPathOnRemoteMachine = _tpmConfig.ConfMigration.DllPathOnMigrationMachine;
                }
            }
            TpmPipe pipe = TpmTestTemplate.GetPipeByConfig(_tpmConfig);

            // Put back original IP and DllPth on Machine from config file
            _tpmConfig.ConfGeneral.ConfigRemote.IpAddress = currMachineIp;
            _tpmConfig.ConfGeneral.ConfigRemote.DllPathOnRemoteMachine = currMachineDllPath;

            return pipe;
        }

        /// <summary>
        /// Passes null auth data on to the four-argument overload. The warning text shows that only
        /// OSAP and DSAP handles get a correctly computed trailer that way, and any other handle is
        /// still sent.
        /// </summary>
        public static void SendTpmOrdinal(TPM_ORD_GEN_REQ request, TPM_ORD_GEN_RESP response, uint authHandle)
        {
            Logger log = Logger.GetInstance();
            TpmSession _tpmSession = TpmSession.GetInstance();

            if (!_tpmSession.IsOSAPSession(authHandle) && !_tpmSession.IsDSAPSession(authHandle))
            {
                log.LogMessage("this is not neither OSAP nor DSAP handle - Authorization Session Trailer won't be computed correctly", Message.Severity.Warning);
            }
            SendTpmOrdinal(request, response, authHandle, null);
        }

        /// <summary>
        /// Fills the first auth trailer for handle, sends, and on TPM_SUCCESS checks the reply's
        /// auth trailer against the same authData and handle.
        /// </summary>
        public static void SendTpmOrdinal(TPM_ORD_GEN_REQ request, TPM_ORD_GEN_RESP response, uint handle, byte[] authData)
        {
            Logger log = Logger.GetInstance();
            TpmSession _tpmSession = TpmSession.GetInstance();

            string respname = response.GetType().Name.Substring(0, (response.GetType().Name).Length - 4); ;

            uint retVal;

            // fill trailer1 part : type,length,handle
            retVal = _tpmSession.FillSessionTrailer1(request, authData, handle, _tpmSession.ContinueSession);

            // A return of 1 from FillSessionTrailer1 signals failure. It is only warned about, and
            // the command is still sent with whatever the trailer holds.
            if (retVal == 1)
            {
                log.LogMessage("Failed to fill the Authorization Session Trailer", Message.Severity.Warning);
            }

            SendTpmOrdinal(request, response);

            // Only successful replies carry an auth trailer to check, so failed replies skip
            // verification.
            if (response.ReturnCode == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)
            {
                retVal = _tpmSession.VerifySessionTrailer1(response, authData, handle);
                if (retVal == 1)
                {
                    log.LogMessage("Verification of the " + respname + " Authorization Session Failed!!", Message.Severity.Error);
                    return;
                }
                if (_tpmConfig.ConfGeneral.DebugLevel >= 1)
                {
                    log.LogMessage("Verification of the " + respname + " Authorization Session Succeeded!!", Message.Severity.Informational);
                }
            }
        }

        // create and send the request command for every mode of operation and compare the response return code
        // to what was expected or not
        public static void TestInAllModeOfOperation(TPM_ORD_GEN_REQ req, TPM_ORD_GEN_RESP resp, params byte[] authData) {
            // Walks the TPM through modes S1 to S8 in order and sends req in each. Success is
            // expected where the ordinal's flags make the mode operational: S1 always, S2 if
            // Disabled, S3 if Deactivated, S4 if both, S5 if NoOwner, S6 if NoOwner and Disabled,
            // S7 if NoOwner and Deactivated, and S8 if all three.
            TpmAdmin admin = TpmAdmin.GetInstance();

            TpmOrdinalsFactory tof = TpmOrdinalsFactory.GetInstance();
            // The indexer requires the ordinal to be present in the factory table.
            TpmModes tm = tof.Ordinals[req.Ordinal];

            TpmSession session = TpmSession.GetInstance();
            Session.SessionHandle tpmSessionHandle = null;
            // As in VerifyErrorCodes, only AUTH1 requests get a SessionHandle template from the
            // session store. It is reused to open a fresh session in each mode.
            if (((TPM_ORD)req).Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND) {
                tpmSessionHandle = new Session.SessionHandle(
                    session.SessionStore[((TPM_ORD_REQ_AUTH1)req).Trailer1.AuthHandle]);  // req as TPM_ORD_REQ_AUTH1 != null because of the IF condition above
            }

            // Each step returns false when its mode cannot be set, and that ends the walk.
            if (!TestInModeOfOperation("S1", () => admin.SetToS1(), true, req, resp, tm, tpmSessionHandle, authData)) {
                return;
            }
            if (!TestInModeOfOperation("S2", () => admin.SetToS2(), tm.Disabled, req, resp, tm, tpmSessionHandle, authData)) {
                return;
            }
            if (!TestInModeOfOperation("S3", () => admin.SetToS3(), tm.Deactivated, req, resp, tm, tpmSessionHandle, authData)) {
                return;
            }
            if (!TestInModeOfOperation("S4", () => admin.SetToS4(), tm.Deactivated && tm.Disabled, req, resp, tm, tpmSessionHandle, authData)) {
                return;
            }
            if (!TestInModeOfOperation("S5", () => admin.SetToS5(), tm.NoOwner, req, resp, tm, tpmSessionHandle, authData)) {
                return;
            }
            if (!TestInModeOfOperation("S6", () => admin.SetToS6(), tm.NoOwner && tm.Disabled, req, resp, tm, tpmSessionHandle, authData)) {
                return;
            }
            if (!TestInModeOfOperation("S7", () => admin.SetToS7(), tm.NoOwner && tm.Deactivated, req, resp, tm, tpmSessionHandle, authData)) {
                return;
            }
            // S8 is the last step, so its result is not checked.
            TestInModeOfOperation("S8", () => admin.SetToS8(), tm.Deactivated && tm.Disabled && tm.NoOwner, req, resp, tm, tpmSessionHandle, authData);
        }

        // set the TPM into the given mode of operation, send the request in it and report the return code
        // returns false if the mode could not be set
        private static bool TestInModeOfOperation(string modeName, Func<uint> setMode, bool oprMod, TPM_ORD_GEN_REQ req, TPM_ORD_GEN_RESP resp,
                                                  TpmModes tm, Session.SessionHandle tpmSessionHandle, byte[] authData) {
            // oprMod says whether this mode should accept the ordinal. It only affects how
            // ModesTestMessage grades the return code.
            uint retVal, sessionHandle;

            TpmAdmin admin = TpmAdmin.GetInstance();
            TpmSession tpmSession = TpmSession.GetInstance();
            Logger log = Logger.GetInstance();

            log.LogMessage("setting to " + modeName + " mode");
            // setMode runs the admin call for the mode, and 0 means the TPM reached it.
            retVal = setMode();
            if (retVal != 0) {
                log.LogMessage("setting to " + modeName + " mode FAILED", Message.Severity.Error);
                return false;
            }

            // TPM need a verification of physical presence
            if (tm.PhysicalPresence == true) {
                admin.PhysicalPresencePresent(0x20);    // command enable
                admin.PhysicalPresencePresent(0x08);    // present
            }

            if (((TPM_ORD)req).Tag == (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND) {
                // A new session is opened from the template for every mode. The kind of the
                // returned handle picks the send: OIAP goes with the caller's authData, OSAP and
                // DSAP through the handle-only overload, and any other value, such as
                // UInt32.MaxValue, unwrapped.
                sessionHandle = CreateTrailerAndSessionForRequest(req, tpmSessionHandle, authData);

                if (tpmSession.IsOIAPSession(sessionHandle)) {
                    SendTpmOrdinal(req, resp, sessionHandle, authData);
                }
                else if (tpmSession.IsOSAPSession(sessionHandle)) {
                    SendTpmOrdinal(req, resp, sessionHandle);
                }
                else if (tpmSession.IsDSAPSession(sessionHandle)) {
                    SendTpmOrdinal(req, resp, sessionHandle);
                }
                else {
                    SendTpmOrdinal(req, resp);
                }
            }
            else {
                SendTpmOrdinal(req, resp);
            }

            log.LogMessage("trying to send the " + Common.OrdinalCmdOutput(req.Ordinal) + " command in " + modeName + " mode",
                            Message.Severity.Informational);
            // Grading uses resp.ReturnCode as the TPM returned it. The log line above comes after
            // the send.
            ModesTestMessage(oprMod, resp.ReturnCode);
            return true;
        }

        /// <summary>
        /// Counts the restart, restarts the dev platform and then the remote target as configured
        /// (both run if both flags are set), and runs TPMInit only when called with true. A TPMInit
        /// failure is logged as an error but does not stop the caller.
        /// </summary>
        public static void RestartPlatform(params Boolean[] doTPMInit) {
            _tpmConfig = TpmConfig.GetInstance();
            Logger log = Logger.GetInstance();

            // Counted before the restart, so a restart that throws is still counted.
            _numPlatformRestart++;

            if (_tpmConfig.ConfGeneral.ConfigDevPlatform.IsDevPlatform) {
                RestartDevPlatform();
            }
            if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote) {
                // No argument is passed, so RestartRemotePlatform uses the configured RestartType.
                RestartRemotePlatform();
            }
            // With params, the no-argument call skips TPMInit, the opposite default to BurnFlash.
            if (doTPMInit.Length > 0 && doTPMInit[0]) {
                TpmAdmin admin = TpmAdmin.GetInstance();
                UInt32 retVal = admin.TPMInit();
                if (retVal != 0) {
                    log.LogMessage("Error in initializing TPM, test stop", Message.Severity.Error);
                }
                else {
                    log.LogMessage("TPM was initialized successfully");
                }
            }
            log.LogMessage("Restart #" + _numPlatformRestart + " in the current test");
        }

        /// <summary>
        /// Like the params overload, except that the remote restart uses desiredRestartType and
        /// TPMInit always runs afterwards. On a dev platform the type is ignored.
        /// </summary>
        public static void RestartPlatform(TpmGeneralConfig.Remote.RESTART_TYPE desiredRestartType) {
            _tpmConfig = TpmConfig.GetInstance();
            Logger log = Logger.GetInstance();

            _numPlatformRestart++;
            if (_tpmConfig.ConfGeneral.ConfigDevPlatform.IsDevPlatform) {
                RestartDevPlatform();
            }
            
            if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote) {
                // A one-element array makes RestartRemotePlatform use this type instead of the
                // configured one.
                TpmGeneralConfig.Remote.RESTART_TYPE[] arr1 = new TpmGeneralConfig.Remote.RESTART_TYPE[1];
                arr1[0] = desiredRestartType;
                RestartRemotePlatform(arr1);
            }
            TpmAdmin admin = TpmAdmin.GetInstance();
            
            // TPMInit runs even when neither platform flag is set, so on other targets this
            // overload only initialises the TPM.
            UInt32 retVal = admin.TPMInit();
            if (retVal != 0) {
                log.LogMessage("Error in initializing TPM, test stop", Message.Severity.Error);
            }
            else {
                log.LogMessage("TPM was initialized successfully");
            }
            log.LogMessage("Restart #" + _numPlatformRestart + " in the current test");
        }

        /// <summary>
        /// Puts a remote target into S4, S5 or G3 through a power transaction on a remote pipe,
        /// then waits a fixed 20 seconds. Other states and non-remote targets are rejected with a
        /// warning and no action. Unlike the restart paths, it does not ping, reopen the pipe or
        /// run TPMInit.
        /// </summary>
        public static void EnterState(TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE type)
        {
            _tpmConfig = TpmConfig.GetInstance();
            Logger log = Logger.GetInstance();

            if (type != TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE.POWER_TRANSACTION_S4
                && type != TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE.POWER_TRANSACTION_S5
                && type != TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE.POWER_TRANSACTION_G3) {
                log.LogMessage("The provided state has wrong value", Message.Severity.Warning);
                return;
            }

            if (!_tpmConfig.ConfGeneral.ConfigRemote.IsRemote)
            {
                log.LogMessage("Can enter Sx only for remote platform", Message.Severity.Warning);
                return;
            }

            log.LogMessage("Moving remote machine to " + type);
            TpmPipe._PIPETYPE pipeType = TpmPipe._PIPETYPE.REMOTE_PIPE;
            // The pipe is fetched with the configured DLL path and remote address directly,
            // bypassing GetRelevantPipe's TpmPipe.Ip override.
            TpmPipe pipe = TpmPipe.GetPipe(pipeType, _tpmConfig.ConfGeneral.DllPath, _tpmConfig.ConfGeneral.ConfigRemote.Timeout,
                                            _tpmConfig.ConfGeneral.ConfigRemote.IpAddress, _tpmConfig.ConfGeneral.ConfigRemote.ListenPort.ToString());
            ((TpmRemotePipe)pipe).PerformPowerTransaction(type);

            // Give time to wake up before interacting with platform again
            Thread.Sleep(20 * 1000);
        }

        private static void RestartUsingShortPowerDown(int systemDownTime)
        {
        }

        /// <summary>
        /// Performs a power transaction on the remote platform and waits for it.
        /// System Down Time can be determined by the tester.
        /// </summary>
        /// <param name="systemDownTime">System Down Time in seconds</param>
        public static void RemoteRestart(int systemDownTime)
        {
            // send commands to POWER_TERMINATE without any further behavior. the platform is responsible to return to a functional state
            TpmPipe._PIPETYPE pipeType = TpmPipe._PIPETYPE.REMOTE_PIPE;
            // Reads _tpmConfig without reloading it, so it must already be loaded. It uses the
            // configured remote address directly.
            TpmPipe pipe = TpmPipe.GetPipe(pipeType, _tpmConfig.ConfGeneral.DllPath, _tpmConfig.ConfGeneral.ConfigRemote.Timeout,
                                            _tpmConfig.ConfGeneral.ConfigRemote.IpAddress, _tpmConfig.ConfGeneral.ConfigRemote.ListenPort.ToString());

            ((TpmRemotePipe)pipe).PerformPowerTransaction(TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE.POWER_TERMINATE);

            // Sleeps for the full downtime; for example, 60 blocks the thread for 60,000 ms before
            // the caller starts pinging.
            System.Threading.Thread.Sleep(systemDownTime * 1000);   // no need to reinit, just sleep
        }

        // TO move remote machine to G3, send IOCTL to the Remote machine driver, that will call GPIO driver
        // to panic the machine and change its G state.
        // TO move remote machine to Sx, send IOCTL Sx to the Remote machine indicating the type of Transaction to execute.
        private static void RestartRemotePlatform(params TpmGeneralConfig.Remote.RESTART_TYPE[] desiredRestartType)
        {
            // Restarts the remote target, waits for it to answer pings and reopens the remote
            // pipe. A null or empty argument uses the configured RestartType; otherwise only the
            // first element counts.
            Logger log = Logger.GetInstance();

            TpmGeneralConfig.Remote.RESTART_TYPE restartType;
            if (desiredRestartType == null || desiredRestartType.Length == 0)
            {
                restartType = _tpmConfig.ConfGeneral.ConfigRemote.RestartType;
            }
            else
            {
                restartType = desiredRestartType[0];
            }
            // Stays 0 for restart types without a fixed downtime, so the success log then counts
            // ping time only.
            int totalTimeToSleep = 0;
            log.LogColoredMessage("Restart the Platform", Logger.MessageColor.Cyan);

            // Only G3 and SHORT_POWER_DOWN have a case; any other type goes straight to the ping
            // wait.
            switch (restartType)
            {
                case TpmGeneralConfig.Remote.RESTART_TYPE.G3:
                    totalTimeToSleep = 60;  // except it needs up to 250 sec to check bios for valid S0 state
                    RemoteRestart(totalTimeToSleep);
                    break;

                case TpmGeneralConfig.Remote.RESTART_TYPE.SHORT_POWER_DOWN:
                    totalTimeToSleep = 30;
                    RestartUsingShortPowerDown(totalTimeToSleep);
                    break;
            }

            int counter = 0;
            counter = 0;
            // Polls every 5 seconds, with counter in seconds and _sleepTime in milliseconds, so
            // with 65000 the loop gives up once counter reaches 65. A platform that answers at
            // once skips the loop with counter at 0.
            while (!SendPing(_tpmConfig.ConfGeneral.ConfigRemote.IpAddress.ToString()) && (counter * 1000 < _sleepTime))
            {
                Thread.Sleep(5000);
                counter += 5;
            }

            if (counter * 1000 >= _sleepTime)    // no ping response from platform and time waiting has passed
                            {
                log.LogMessage("There is no Ping to the platform - High probabilities that platform hang happened", Message.Severity.Error);
                // Without APS the method throws. With APS, a zero-filled one-element array
                // requests another restart with the enum's default type, and each retry runs the
                // whole restart and ping wait again.
                if (!_tpmConfig.ConfGeneral.ConfigRemote.Aps)
                {
                    log.AddExceptionMessage("APS is not in used, can't restart the platform by doing G3");
                    throw new Exception("Platform hang!");
                }
                else
                {
                    TpmGeneralConfig.Remote.RESTART_TYPE[] x = new TpmGeneralConfig.Remote.RESTART_TYPE[1];
                    RestartRemotePlatform(x);
                }
            }
            else
            {
                // The reported time adds the fixed downtime to the seconds counted while pinging.
                // For example, G3 with two failed pings logs 60 + 10 = 70 seconds.
                log.LogColoredMessage("Platform was restarted successfully after #" + (totalTimeToSleep + counter) + " seconds", Logger.MessageColor.Cyan);
                // The cached tick counter in the crypto config is reset to 0 after a restart.
                _tpmConfig.ConfCrypto.CurrentTick.CurrentTicks = 0;

                // Reopen pipe IP address per remote
                TpmPipe._PIPETYPE pipeType = TpmPipe._PIPETYPE.REMOTE_PIPE;
                // The pipe is requested with the remote-machine DLL path in the DLL-path argument,
                // then initialised with that same path before opening.
                string ip = _tpmConfig.ConfGeneral.ConfigRemote.DllPathOnRemoteMachine;
                TpmPipe pipe = TpmPipe.GetPipe(pipeType, ip, _tpmConfig.ConfGeneral.ConfigRemote.Timeout,
                                                _tpmConfig.ConfGeneral.ConfigRemote.IpAddress, _tpmConfig.ConfGeneral.ConfigRemote.ListenPort.ToString());
                ((TpmRemotePipe)pipe).InitRemotePipe(_tpmConfig.ConfGeneral.ConfigRemote.DllPathOnRemoteMachine);

                UInt32 retVal = pipe.Open();
                // TDDL_E_ALREADY_OPENED counts as success. Any other nonzero code throws with the
                // TDDL error name.
                if (retVal == 0 || (uint)TDDL_ERROR._TDDL_ERROR.TDDL_E_ALREADY_OPENED == retVal)
                {
                    log.LogMessage("Remote pipe has been reopened", Message.Severity.Informational);
                }
                else
                {
                    throw new Exception("Failed to open pipe, returncode = " + (TDDL_ERROR._TDDL_ERROR)retVal);
                }
            }
        }

        /// <summary>
        /// Starts the dev platform executable from its working directory, or adopts a running
        /// instance with the same name, then opens the dev-platform pipe. If the executable file is
        /// missing, it returns without starting or opening anything.
        /// </summary>
        public static void StartDevPlatform() {
            // get the details of the devPlatform.exe process and save it in _devPlatformProc
            TpmConfig config = TpmConfig.GetInstance();

            // Check necessary files for DevPlatform.
            if (!File.Exists(config.ConfGeneral.ConfigDevPlatform.WorkingDir + @"\" + config.ConfGeneral.ConfigDevPlatform.AppName)) {
                return;
            }

            // Init DevPlatform process parameters.
            if (_devPlatformProc == null) {
                // The Process object is created once and reused, and its StartInfo is refreshed on
                // every call.
                _devPlatformProc = new Process();
            }
            _devPlatformProc.StartInfo.WorkingDirectory = config.ConfGeneral.ConfigDevPlatform.WorkingDir;
            _devPlatformProc.StartInfo.FileName = config.ConfGeneral.ConfigDevPlatform.AppName;
            // check if process was already open, could happen if previous test crashed, if yes get the process
            string processName = _devPlatformProc.StartInfo.FileName.Substring(0, (_devPlatformProc.StartInfo.FileName.Length - (".exe".Length)));
            // The name is AppName minus its last four characters, taken as a ".exe" suffix; for
            // example "DevPlatform.exe" becomes "DevPlatform".
            Process[] procs = Process.GetProcessesByName(processName);
            if (procs.Length == 0) {
                // Started only when no process with that name is running. This sleep plus the one
                // below give a new process 4 seconds before the pipe opens, and an adopted one 2.
                _devPlatformProc.Start();
                // Give the process should time to initializes.
                System.Threading.Thread.Sleep(2 * 1000);
            }
            else {
                // When several instances run, the first one returned is adopted, and
                // StopDevPlatform later kills that one.
                _devPlatformProc = procs[0];
            }

            // just to make sure, wait for the process to be in a ready state and check again if it's open (workaround for the above)
            System.Threading.Thread.Sleep(2 * 1000);

            // Make sure we are connect and reset PreviousCommand
            TpmPipe pipe = TpmPipe.GetPipe(TpmPipe._PIPETYPE.DEVPLATFORM_PIPE, config.ConfGeneral.DllPath, config.ConfGeneral.ConfigRemote.Timeout);
            // Open runs after the waits, whether the process was started here or adopted.
            pipe.Open();
        }

        /// <summary>
        /// Stops before starting, so after a successful kill, StartDevPlatform finds no running
        /// instance and launches a new one.
        /// </summary>
        private static void RestartDevPlatform() {
            Logger log = Logger.GetInstance();
            log.LogColoredMessage("Stop the DevPlatform", Logger.MessageColor.Cyan);
            StopDevPlatform();

            log.LogColoredMessage("Start again the DevPlatform", Logger.MessageColor.Cyan);
            StartDevPlatform();
        }

        /// <summary>
        /// Disposes the dev-platform pipe and kills the tracked process. If no process is tracked,
        /// it first looks one up by AppName.
        /// </summary>
        public static void StopDevPlatform() {
            if (_devPlatformProc == null)       // meaning DevPlatform was started out of the test, can get the correct process
            {
                string name = _tpmConfig.ConfGeneral.ConfigDevPlatform.AppName;
                if (name.EndsWith(".exe"))
                {
                    name = name.Substring(0, name.Length - 4);
                }
                Process[] procs = Process.GetProcessesByName(name);
                // Adopted only when exactly one process matches. Zero or several matches leave
                // _devPlatformProc null, so nothing is stopped.
                if (procs.Length == 1)
                {
                    _devPlatformProc = procs[0];
                }
            }

            if (_devPlatformProc != null) {
                TpmPipe.DisposePipe(TpmPipe._PIPETYPE.DEVPLATFORM_PIPE, _tpmConfig.ConfGeneral.DllPath, _tpmConfig.ConfGeneral.ConfigRemote.Timeout);
                _devPlatformProc.Kill();
                // Waits at most 5 seconds for the exit, without checking whether it happened.
                _devPlatformProc.WaitForExit(5 * 1000);
            }
        }

        #region Generalized Methods
        /// <summary>
        /// Byte-wise equality using IsEqual's rule that null equals empty.
        /// </summary>
        public static bool compareByteArrays(byte[] first, byte[] second) {
            return TpmGeneral.IsEqual<byte>(first, second);
        }

        /// <summary>
        /// Returns arr1 followed by arr2 in a new array; for example {1,2} and {3} give {1,2,3}.
        /// Either argument being null throws when its Length is read.
        /// </summary>
        public static byte[] Concatenate(byte[] arr1, byte[] arr2) {
            byte[] retVal = new byte[arr1.Length + arr2.Length];
            Buffer.BlockCopy(arr1, 0, retVal, 0, arr1.Length);
            Buffer.BlockCopy(arr2, 0, retVal, arr1.Length, arr2.Length);
            return retVal;
        }

        /// <summary>
        /// Loads the config singleton into _tpmConfig, which StopDevPlatform, RemoteRestart and
        /// RestartRemotePlatform read without loading it themselves.
        /// </summary>
        public static void InitPipe() {
            _tpmConfig = TpmConfig.GetInstance();
        }

        // Use the proper RNG method
        public static bool GenerateRandomBoolean()
        {
            // Convert.ToBoolean maps 0 to false and any other number to true.
            Rng rng = new Rng();
            return Convert.ToBoolean(rng.getRndNum(0, 2));
        }

        public static object GenerateRandomEnumValue(Type t) {
            Random rand = new Random();
            Type myType = t;
            Array enumValues = Enum.GetValues(myType);
            // Next(0, Length) gives an index from 0 to Length-1, so any declared member can be
            // chosen.
            int rnd= rand.Next(0, enumValues.Length);
            return enumValues.GetValue(rnd);
        }

        /// <summary>
        /// Returns a random value inside or outside the span from the first to the last enum value
        /// in GetValues order. In range draws from first to last inclusive, so gaps between members
        /// can come back. Out of range draws above the last value up to the underlying type's
        /// maximum, or, when the first value is nonzero, half the time below it. For a byte enum
        /// with values 1 to 5: in range gives 1–5, out of range gives 0 or 6–255.
        /// </summary>
        public static int GenerateRandomEnumValue(Type t, bool inRange) {
            Rng rng = new Rng();
            Random rand = new Random();
            Type myType = t;
            Type myUnderlyingType = Enum.GetUnderlyingType(t);
            Array enumValues = Enum.GetValues(myType);
            // One past the last value: the exclusive upper bound when in range, and the inclusive
            // lower bound for values above the range.
            int valArrayRange = Convert.ToInt32(enumValues.GetValue(enumValues.Length - 1)) + 1;
            int indxZeroVal = Convert.ToInt32(enumValues.GetValue(0));
            if (inRange) {          // get a value inside enumValues.
                return rand.Next(indxZeroVal, valArrayRange);            // get a value between enum range edges
            }
            else {      // Outside enumValues range...
                // With a first value of 0 nothing lies below the range, so only values above it
                // are drawn.
                if (indxZeroVal == 0) {        // choose a value from all elements after range
                    if (myUnderlyingType == typeof(System.Byte)) { 
                        return rand.Next(valArrayRange, 0x100); // upper bound is not includes.
                    }
                    if (myUnderlyingType == typeof(System.UInt16)) {
                        return rand.Next (valArrayRange, 0x10000);
                    }
                    if (myUnderlyingType == typeof(System.UInt32)) {
                        return (int)rng.getRndNum((ulong)valArrayRange, UInt32.MaxValue);
                    }
                    if (myUnderlyingType == typeof(System.UInt64)) {
                        return (int)rng.getRndNum((ulong)valArrayRange, UInt64.MaxValue);
                    }
                }
                else {      // random a position from 2 static types, inside or before / after range
                    // Next(indxZeroVal) gives a value from 0 up to the first value minus 1.
                    if (rand.Next(2) == 1) {
                        return rand.Next(indxZeroVal);                   // Returns a random value before the range
                    }

                    // Deal with underlyingType.
                    else {
                        if (myUnderlyingType == typeof(System.Byte)) { 
                            return rand.Next(valArrayRange, 0x100); // upper bound is not includes.
                        }
                        if (myUnderlyingType == typeof(System.UInt16)) {
                            return rand.Next (valArrayRange, 0x10000);
                        }
                        if (myUnderlyingType == typeof(System.UInt32)) {
                            return (int)rng.getRndNum((ulong)valArrayRange, UInt32.MaxValue);
                        }
                        if (myUnderlyingType == typeof(System.UInt64)) {
                            return (int)rng.getRndNum((ulong)valArrayRange, UInt64.MaxValue);
                        }
                    }
                }
                // Any underlying type not listed above falls through to 0.
                return 0;
            }
        }

        /// <summary>
        /// Returns the enum's values as a plain ushort[] or uint[] matching its underlying type, so
        /// callers can use them without enum casts. Other underlying types give null.
        /// </summary>
        public static Array GetEnumValues(Type enumType)
        {
            Type underlyingEnumType = Enum.GetUnderlyingType(enumType);
            Array arrDetailsOfInvalid = Enum.GetValues(enumType);
            if (typeof(System.UInt16) == underlyingEnumType) {
                ushort[] values = new ushort[arrDetailsOfInvalid.Length];
                for (int i = 0; i < arrDetailsOfInvalid.Length; i++) {
                    values[i] = (ushort)arrDetailsOfInvalid.GetValue(i);
                }
                return values;
            }
            else if (typeof(System.UInt32) == underlyingEnumType) {
                uint[] values = new uint[arrDetailsOfInvalid.Length];
                for (int i = 0; i < arrDetailsOfInvalid.Length; i++) {
                    values[i] = (uint)arrDetailsOfInvalid.GetValue(i);
                }
                return values;
            }
            return null;
        }

        /// <summary>
        /// Maps a packed bit set onto TPM_PERMANENT_FLAGS or TPM_STCLEAR_FLAGS, one byte flag per
        /// bit starting at bit 0 in field order. For example, flagsSet 0x5 for permanent flags sets
        /// Disable and Deactivated and leaves the rest 0. Bits above bit 19 (permanent) or bit 4
        /// (stclear) are ignored, and any other type returns null.
        /// </summary>
        public static object ConvertToStructure(Type type, uint flagsSet) {
            if (typeof(TPM_PERMANENT_FLAGS) == type) {
                TPM_PERMANENT_FLAGS permanentFlags = new TPM_PERMANENT_FLAGS();
                uint flag = 0x00000001;
                // Convert.ToBoolean is true for any nonzero masked value, and Convert.ToByte turns
                // that into exactly 1.
                permanentFlags.Disable = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.Ownership = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.Deactivated = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.ReadPubek = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.DisableOwnerClear = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.AllowMaintenance = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.PhysicalPresenceLifetimeLock = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.PhysicalPresenceHWEnable = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.PhysicalPresenceCMDEnable = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.CEKPUsed = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.TPMpost = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.TPMpostLock = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.FIPS = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.Operator = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.EnableRevokeEK = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.NvLocked = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.ReadSRKPub = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.TpmEstablished = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.MaintenanceDone = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                permanentFlags.DisableFullDALogicInfo = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                return permanentFlags;
            }
            else if (typeof(TPM_STCLEAR_FLAGS) == type) {
                TPM_STCLEAR_FLAGS stclearFlags = new TPM_STCLEAR_FLAGS();
                uint flag = 0x00000001;
                stclearFlags.Deactivated = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                stclearFlags.DisableForceClear = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                stclearFlags.PhysicalPresence = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                stclearFlags.PhysicalPresenceLock = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                flag <<= 1;
                stclearFlags.BGlobalLock = Convert.ToByte(Convert.ToBoolean(flagsSet & flag));
                return stclearFlags;
            }
            return null;
        }

        /// <summary>
        /// Sends every request type from TpmOrdinals.dll that the ordinal table marks POR, each
        /// freshly built with default field values. It checks that all of them return returnCode in
        /// the TPM's current state. Types whose short name is in ordsToExclude are skipped, and a
        /// null list excludes none.
        /// </summary>
        public static void VerifyOrdinalsReturnCodeInCurrentOperationMode(TPM_RETURN_CODE._TPM_RETURN_CODE returnCode, string[] ordsToExclude)
        {
            Type[] ts = GetTypesFromDLL("TpmOrdinals.dll", "TpmOrdinals.Ordinals.Request");
            string currDir = Directory.GetCurrentDirectory();
            TpmOrdinalsFactory tof = TpmOrdinalsFactory.GetInstance();
            TpmModes tm;
            currDir = currDir + "/TpmOrdinals.dll";
            // The assembly is loaded again here, after GetTypesFromDLL, so response instances can
            // be created by full name.
            Assembly a = Assembly.LoadFrom(currDir);

            for (int i = 0; i < ts.Length; i++) {
                // Array.IndexOf compares exact short type names, such as "TPM_SignReq".
                if (ordsToExclude == null || Array.IndexOf(ordsToExclude, ts[i].Name) < 0) {

                    // create the request object
                    object obj = Activator.CreateInstance(ts[i]);

                    // cast request to TpmHeader and get the request ordinal
                    TPM_ORD_GEN_REQ req = (TPM_ORD_GEN_REQ)obj;

                    // Prepare response name
                    string name = ts[i].Name.Substring(0, (ts[i].Name.Length) - 3) + "Resp";

                    // Create object
                    object obj1 = a.CreateInstance("TpmOrdinals.Ordinals.Response." + name);

                    // setting resp as response object
                    TPM_ORD_GEN_RESP resp = (TPM_ORD_GEN_RESP)obj1;

                    // get matching mode
                    bool res = tof.Ordinals.TryGetValue(req.Ordinal, out tm);

                    // ordinal has POR means it's operational
                    if ((res != false) && (tm.POR == true)) {// operational
                        // Only POR ordinals found in the table are sent. The response class name
                        // replaces "Req" with "Resp", for example TPM_SignReq becomes
                        // TPM_SignResp, and is looked up in the loaded assembly.
                        string reqname = req.GetType().Name.Substring(0, (req.GetType().Name).Length - 3);
                        VerifySpecificReturnCode(req, resp, returnCode, true, reqname);
                    }
                }
            }
        }

        // Specific fieldName is in TpmModes fields => S1, S2, S3, S4, S5, S6, POR
        // Value is the specific responsness for given field
        public static string[] GetOrdinalsNames(string fieldName, bool value)
        {
            // Returns the short names of POR request types whose TpmModes field named "_" +
            // fieldName has the given boolean value; for example, fieldName "S3" reads field _S3.
            // For an unknown fieldName, GetField returns null and the next line throws.
            List<string> ordList = new List<string>();
            Type[] ts = GetTypesFromDLL("TpmOrdinals.dll", "TpmOrdinals.Ordinals.Request");
            string currDir = Directory.GetCurrentDirectory();
            TpmOrdinalsFactory tof = TpmOrdinalsFactory.GetInstance();
            TpmModes tm;
            currDir = currDir + "/TpmOrdinals.dll";
            Assembly a = Assembly.LoadFrom(currDir);

            for (int i = 0; i < ts.Length; i++) {
                // create the request object
                object obj = Activator.CreateInstance(ts[i]);

                // cast request to TpmHeader and get the request ordinal
                TPM_ORD_GEN_REQ req = (TPM_ORD_GEN_REQ)obj;

                // get matching mode
                bool res = tof.Ordinals.TryGetValue(req.Ordinal, out tm);

                // ordinal has POR means it's operational
                if ((res != false) && (tm.POR == true)) {// operational
                    FieldInfo fieldinfo = tm.GetType().GetField("_" + fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Convert.ToBoolean takes the boxed field value, so bool fields compare
                    // directly with value.
                    if (Convert.ToBoolean(fieldinfo.GetValue(tm)) == value) {
                        ordList.Add(ts[i].Name);
                    }
                }
            }
            return ordList.ToArray();
        }

        /// <summary>
        /// Builds text from nonzero parts only, ignoring days. For example, 1 s 250 ms gives
        /// "1sec:250msec", exactly 2 minutes gives "2min:", and a zero duration gives an empty
        /// string.
        /// </summary>
        public static string CommandDurationFormated(TimeSpan duration) {
            string duration_format = string.Empty;

            if (duration.Hours != 0) {
                duration_format = duration_format + duration.Hours + "hour:";
            }
            if (duration.Minutes != 0) {
                duration_format = duration_format + duration.Minutes + "min:";
            }
            if (duration.Seconds != 0) {
                duration_format = duration_format + duration.Seconds + "sec:";
            }
            if (duration.Milliseconds != 0) {
                duration_format = duration_format + duration.Milliseconds + "msec";
            }

            return duration_format;
        }

        /// <summary>
        /// Grades a return code against whether the mode is operational. modeFailure collects the
        /// codes that signal a refusal due to mode, ownership or authorization.
        /// </summary>
        public static void ModesTestMessage(bool oprMod, uint returnCode)
        {
            Logger log = Logger.GetInstance();
            bool modeFailure = (returnCode == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_DISABLED_CMD)
                    || (returnCode == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_DISABLED)
                    || (returnCode == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_DEACTIVATED)
                    || (returnCode == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_AUTHFAIL)
                    || (returnCode == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_NOSRK)
                    || (returnCode == (uint)TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_INVALID_AUTHHANDLE);

            // In a non-operational mode, success is an error and a mode code is expected. In an
            // operational mode, 0 is expected and a mode code is an error. Any other code is a
            // warning in both cases.
            if (!oprMod) {
                if (returnCode == 0) {
                    log.LogMessage("Executing the CMD in this mode succeed althogh it's not an opration mode of this CMD", Message.Severity.Error);
                }
                else if (modeFailure) {
                    log.LogMessage("Executing the ordinal in this mode Failed as expected", Message.Severity.Informational);
                }
                else {
                    log.LogMessage("This mode is not oprational for this command and Executing the command Failed but from a different reason "
                                    + Common.ReturnCodeOutput(returnCode), Message.Severity.Warning);
                }
                return;
            }

            if (returnCode == 0) {
                log.LogMessage("Executing the command in this mode succeeds", Message.Severity.Informational);
            }
            else if (modeFailure) {
                log.LogMessage("Executing the command in this mode failed although it's an operational mode of this command", Message.Severity.Error);
            }
            else {
                log.LogMessage("This mode is operational for this command, still executing the command failed but from another reason "
                                + Common.ReturnCodeOutput(returnCode), Message.Severity.Warning);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Wraps the request in TPM_ExecuteTransport on the latest transport session and returns
        /// the transport call's own code, which SendTpmOrdinal stores as TransportErrorCode. The
        /// wrapped command's result is in response.ReturnCode, and it is logged only at DebugLevel
        /// 1 or higher and only when the transport call returned 0.
        /// </summary>
        private static uint SendTpmOrdinalOverTransport(TPM_ORD_GEN_REQ request, TPM_ORD_GEN_RESP response) {
            UInt64 currentTicks;
            UInt32 locality, retVal;
            string reqname = request.GetType().Name.Substring(0, (request.GetType().Name).Length - 3);
            string respname = response.GetType().Name.Substring(0, (response.GetType().Name).Length - 4);
            Logger log = Logger.GetInstance();
            TpmSession _tpmSession = TpmSession.GetInstance();

            if (_tpmConfig.ConfGeneral.DebugLevel >= 1) {
                log.LogColoredMessage(reqname + " Request command is wrapped into TPM_ExecuteTransport - Transport Session #"
                                        + Common.ValueOutput(_tpmSession.LatestTransportSessionHandle), Logger.MessageColor.Magenta);
                log.LogColoredMessage(reqname + " Request:" + Common.NEW_LINE + request.ToString(), Logger.MessageColor.Magenta);
            }

            // SendTpmOrdinal has already checked that the handle used here is not UInt32.MaxValue.
            retVal = _tpmSession.ExecuteTransport(_tpmSession.LatestTransportSessionHandle, request, response, out currentTicks, out locality);
            if (retVal == 0 && _tpmConfig.ConfGeneral.DebugLevel >= 1) {
                log.LogColoredMessage(respname + " Response (" + Common.ReturnCodeOutput(response.ReturnCode)
                + ") wrapped command received from TPM_ExecuteTransport with" + Common.NEW_LINE
                + "Locality: " + Common.LocalitySelectionOutput((byte)locality) + Common.NEW_LINE
                + "CurrentTicks: " + Common.ValueOutput(currentTicks), Logger.MessageColor.Magenta);
                log.LogColoredMessage(respname + " Response:" + Common.NEW_LINE + response.ToString(), Logger.MessageColor.Magenta);
            }

            return retVal;

        }

        #endregion

        #region Infrastructure

        /// <summary>
        /// Sends a single ICMP echo with the default timeout. An unresolvable target makes Send
        /// throw rather than return false.
        /// </summary>
        public static bool SendPing(string target)
        {
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingReply pr;
            pr = pingSender.Send(target);
            // Only a successful reply whose TTL is not 255 counts; a reply with TTL 255 is treated
            // as no answer.
            if (pr.Status == System.Net.NetworkInformation.IPStatus.Success && pr.Options.Ttl != 255)
            {
                return true;
            }
            return false;
        }

        #endregion
    }
}   // namespace
