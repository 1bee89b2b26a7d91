using System.Security.Cryptography;

using Utils;
using TpmOrdinals.DataType;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Tddl;
using TpmOrdinals.Utils;

namespace TpmUtils
{
    // This class is resonsible for all tests that involves with the TPM capabilities
    public class TpmCapability : TpmUtils
    {
        // Member
        uint _pcrNum;
        uint _vendorID;
        uint _minCounterIncTime;
        uint _maxNv;
        uint _maxSess;
        uint _maxAuthsess;
        uint _maxTransess;
        uint _maxCounters;
        uint _maxKeys;
        uint _maxContextValue;
        uint _startupEffect;
        uint _maxDAAsess;
        bool _DAAInterupt;
        bool _aesOsapSupport;       // is AES OSAP encryption supported or not
        bool _aesTransportSupport;  // is AES Transport encryption supported or not
        uint _maxConcurrentContexts;// The maxmimum number of loadable contexts available at once
        uint _maxFamilyRows;        // The maximum number of rows in the family table
        uint _maxDelegateRows;      // The maximum number of delegation table rows in each family
        uint _maxBufferSize;        // This parameter is the maximum number of bytes supported 
        // by the TPM_THE_PARMS command
        uint[] _tisTimeOuts;        // Holds current TIS timeouts
        uint[] _commandDuration;    // Holds current commands durations

        // Constructor
        private TpmCapability()
        {
            // An exception from any read before the try block escapes the constructor, and no
            // instance is kept.
            _pcrNum = _tpmAdmin.GetNumberOfPCR; //Get the number of PCR in the TPM
            _vendorID = _tpmAdmin.GetVendorID;  //Get the vendor ID in the TPM
            _maxNv = _tpmAdmin.GetMaxNVSpace;    // Get the maximum NV space
            _maxSess = _tpmAdmin.GetMaxSessions; // Get the maximum sessions
            _minCounterIncTime = _tpmAdmin.GetMinCounter;   // Gets the minimal time (in sec) for 
            // the counter increment
            _maxAuthsess = _tpmAdmin.GetMaxAuthSessions; // Gets the maximum number of auth session
            _maxTransess = _tpmAdmin.GetMaxLoadedTransportSessions; // Get the maximum number of 
            // loaded transport sessions
            _maxCounters = _tpmAdmin.GetMaxCounters; // Get the maximum number of Counters 
            _maxKeys = _tpmAdmin.GetMaxKeys;    // Get the maximum number of Keys
            _maxContextValue = _tpmAdmin.GetMaxSavedContextValue;
            //Get the maximum number when saving something out of the TPM
            _startupEffect = _tpmAdmin.GetStartUpEffects;   // Get the start up effect array values
            _maxDAAsess = _tpmAdmin.GetMaxLoadedDAA;    // Get the maximum number of DAA sessions
            _DAAInterupt = _tpmAdmin.GetDAAInterrupt;    // Get the DAA inturrept value
            _aesOsapSupport = _tpmAdmin.CheckOsapEncryptionAlgorithmSupport(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_AES128);
            // Check if OSAP session is supported
            _aesTransportSupport = _tpmAdmin.CheckTransportEncryptionAlgorithmSupport(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_AES128);
            // Check if transport session is supported
            _maxConcurrentContexts = _tpmAdmin.GetAvailabeContext;  // The max context saved concurrently

            // These later reads are allowed to fail; the ones that fail keep their defaults, zero
            // for the numbers and null for the timeout and duration arrays.
            try
            {
                // The reads run in order, so a failure skips every read after it, not only the one
                // that failed.
                _maxFamilyRows = _tpmAdmin.GetMaxFamilyRows;    // Gets the maximum number of rows
                // in the family table
                _maxDelegateRows = _tpmAdmin.GetMaxDelegateRows;    // The maximum number of 
                // delegation table rows in each family
                _maxBufferSize = _tpmAdmin.GetMaxInputBuffer;   // This parameter is the maximum 
                // number of bytes supported by the TPM_THE_PARMS command
                _tisTimeOuts = _tpmAdmin.GetTISTimeOut;  // Holds current TIS timeouts
                _commandDuration = _tpmAdmin.GetDuration;   // Holds current commands durations
            }
            catch
            {
                // The failure is only logged as a warning; callers must treat zero or null in
                // these properties as unknown.
                _logger.LogMessage("Failed to read some capabilities", Message.Severity.Warning);
            }
        } // END TpmCapability()

        //Get singleton instance
        public static TpmCapability GetInstance()
        {
            // Not thread-safe: concurrent first calls can build the instance twice and query the
            // chip twice.
            if (null == _tpmCapability)
                _tpmCapability = new TpmCapability();
            return _tpmCapability;
        } // END GetInstance

        //////////////////////////////////////////////////////////
        // Properties
        //////////////////////////////////////////////////////////
        public uint StartupEffect
        {
            get { return this._startupEffect; }
        }

        public uint PCRNum
        {
            get { return this._pcrNum; }
        }

        public uint VendorID
        {
            get { return this._vendorID; }
        }

        public uint MinCounterIncTime
        {
            get { return this._minCounterIncTime; }
        }

        public uint MaxSess
        {
            get { return this._maxSess; }
        }

        public uint MaxNv
        {
            get { return this._maxNv; }
        }


        public uint MaxAuthsess
        {
            get { return this._maxAuthsess; }
        }

        public uint MaxTransess
        {
            get { return this._maxTransess; }
        }

        public uint MaxCounters
        {
            get { return this._maxCounters; }
        }

        public uint MaxKeys
        {
            get { return this._maxKeys; }
        }

        public uint MaxDAAsess
        {
            get { return this._maxDAAsess; }
        }

        public bool DAAInterrupt
        {
            get { return this._DAAInterupt; }
        }

        public uint MaxBufferSize
        {
            get { return this._maxBufferSize; }
        }

        public bool AesTransportSupport
        {
            get { return this._aesTransportSupport; }
        }

        public bool AesOsapSupport
        {
            get { return this._aesOsapSupport; }
        }

        public uint MaxConcurrentContexts
        {
            get { return this._maxConcurrentContexts; }
        }

        public uint MaxFamilyRows
        {
            get { return this._maxFamilyRows; }
        }

        public uint MaxDelegateRows
        {
            get { return this._maxDelegateRows; }
        }

        /// <summary>
        /// Returns the cached array itself, so a caller that changes its elements changes what
        /// everyone else sees; it is null when the capability read failed.
        /// </summary>
        public uint[] TisTimeOuts
        {
            get { return this._tisTimeOuts; }
        }

        public uint[] CommandDuration
        {
            get { return this._commandDuration; }
        }
    } // END OF CLASS
}
