/*
 * Serves as an abstract base that gathers shared state for TPM operations. It holds static
 * singletons for the logger and configuration, fetched again by every constructor, along with
 * static slots for service objects and a static pair of mutually exclusive session flags. Each
 * instance also owns a status value and a random generator. Because the session flags are static,
 * the choice made through Osap or Oiap on one instance applies to all of them, and each new
 * construction resets it to Oiap. Auth-data byte arrays are rebuilt from fixed strings on every
 * access.
 */
using System;
using System.Text;
using TpmOrdinals.DataEnum.TPM_CONSTANT;
using TpmOrdinals.DataEnum.TPM_ENT;
using TpmOrdinals.DataEnum.TPM_KEY;
using TpmOrdinals.DataEnum.TPM_TAG;
using Utils;
using TpmOrdinals.DataEnum;
using TpmCommands;

namespace TpmUtils
{
    public abstract class TpmUtils{                

        /// <summary>
        /// Exposed through Status, but nothing here assigns it, so it stays 0 unless a derived
        /// class sets it.
        /// </summary>
        protected        uint                   _status;
        protected        System.Random          _rng;                        
        protected static Logger                 _logger;
        /// <summary>
        /// These service fields are static and are not assigned here, so they are shared across
        /// every instance and derived class. Migration and storage both use the TpmStorage type.
        /// </summary>
        protected static TpmAdmin               _tpmAdmin;
        protected static TpmCrypto              _tpmCrypto;
        protected static TpmReporting           _tpmReporting;
        protected static TpmSession             _tpmSession;
        protected static TpmStorage             _tpmStorage;
        protected static TpmStorage             _tpmMigration;
        protected static TpmCapability          _tpmCapability;
        protected static TPMConfig.TpmConfig    _tpmConfig;
        /// <summary>
        /// Kept as the opposite of _oiap by both property setters and by the constructor.
        /// </summary>
        private   static bool                   _osap;
        private   static bool                   _oiap; 
        public const     uint                   TPM_SUCCESS = 0x00;
        public const     uint                   TPM_FAIL = 0x09;
        public const     uint                   _KH_SRK = 0x40000000;
        public const     ushort                 _ET_KEYHANDLE = 0x0001, _ET_OWNER = 0x0002, _ET_SRK = 0x0004, _ET_NV = 0x000B;

        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian, so "operator" becomes 16 bytes with a zero
        /// byte after each character. Each access returns a new array, so a caller can change it
        /// without affecting later reads.
        /// </summary>
        public static byte[] OPERATOR_AUTHDATA {
            get { return System.Text.Encoding.Unicode.GetBytes("operator"); }
        }
        public static byte[] OWNER_AUTHDATA {
            get { return System.Text.Encoding.Unicode.GetBytes("owner"); }
        }
        public static byte[] SRK_AUTHDATA {
            get { return System.Text.Encoding.Unicode.GetBytes("srk"); }
        }
        public static byte[] EK_RESET_NONCE {
            get { return System.Text.Encoding.Unicode.GetBytes("ek"); }
        }
      

        /// <summary>
        /// Reassigns the shared statics, so constructing any instance switches every instance back
        /// to Oiap.
        /// </summary>
        public TpmUtils() {                                   
            _logger             = Logger.GetInstance();
            _tpmConfig          = TPMConfig.TpmConfig.GetInstance();
            _rng                = new Random();
            _osap               = false;
            _oiap               = true;            
        }
        public uint Status {
            get { return _status; }
        }
        public Random Rng {
            get { return _rng; }
        }
        public bool Osap {
            get {
                return _osap;
            }
            // Keeps the flags complementary: setting Osap to true makes Oiap false, and setting it
            // to false makes Oiap true.
            set {
                _osap = value; 
                if (_osap) {
                    _oiap = false;
                } else {
                    _oiap = true;
                }
            }
        }
        public bool Oiap {
            get {
                return _oiap; 
            }
            // Mirrors the Osap setter, so exactly one of the two flags is true after either setter
            // runs.
            set {
                _oiap = value; 
                if (_oiap) {
                    _osap = false;
                } else {
                    _osap = true;
                }
            }
        }
    }
}
