/*
 * Groups the parts of one owner delegation: its public info, the encrypted and plain delegation
 * auth data, its row index in the TPM owner delegation table, the owner delegation blob, and a
 * flag for whether it is loaded. The value constructor shares the given references with the
 * caller. The copy constructor gives the new handle its own copy of each reference member, so
 * later changes to one handle do not reach the other. ToString prints every member in a fixed
 * order.
 */
using System;

using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmUtils.Session
{
    /// <summary>
    /// This structure hold all that relate to an owner deflegation
    /// </summary>
    [Serializable()]
    public class OwnerDelegationHandle
    {
        TPM_DELEGATE_PUBLIC _publicInfo;    // The public information about the delegation
        TPM_AUTHDATA _delAuthEnc;           // The encrypted delegation auth data
        TPM_AUTHDATA _delAuth;              // The Authentication data for the owner delegation
        uint _index;                        //The index of the deflegation in the owner delegation table at TPM
        TPM_DELEGATE_OWNER_BLOB _blob;      //An Owner delegatoin blob
        bool _isLoaded;                     // Indicates whether the delegation has been loaded to the TPM

        public OwnerDelegationHandle()
        {
            // An empty handle has every reference member null, index 0 and is not loaded.
            _publicInfo = null;
            _delAuthEnc = null;
            _delAuth = null;
            _index = 0;
            _blob = null;
            _isLoaded = false;
        }

        public OwnerDelegationHandle(TPM_DELEGATE_PUBLIC publicInfo, TPM_AUTHDATA delAuthEnc, TPM_AUTHDATA delAuth,
            uint index, TPM_DELEGATE_OWNER_BLOB blob, bool isLoaded)
        {
            // The references are stored as given, so the caller and this handle share the same
            // objects.
            _publicInfo = publicInfo;
            _delAuthEnc = delAuthEnc;
            _delAuth = delAuth;
            _index = index;
            _blob = blob;
            _isLoaded = isLoaded;
        }

        public OwnerDelegationHandle(OwnerDelegationHandle other)
        {
            // A null source leaves this handle at the C# field defaults: null references, index 0,
            // not loaded.
            if (other == null)
                return;

            // Each reference member is copied only when present; a null member stays null in the
            // copy.
            if (other._publicInfo == null)
                _publicInfo = null;
            else
                _publicInfo = new TPM_DELEGATE_PUBLIC(other._publicInfo);

            if (other._delAuthEnc == null)
                _delAuthEnc = null;
            else
                _delAuthEnc = new TPM_AUTHDATA(other._delAuthEnc.AuthData);

            if (other._delAuth == null)
                _delAuth = null;
            else
                _delAuth = new TPM_AUTHDATA(other._delAuth.AuthData);

            if (other._blob == null)
                _blob = null;
            else
                _blob = new TPM_DELEGATE_OWNER_BLOB(other._blob);

            // The index and the loaded flag are value types, so plain assignment already copies
            // them.
            _index = other._index;
            _isLoaded = other._isLoaded;
        }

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

        public uint Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public TPM_DELEGATE_OWNER_BLOB Blob
        {
            get { return _blob; }
            set { _blob = value; }
        }

        /// <summary>
        /// Exposes _isLoaded, which records whether the delegation has been loaded into the TPM.
        /// </summary>
        public bool IsBlobLoaded
        {
            get { return _isLoaded; }
            set { _isLoaded = value; }
        }

        public override string ToString()
        {
            String output = string.Empty;
            output += "Delegate Public Info: ";
            // Each reference member is printed through its own ToString, so this method expects
            // all four reference members to be set.
            output += _publicInfo.ToString();
            output += Common.NEW_LINE;
            output += "Encrypted Delegation Auth : ";
            output += _delAuthEnc.ToString();
            output += Common.NEW_LINE;
            output += "Non-Encrypted Delegation Auth : ";
            output += _delAuth.ToString();
            output += Common.NEW_LINE;
            output += "Index :";
            // The index is formatted through Common.ValueOutput, not printed raw.
            output += Common.ValueOutput(_index);
            output += Common.NEW_LINE;
            output += "Owner Delegation Blob :" ;
            output += Common.NEW_LINE;
            output += _blob.ToString();
            output += Common.NEW_LINE;
            output += "Is Blob Loaded :" ;
            output += _isLoaded.ToString();
            output += Common.NEW_LINE;

            return(output);
        }
    }// END OF CLASS
}
