using System;

namespace TpmOrdinals
{
    /// <summary>The field enters the parameter digest (1S, 2S, ... of the TPM 1.2 command descriptions).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class Sha1Attribute : Attribute { }

    /// <summary>The field enters the HMAC of the first authorization session.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class HmacAttribute1 : Attribute { }

    /// <summary>The field enters the HMAC of the second authorization session.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class HmacAttribute2 : Attribute { }

    /// <summary>The field is kept for digests and HMACs but never travels on the wire.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NotPackedAttribute : Attribute { }

    /// <summary>
    /// Wire length of an array or nested structure: a fixed byte count, or the name of an earlier
    /// field holding the byte count (element count for arrays of numbers or structures).
    /// Without it, an array takes its length from the integer field just before it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SizeAttribute : Attribute
    {
        public readonly int Fixed = -1;
        public readonly string Field;

        public SizeAttribute(int size) { Fixed = size; }
        public SizeAttribute(string field) { Field = field; }
    }
}
