/*
 * Declares the three fixed 20-byte wire values: nonce, authorization data and digest. Each array
 * carries Size(20), so it packs as exactly 20 bytes with no length prefix, and ToString shows the
 * bytes in hex.
 */
namespace TpmOrdinals.DataStructure
{
    public class TPM_NONCE
    {
        [Size(20)]
        public byte[] Nonce = new byte[20];

        public TPM_NONCE() { }

        public TPM_NONCE(TPM_NONCE other)
        {
            // The copy gets its own array, so changing one nonce's bytes never shows in the other.
            Nonce = (byte[])other.Nonce.Clone();
        }

        public override string ToString() { return Utils.HexEncoding.ToString(Nonce); }
    }

    public class TPM_AUTHDATA
    {
        [Size(20)]
        public byte[] AuthData = new byte[20];

        public TPM_AUTHDATA() { }

        public TPM_AUTHDATA(byte[] authData)
        {
            // The given array is stored as is rather than copied, so later changes to the caller's
            // array show here too.
            AuthData = authData;
        }

        public override string ToString() { return Utils.HexEncoding.ToString(AuthData); }
    }

    public class TPM_DIGEST
    {
        [Size(20)]
        public byte[] Digest = new byte[20];

        public TPM_DIGEST() { }

        public TPM_DIGEST(byte[] digest)
        {
            Digest = digest;
        }

        public override string ToString() { return Utils.HexEncoding.ToString(Digest); }
    }
}
