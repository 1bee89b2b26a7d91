using System;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmUtils.Session
{
    /// <summary>
    /// What the tester keeps of one transport session: the TPM's internal transport data, the
    /// caller's last odd nonce and the last input and output log entries.
    /// </summary>
    [Serializable()]
    public class TransportSessionHandle
    {
        private TPM_TRANSPORT_INTERNAL _transInternal;
        private TPM_TRANSPORT_LOG_OUT _transLogOut;
        private TPM_TRANSPORT_LOG_IN _transLogIn;
        private TPM_NONCE _transNonceOdd;
        private byte _transActive;

        public TransportSessionHandle()
        {
            _transInternal = new TPM_TRANSPORT_INTERNAL();
            _transNonceOdd = new TPM_NONCE();
            _transActive = 1;
        }

        public TransportSessionHandle(TPM_TRANSPORT_INTERNAL transInternal, TPM_TRANSPORT_LOG_OUT transLogOut, TPM_TRANSPORT_LOG_IN transLogIn)
        {
            _transInternal = transInternal;
            _transLogOut = transLogOut;
            _transLogIn = transLogIn;
            _transNonceOdd = new TPM_NONCE();
            _transActive = 1;
        }

        public TransportSessionHandle(TransportSessionHandle source)
        {
            _transInternal = source._transInternal;
            _transLogOut = source._transLogOut;
            _transLogIn = source._transLogIn;
            _transNonceOdd = new TPM_NONCE(source._transNonceOdd);
            _transActive = source._transActive;
        }

        public TPM_TRANSPORT_INTERNAL TransInternal
        {
            get { return _transInternal; }
            set { _transInternal = value; }
        }

        public TPM_TRANSPORT_LOG_OUT TransLogOut
        {
            get { return _transLogOut; }
            set { _transLogOut = value; }
        }

        public TPM_TRANSPORT_LOG_IN TransLogIn
        {
            get { return _transLogIn; }
            set { _transLogIn = value; }
        }

        public TPM_NONCE TransNonceOdd
        {
            get { return _transNonceOdd; }
            set { _transNonceOdd = value; }
        }

        public byte TransActive
        {
            get { return _transActive; }
            set { _transActive = value; }
        }

        public override string ToString()
        {
            return "Transport handle: " + Common.ValueOutput(_transInternal.TransHandle) + Common.NEW_LINE
                 + "Active: " + Common.TpmBoolOutput(_transActive) + Common.NEW_LINE
                 + "NonceOdd: " + _transNonceOdd.ToString() + Common.NEW_LINE;
        }
    }
}
