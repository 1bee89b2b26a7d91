/*
 * Holds the client-side state of one TPM authorization session: its protocol type, the last even
 * nonce and the odd nonce, the session handle, the shared secret and auth data, plus DSAP entity
 * details and a delegated flag. Four constructors fill different subsets of this state, and a
 * copying constructor duplicates a whole session. The DSAP entity value is typed as Object and may
 * be a key delegation blob, an owner delegation blob or a boxed UInt32. The ten-argument
 * constructor, the copying constructor and the property setter store the two blob types as new
 * instances and anything else as given. ToString prints a common header and then extra lines
 * chosen by the type field.
 */
using System;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;
using System.Xml.Serialization;


namespace TpmUtils.Session
{
    /// <summary>
    /// XmlInclude tells XmlSerializer which concrete types may appear in the Object-typed DSAP
    /// entity field, so serializing that field can handle them.
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(TPM_DELEGATE_KEY_BLOB))]
    [XmlInclude(typeof(TPM_DELEGATE_OWNER_BLOB))]
    [XmlInclude(typeof(UInt32))]
    public class SessionHandle
    {
        #region Private values
        /// <summary>
        /// Protocol ID; ToString compares it with TPM_PID_OSAP and TPM_PID_DSAP to decide which
        /// extra lines to print.
        /// </summary>
        private UInt16 _type;
        private TPM_NONCE _authLastNonceEven;
        private TPM_NONCE _nonceOdd;
        private UInt32 _authHandle;
        /// <summary>
        /// Kept as a byte rather than a bool and printed through Common.TpmBoolOutput; every
        /// constructor except the copying one sets it to 0x01.
        /// </summary>
        private byte _active;
        private byte[] _sharedSecret;
        private byte[] _authData;
        private UInt16 _entityType;
        private UInt32 _entityValue;
        /// <summary>
        /// Either null, a TPM_DELEGATE_KEY_BLOB, a TPM_DELEGATE_OWNER_BLOB, a boxed UInt32 or any
        /// other object passed in; ToString labels that last case as an invalid type.
        /// </summary>
        private Object _dsapEntityValue;
        private UInt32 _keyHandle;
        private bool _isDelegated;
        #endregion

        #region Constructor
        /// <summary>
        /// Allocates zero-filled HASH_SIZE arrays for the shared secret and auth data, so neither
        /// is null after this constructor; entity type and value stay 0.
        /// </summary>
        public SessionHandle()
        {
            _type = 0x0001;
            _authLastNonceEven = new TPM_NONCE();
            _nonceOdd = new TPM_NONCE();
            _authHandle = 0x00000000;
            _sharedSecret = new byte[Common.HASH_SIZE];
            _authData = new Byte[Common.HASH_SIZE];
            _active = (byte)0x01;
            _dsapEntityValue = null;
            _keyHandle = 0xFFFFFFFF;
            _isDelegated = false;
        }

        /// <summary>
        /// Keeps the given even nonce by reference and starts a fresh odd nonce. The secret and
        /// auth data buffers are new zero-filled HASH_SIZE arrays, and the entity fields stay 0
        /// until set through their properties.
        /// </summary>
        public SessionHandle(UInt16 type, TPM_NONCE authLastNonceEven, UInt32 authHandle, bool isDelegated)
        {
            _type = type;
            _authLastNonceEven = authLastNonceEven;
            _authHandle = authHandle;
            _nonceOdd = new TPM_NONCE();
            _sharedSecret = new byte[Common.HASH_SIZE];
            _authData = new Byte[Common.HASH_SIZE];
            _active = (byte)0x01;
            _dsapEntityValue = null;
            _keyHandle = 0xFFFFFFFF;
            _isDelegated = isDelegated;
        }

        /// <summary>
        /// Unlike the shorter constructors, stores the caller's sharedSecret and authData arrays by
        /// reference, so later writes to those arrays change this session; the DSAP entity value
        /// stays null.
        /// </summary>
        public SessionHandle(UInt16 type, TPM_NONCE authLastNonceEven, UInt32 authHandle, byte[] sharedSecret, byte[] authData, UInt16 entityType, UInt32 entityValue, bool isDelegated)
        {
            _type = type;                                   // TPM_ST
            _authLastNonceEven = authLastNonceEven;         // even nonce (default nullNonce)
            _authHandle = authHandle;                       // auth handle (nullHandle)
            _nonceOdd = new TPM_NONCE();                    // odd nonce (default nullNonce)
            _authData = authData;
            _sharedSecret = sharedSecret;
            _active = (byte)0x01;                           // TRUE
            _entityType = entityType;
            _entityValue = entityValue;
            _dsapEntityValue = null;
            _keyHandle = 0xFFFFFFFF;
            _isDelegated = isDelegated;
        }

        /// <summary>
        /// The only constructor that takes the DSAP key handle as an argument; the others start it
        /// at 0xFFFFFFFF or copy it.
        /// </summary>
        public SessionHandle(UInt16 type, TPM_NONCE authLastNonceEven, UInt32 authHandle, byte[] sharedSecret, byte[] authData, UInt16 entityType, UInt32 entityValue, Object dsapEntityValue, UInt32 keyHandle, bool isDelegated)
        {
            _type = type;                                   // TPM_ST
            _authLastNonceEven = authLastNonceEven;         // even nonce (default nullNonce)
            _authHandle = authHandle;                       // auth handle (nullHandle)
            _nonceOdd = new TPM_NONCE();                    // odd nonce (default nullNonce)
            _authData = authData;
            _sharedSecret = sharedSecret;
            _active = (byte)0x01;                           // TRUE
            _entityType = entityType;
            _entityValue = entityValue;
            _keyHandle = keyHandle;
            _isDelegated = isDelegated;
            // A delegate blob argument is replaced by a new instance built from it, so the field
            // does not reference the caller's object. Null, a boxed UInt32 and any other object
            // are stored as passed.
            if (dsapEntityValue == null) _dsapEntityValue = dsapEntityValue;
            else if (dsapEntityValue.GetType() == typeof(TPM_DELEGATE_KEY_BLOB))
                _dsapEntityValue = new TPM_DELEGATE_KEY_BLOB((TPM_DELEGATE_KEY_BLOB)dsapEntityValue);
            else if (dsapEntityValue.GetType() == typeof(TPM_DELEGATE_OWNER_BLOB))
                _dsapEntityValue = new TPM_DELEGATE_OWNER_BLOB((TPM_DELEGATE_OWNER_BLOB)dsapEntityValue);
            else if (dsapEntityValue.GetType() == typeof(UInt32))
                _dsapEntityValue = dsapEntityValue;
            else _dsapEntityValue = dsapEntityValue;
        }

        /// <summary>
        /// Copies every field: the nonces get new instances, and non-null arrays get new arrays of
        /// the source's length. Null arrays stay null.
        /// </summary>
        public SessionHandle(SessionHandle source)
        {
            _type = source._type;
            _authLastNonceEven = new TPM_NONCE(source._authLastNonceEven);
            _nonceOdd = new TPM_NONCE(source._nonceOdd);
            _authHandle = source._authHandle;
            _entityType = source._entityType;
            _entityValue = source._entityValue;
            _keyHandle = source._keyHandle;
            if (source._sharedSecret == null)
                _sharedSecret = source._sharedSecret;
            else
            {
                _sharedSecret = new byte[source._sharedSecret.Length];
                Array.Copy(source._sharedSecret, _sharedSecret, source._sharedSecret.Length);
            }
            if (source._authData == null)
                _authData = source._authData;
            else
            {
                _authData = new byte[source._authData.Length];
                Array.Copy(source._authData, _authData, source._authData.Length);
            }
            _active = source._active;
            // Same type dispatch as the ten-argument constructor: delegate blobs are rebuilt as
            // new instances, while a boxed UInt32 or any other object is shared by reference.
            if (source._dsapEntityValue == null)
                _dsapEntityValue = source._dsapEntityValue;
            else if (source._dsapEntityValue.GetType() == typeof(TPM_DELEGATE_KEY_BLOB))
                _dsapEntityValue = new TPM_DELEGATE_KEY_BLOB((TPM_DELEGATE_KEY_BLOB)source._dsapEntityValue);
            else if (source._dsapEntityValue.GetType() == typeof(TPM_DELEGATE_OWNER_BLOB))
                _dsapEntityValue = new TPM_DELEGATE_OWNER_BLOB((TPM_DELEGATE_OWNER_BLOB)source._dsapEntityValue);
            else if (source._dsapEntityValue.GetType() == typeof(UInt32))
                _dsapEntityValue = source._dsapEntityValue;
            else _dsapEntityValue = source._dsapEntityValue;
            _isDelegated = source._isDelegated;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Always prints the type, both nonces and the active flag. OSAP adds the shared secret;
        /// DSAP adds the shared secret, the entity value and the delegated flag, so IsDelegated
        /// appears only for DSAP sessions.
        /// </summary>
        public override string ToString()
        {
            string output = string.Empty;
            output = output + "TPM Session Type: " + Common.ProtocolIdOutput(_type) + Common.NEW_LINE;
            output = output + "NonceEven: " + _authLastNonceEven.ToString() + Common.NEW_LINE;
            output = output + "NonceOdd: " + _nonceOdd.ToString() + Common.NEW_LINE;
            output = output + "Active: " + Common.TpmBoolOutput(_active) + Common.NEW_LINE;

            if (this._type == TpmOrdinals.TPM_Const.TPM_PID_OSAP)
                output += "OSAP Shared Secret: " + HexEncoding.ToString(_sharedSecret) + Common.NEW_LINE;

            if (this._type == TpmOrdinals.TPM_Const.TPM_PID_DSAP)
            {
                output += "DSAP Shared Secret: " + HexEncoding.ToString(_sharedSecret) + Common.NEW_LINE;
                output += "DSAP Entity Value: ";
                // Blob values start on a new line because their own ToString output spans lines. A
                // UInt32 stays on the label's line, formatted by Common.ValueOutput.
                if (_dsapEntityValue == null) output += "null";
                else if (_dsapEntityValue.GetType() == typeof(TPM_DELEGATE_KEY_BLOB))
                {
                    output += Common.NEW_LINE;
                    output += ((TPM_DELEGATE_KEY_BLOB)_dsapEntityValue).ToString();
                }
                else if (_dsapEntityValue.GetType() == typeof(TPM_DELEGATE_OWNER_BLOB))
                {
                    output += Common.NEW_LINE;
                    output += ((TPM_DELEGATE_OWNER_BLOB)_dsapEntityValue).ToString();
                }
                else if (_dsapEntityValue.GetType() == typeof(UInt32))
                {
                    output += Common.ValueOutput((UInt32)_dsapEntityValue);
                }
                else
                {
                    output += "DSAP entityValue has invalid type";
                }
                output += Common.NEW_LINE;
                output = output + "Is Delegated: " + _isDelegated.ToString();
                output += Common.NEW_LINE;
            }
            return output;
        }


        public UInt32 AuthHandle
        {
            get { return _authHandle; }
            set { _authHandle = value; }
        }


        public TPM_NONCE AuthLastNonceEven
        {
            get { return _authLastNonceEven; }
            set { _authLastNonceEven = value; }
        }

        public TPM_NONCE NonceOdd
        {
            get { return _nonceOdd; }
            set { _nonceOdd = value; }
        }


        public UInt16 Type
        {
            get { return _type; }
            set { _type = value; }
        }


        public byte Active
        {
            get { return _active; }
            set { _active = value; }
        }

        /// <summary>
        /// Returns the stored array itself, so writing into the returned bytes changes this
        /// session's secret; the same holds for AuthData.
        /// </summary>
        public byte[] SharedSecret
        {
            get { return _sharedSecret; }
            set { _sharedSecret = value; }
        }


        public byte[] AuthData
        {
            get { return _authData; }
            set { _authData = value; }
        }


        /// <summary>
        /// Only For DSAP: 2 Byte Value ( e.g. TPM_ET_KEYHANDLE )
        /// </summary>
        public UInt16 EntityType
        {
            get { return _entityType; }
            set { _entityType = value; }
        }


        /// <summary>
        /// Only For DSAP: usually a 4 Byte Value ( e.g. password handle or keyhandle )
        /// </summary>
        public UInt32 EntityValue
        {
            get { return _entityValue; }
            set { _entityValue = value; }
        }


        /// <summary>
        /// Only For DSAP: usually a 4 Byte Value ( e.g. password handle or keyhandle )
        /// </summary>
        public UInt32 DSAPKeyHandle
        {
            // Starts at 0xFFFFFFFF in every constructor except the ten-argument one and the
            // copying one.
            get { return _keyHandle; }
            set { _keyHandle = value; }
        }


        /// <summary>
        /// Only For DSAP: Delegate Blob or KeyHandle ( e.g. password handle or keyhandle )
        /// </summary>
        public Object DSAPEntityValue
        {
            get { return _dsapEntityValue; }
            // Uses the same dispatch as the constructors: delegate blobs are stored as new
            // instances built from the value, so the caller's object is not aliased. The getter,
            // however, returns the stored object itself.
            set
            {
                if (value == null) _dsapEntityValue = value;
                else if (value.GetType() == typeof(TPM_DELEGATE_KEY_BLOB))
                    _dsapEntityValue = new TPM_DELEGATE_KEY_BLOB((TPM_DELEGATE_KEY_BLOB)value);
                else if (value.GetType() == typeof(TPM_DELEGATE_OWNER_BLOB))
                    _dsapEntityValue = new TPM_DELEGATE_OWNER_BLOB((TPM_DELEGATE_OWNER_BLOB)value);
                else if (value.GetType() == typeof(UInt32))
                    _dsapEntityValue = (UInt32)value;
                else _dsapEntityValue = value;
            }
        }

        /// <summary>
        /// Only For DSAP: the value of the DSAP entity in a buffer
        /// </summary>
        public byte[] DSAPEntityValueBuffer
        {
            get
            {
                // With no entity value this returns null rather than an empty buffer; otherwise
                // the stored object is handed to Pack.ToBuffer.
                if (_dsapEntityValue == null) return null;
                return Pack.ToBuffer(_dsapEntityValue);
            }
        }

        /// <summary>
        /// Returns in case of DSAP whether if the session is for a delegated authorization
        /// </summary>
        public bool IsDelegated
        {
            get { return _isDelegated; }
            set { _isDelegated = value; }
        }
        #endregion
    }
}
