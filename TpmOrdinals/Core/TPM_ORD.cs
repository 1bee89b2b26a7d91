/*
 * Declares the pieces every TPM command and response is built from: a shared tag-and-size header,
 * the ordinal or return code, and trailers for one or two authorization sessions. Each request
 * constructor sets the tag after its base class has set one, so the most derived class decides it;
 * a TPM_ORD_REQ_AUTH2 ends up with the AUTH2 tag. Field attributes mark what enters the parameter
 * digest (Sha1) and each session's HMAC. NotPacked fields such as the previous even nonce are kept
 * only for those computations and are never sent. ToString walks the fields in the order Pack
 * gives them.
 */
using System;
using System.Text;
using System.Reflection;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals
{
    /// <summary>Tag and size that open every TPM command and response.</summary>
    public class TPM_HEADER
    {
        public ushort Tag;
        public uint Size;

        public TPM_HEADER() { }

        public TPM_HEADER(ushort tag, uint size)
        {
            Tag = tag;
            Size = size;
        }
    }

    /// <summary>Base of every ordinal request and response.</summary>
    public abstract partial class TPM_ORD
    {
        /// <summary>
        /// Tag and Size live in this header object, and the properties below only forward to it.
        /// </summary>
        protected TPM_HEADER _header = new TPM_HEADER();

        public ushort Tag { get { return _header.Tag; } set { _header.Tag = value; } }
        public uint Size { get { return _header.Size; } set { _header.Size = value; } }

        /// <summary>Lists the fields in wire order, one per line.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Tag: " + Common.TpmTagOutput(Tag) + Common.NEW_LINE);
            sb.Append("Size: " + Size + Common.NEW_LINE);
            foreach (FieldInfo fi in Pack.GetSortedFields(GetType()))
            {
                // The header is skipped here because its tag and size were already printed as the
                // first two lines.
                if (fi.FieldType == typeof(TPM_HEADER)) continue;
                object v = fi.GetValue(this);
                // Byte arrays print as hex, uint values through ValueOutput, and anything else,
                // nested structures included, through its own ToString.
                string text = v is byte[] ? HexEncoding.ToString((byte[])v) : v is uint ? Common.ValueOutput((uint)v) : Convert.ToString(v);
                sb.Append(fi.Name + ": " + text + Common.NEW_LINE);
            }
            return sb.ToString();
        }
    }

    public class TPM_ORD_GEN_REQ : TPM_ORD
    {
        /// <summary>
        /// The ordinal is the first input (1S) of the request's parameter digest.
        /// </summary>
        [Sha1]
        public uint Ordinal;

        public TPM_ORD_GEN_REQ()
        {
            Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
        }
    }

    public class TPM_ORD_GEN_RESP : TPM_ORD
    {
        [Sha1]
        public uint ReturnCode;
        /// <summary>
        /// The response carries no ordinal on the wire, but the response digest needs it, so it is
        /// kept here unpacked.
        /// </summary>
        [Sha1, NotPacked]
        public uint Ordinal;
    }

    /// <summary>Request authorised by one session: the session data follow the parameters.</summary>
    public class TPM_TRAILER_REQ_AUTH1
    {
        public uint AuthHandle;
        /// <summary>
        /// This even nonce comes from the previous response of the same session. It enters the HMAC
        /// but is not sent.
        /// </summary>
        [NotPacked, HmacAttribute1]
        public TPM_NONCE AuthLastNonceEven = new TPM_NONCE();
        [HmacAttribute1]
        public TPM_NONCE NonceOdd = new TPM_NONCE();
        [HmacAttribute1]
        public byte ContinueAuthSession;
        /// <summary>
        /// This is the HMAC result for the session, sent as the last field of the trailer.
        /// </summary>
        public TPM_AUTHDATA OwnerAuth = new TPM_AUTHDATA();

        public TPM_TRAILER_REQ_AUTH1() { }

        public TPM_TRAILER_REQ_AUTH1(TPM_TRAILER_REQ_AUTH1 other)
        {
            AuthHandle = other.AuthHandle;
            AuthLastNonceEven = new TPM_NONCE(other.AuthLastNonceEven);
            NonceOdd = new TPM_NONCE(other.NonceOdd);
            ContinueAuthSession = other.ContinueAuthSession;
            // Every nested object is copied, so the copy and the original share no arrays.
            OwnerAuth = new TPM_AUTHDATA((byte[])other.OwnerAuth.AuthData.Clone());
        }
    }

    public class TPM_TRAILER_RESP_AUTH1
    {
        [HmacAttribute1]
        public TPM_NONCE NonceEven = new TPM_NONCE();
        /// <summary>
        /// This is the odd nonce sent with the request. It is needed to check the response HMAC but
        /// is not part of the response bytes.
        /// </summary>
        [NotPacked, HmacAttribute1]
        public TPM_NONCE NonceOdd = new TPM_NONCE();
        [HmacAttribute1]
        public byte ContinueAuthSession;
        public TPM_AUTHDATA ResAuth = new TPM_AUTHDATA();
    }

    public class TPM_TRAILER_REQ_AUTH2
    {
        public uint EntityAuthHandle;
        [NotPacked, HmacAttribute2]
        public TPM_NONCE EntitylastNonceEven = new TPM_NONCE();
        [HmacAttribute2]
        public TPM_NONCE EntitynonceOdd = new TPM_NONCE();
        [HmacAttribute2]
        public byte ContinueEntitySession;
        public TPM_AUTHDATA EntityAuth = new TPM_AUTHDATA();
    }

    public class TPM_TRAILER_RESP_AUTH2
    {
        [HmacAttribute2]
        public TPM_NONCE EntityNonceEven = new TPM_NONCE();
        [NotPacked, HmacAttribute2]
        public TPM_NONCE EntityNonceOdd = new TPM_NONCE();
        [HmacAttribute2]
        public byte ContinueEntitySession;
        public TPM_AUTHDATA EntityAuth = new TPM_AUTHDATA();
    }
}

namespace TpmOrdinals.Utils
{
    /// <summary>Request sent without authorization.</summary>
    public class TPM_ORD_REQ : TPM_ORD_GEN_REQ { }

    public class TPM_ORD_RESP : TPM_ORD_GEN_RESP { }

    public class TPM_ORD_REQ_AUTH1 : TPM_ORD_GEN_REQ
    {
        public TPM_TRAILER_REQ_AUTH1 Trailer1 = new TPM_TRAILER_REQ_AUTH1();

        public TPM_ORD_REQ_AUTH1()
        {
            // The AUTH1 tag replaces the plain command tag set by the base constructor.
            Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND;
        }
    }

    public class TPM_ORD_REQ_AUTH2 : TPM_ORD_REQ_AUTH1
    {
        public TPM_TRAILER_REQ_AUTH2 Trailer2 = new TPM_TRAILER_REQ_AUTH2();

        public TPM_ORD_REQ_AUTH2()
        {
            // This runs after the AUTH1 constructor, so the AUTH2 tag is the one that stays.
            Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_AUTH2_COMMAND;
        }
    }

    public class TPM_ORD_RESP_AUTH1 : TPM_ORD_GEN_RESP
    {
        public TPM_TRAILER_RESP_AUTH1 Trailer1 = new TPM_TRAILER_RESP_AUTH1();
    }

    /// <summary>
    /// The second trailer follows the first, matching the order of the sessions on the wire.
    /// </summary>
    public class TPM_ORD_RESP_AUTH2 : TPM_ORD_RESP_AUTH1
    {
        public TPM_TRAILER_RESP_AUTH2 Trailer2 = new TPM_TRAILER_RESP_AUTH2();
    }
}
