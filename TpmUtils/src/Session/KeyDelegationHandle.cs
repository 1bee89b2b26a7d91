/*
 * Bundles the parts of a key delegation into one mutable, serializable holder: the delegate's
 * public information, the delegation auth value in encrypted and plain form, a key handle and the
 * key delegation blob. Its only behaviour is formatting them as text. Every property reads and
 * writes its field directly, so callers share the stored objects rather than copies.
 */
using System;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;


namespace TpmUtils.Session
{

    [Serializable()]
    public class KeyDelegationHandle
    {
        #region private attributes

        private TPM_DELEGATE_PUBLIC _publicInfo;
        private TPM_AUTHDATA _delAuthEnc;
        private TPM_AUTHDATA _delAuth;
        private UInt32 _keyHandle;
        private TPM_DELEGATE_KEY_BLOB _blob;

        #endregion

        #region constructor
        /// <summary>
        /// Leaves every reference field null and the handle 0, so all four reference properties
        /// must be set before ToString is called.
        /// </summary>
        public KeyDelegationHandle()
        {
            _publicInfo = null;
            _delAuthEnc = null;
            _delAuth = null;
            _keyHandle = 0;
            _blob = null;
        }

        /// <summary>
        /// Stores each argument by reference as given, with no checks and no copies, so later
        /// changes to these objects show through this handle.
        /// </summary>
        public KeyDelegationHandle(TPM_DELEGATE_PUBLIC publicInfo,
                                    TPM_AUTHDATA delAuthEnc,
                                    TPM_AUTHDATA delAuth,
                                    UInt32 keyHandle,
                                    TPM_DELEGATE_KEY_BLOB blob)
        {
            _publicInfo = publicInfo;
            _delAuthEnc = delAuthEnc;
            _delAuth = delAuth;
            _blob = blob;
            _keyHandle = keyHandle;
        }
        #endregion

        #region public methods

        public TPM_DELEGATE_PUBLIC PublicInfo
        {
            get { return _publicInfo; }
            set { _publicInfo = value; }
        }

        public TPM_AUTHDATA EncryptedDelegationAuth
        {
            get { return _delAuthEnc; }
            set { _delAuthEnc = value; }
        }

        public TPM_AUTHDATA DelegationAuth
        {
            get { return _delAuth; }
            set { _delAuth = value; }
        }

        public UInt32 KeyHandle
        {
            get { return _keyHandle; }
            set { _keyHandle = value; }
        }

        public TPM_DELEGATE_KEY_BLOB Blob
        {
            get { return _blob; }
            set { _blob = value; }
        }

        /// <summary>
        /// Builds one labelled line per field in declaration order, with the blob's text on its own
        /// lines after its heading. Any null reference field makes the matching ToString call throw
        /// a NullReferenceException.
        /// </summary>
        public override string ToString()
        {
            string output = string.Empty;
            output += "Delegate Public Info: " + _publicInfo.ToString();
            output += Common.NEW_LINE;
            output += "Encrypted Delegation Auth : " + _delAuthEnc.ToString();
            output += Common.NEW_LINE;
            output += "Non-Encrypted Delegation Auth : " + _delAuth.ToString();
            output += Common.NEW_LINE;
            output += "KeyHandle :" + Common.KeyHandleOutput(_keyHandle);
            output += Common.NEW_LINE;
            output += "Key Delegation Blob :" + Common.NEW_LINE;
            output += _blob.ToString();
            output += Common.NEW_LINE;
            return output;
        }
        #endregion

    }
}
