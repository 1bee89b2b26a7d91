/*
 * Registers a key the TPM has just loaded under its new handle, and marks whether any ancestor is
 * bound to PCR state. It also exposes the loaded-key map, the stored key list and several flags as
 * properties.
 */
using System.Collections.Generic;
using TPMConfig;
using TpmOrdinals;
using TpmOrdinals.DataStructure;

namespace TpmUtils
{
    public partial class TpmStorage : TpmUtils
    {
        #region Helper Methods

        /// <summary>
        /// parentKeyHandle must already be a key in _loadedKeys, or the indexer throws, and
        /// Dictionary.Add throws if keyHandle is already present.
        /// </summary>
        private void UpdateKeyStores(TPM_KEY_GEN key, uint keyHandle, uint parentKeyHandle)
        {
            var i = FindKeyIndex(key);
            if (i != -1)
            {
                TPMConfig.TpmStorage.KeyHandle kh = new TPMConfig.TpmStorage.KeyHandle(_keyList[i]);
                // The flag follows the parent chain: if the parent has PcrInfo, or its own parent
                // did, the new key is flagged too.
                if (_loadedKeys[parentKeyHandle].Key.PcrInfoSize != 0 || _loadedKeys[parentKeyHandle].ParentPcrStatus)
                    // Set parent has PcrInfo bit
                    kh.ParentPcrStatus = true;
                _loadedKeys.Add(keyHandle, kh);
            }
            else
            {
                _logger.LogMessage("Key not found", Utils.Message.Severity.Error);
            }

            // The counter rises even when the key is not found, so it counts load attempts rather
            // than entries added.
            _totalLoadedKey++;
            _logger.LogMessage(_totalLoadedKey + " keys were loaded by the iTPM so far");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Setting this replaces the dictionary that UpdateKeyStores writes into.
        /// </summary>
        public Dictionary<uint, TPMConfig.TpmStorage.KeyHandle> LoadedKeys
        {
            get { return _loadedKeys; }
            set { _loadedKeys = value; }
        }

        public List<TPMConfig.TpmStorage.KeyHandle> KeyList
        {
            get { return _keyList; }
            set { _keyList = value; }
        }

        public bool CreateSession
        {
            get { return _createSession; }
            set { _createSession = value; }
        }

        public bool WrongEncData
        {
            get { return _wrongEncData; }
        }

        public bool StartUp
        {
            get { return _startUp; }
            set { _startUp = value; }
        }
        #endregion
    }
}
