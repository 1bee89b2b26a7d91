/*
 * Holds what the caller keeps for one transport session: the TPM's internal transport data, the
 * last log entries, the caller's odd nonce and an active flag. The copy constructor takes the
 * source's internal data and log objects as they are. It passes the source nonce to the TPM_NONCE
 * constructor and keeps the source's active flag. ToString prints the handle, the flag and the
 * nonce.
 */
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
        /// <summary>
        /// The log entries start as null, and the session starts active.
        /// </summary>
        public TransportSessionHandle() : this(new TPM_TRANSPORT_INTERNAL(), null, null) { }

        public TransportSessionHandle(TPM_TRANSPORT_INTERNAL transInternal, TPM_TRANSPORT_LOG_OUT transLogOut, TPM_TRANSPORT_LOG_IN transLogIn)
        {
            TransInternal = transInternal;
            TransLogOut = transLogOut;
            TransLogIn = transLogIn;
            TransNonceOdd = new TPM_NONCE();
            // 1 is TRUE for TpmBoolOutput; any other non-zero value prints as INVALID.
            TransActive = 1;
        }

        public TransportSessionHandle(TransportSessionHandle source) : this(source.TransInternal, source.TransLogOut, source.TransLogIn)
        {
            TransNonceOdd = new TPM_NONCE(source.TransNonceOdd);
            TransActive = source.TransActive;
        }

        public TPM_TRANSPORT_INTERNAL TransInternal { get; set; }
        public TPM_TRANSPORT_LOG_OUT TransLogOut { get; set; }
        public TPM_TRANSPORT_LOG_IN TransLogIn { get; set; }
        public TPM_NONCE TransNonceOdd { get; set; }
        public byte TransActive { get; set; }

        public override string ToString()
        {
            return "Transport handle: " + Common.ValueOutput(TransInternal.TransHandle) + Common.NEW_LINE
                 + "Active: " + Common.TpmBoolOutput(TransActive) + Common.NEW_LINE
                 + "NonceOdd: " + TransNonceOdd.ToString() + Common.NEW_LINE;
        }
    }
}
