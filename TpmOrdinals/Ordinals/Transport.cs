/*
 * Request and response layouts for opening a transport session, sending wrapped commands through
 * it, and closing it with a signed log. Each reply reports the TPM's locality and tick count.
 * ExecuteTransport's WrappedCmd holds a complete inner command, and WrappedRsp holds that
 * command's complete response. Establish and Execute use one session; the signed release uses two.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_EstablishTransportReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Key that decrypts Secret when the session is to encrypt; not hashed.
        /// </summary>
        public uint EncHandle;
        [Sha1]
        public TPM_TRANSPORT_PUBLIC TransPublic = new TPM_TRANSPORT_PUBLIC();
        [Sha1]
        public uint SecretSize;
        [Sha1]
        public byte[] Secret = new byte[0];

        public TPM_EstablishTransportReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_EstablishTransport; }
    }

    /// <summary>The transport HMAC digest is built by the caller (ordinal, size, digest of the wrapped command).</summary>
    public class TPM_ExecuteTransportReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint WrappedCmdSize;
        [Sha1]
        public byte[] WrappedCmd = new byte[0];

        public TPM_ExecuteTransportReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ExecuteTransport; }
    }

    /// <summary>Trailer1: key session (or the transport session when sent as AUTH1), Trailer2: transport session.</summary>
    public class TPM_ReleaseTransportSignedReq : TPM_ORD_REQ_AUTH2
    {
        public uint KeyHandle;
        /// <summary>
        /// Nonce from the caller that the TPM includes in the signed release data, so the signature
        /// cannot be replayed.
        /// </summary>
        [Sha1]
        public TPM_NONCE AntiReplay = new TPM_NONCE();

        public TPM_ReleaseTransportSignedReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseTransportSigned; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_EstablishTransportResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// Handle of the new transport session, used by later ExecuteTransport and release
        /// requests; not hashed.
        /// </summary>
        public uint TransHandle;
        [Sha1]
        public uint Locality;
        [Sha1]
        public TPM_CURRENT_TICKS CurrentTicks = new TPM_CURRENT_TICKS();
        [Sha1]
        public TPM_NONCE TransNonceEven = new TPM_NONCE();

        public TPM_EstablishTransportResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_EstablishTransport; }
    }

    public class TPM_ExecuteTransportResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// Tick count as a raw 64-bit value, whereas the other replies return a full
        /// TPM_CURRENT_TICKS structure.
        /// </summary>
        [Sha1]
        public ulong CurrentTicks;
        [Sha1]
        public uint Locality;
        [Sha1]
        public uint WrappedRspSize;
        [Sha1]
        public byte[] WrappedRsp = new byte[0];

        public TPM_ExecuteTransportResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ExecuteTransport; }
    }

    public class TPM_ReleaseTransportSignedResp : TPM_ORD_RESP_AUTH2
    {
        [Sha1]
        public uint Locality;
        [Sha1]
        public TPM_CURRENT_TICKS CurrentTicks = new TPM_CURRENT_TICKS();
        [Sha1]
        public uint SignSize;
        [Sha1]
        public byte[] Signature = new byte[0];

        public TPM_ReleaseTransportSignedResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReleaseTransportSigned; }
    }
}
