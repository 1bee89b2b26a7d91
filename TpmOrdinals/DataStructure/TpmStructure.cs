/*
 * Renders any TpmStructure-derived object as text, one "name: value" line per field in the order
 * Pack.GetSortedFields yields, with Text formatting each value and recursing into nested
 * structures and arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TpmOrdinals.Utils;

namespace TpmOrdinals.DataStructure
{
    /// <summary>Base of the TPM 1.2 structures: ToString lists the wire fields, one per line.</summary>
    public abstract class TpmStructure
    {
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // TrimStart drops leading underscores, so the protected field _head prints as "head".
            foreach (FieldInfo fi in Pack.GetSortedFields(GetType()))
                sb.Append(fi.Name.TrimStart('_') + ": " + Text(fi.GetValue(this)) + Common.NEW_LINE);
            return sb.ToString();
        }

        /// <summary>Same type, same wire bytes.</summary>
        protected bool SameWire(object obj) { return obj != null && obj.GetType() == GetType() && Pack.ToBuffer(obj).SequenceEqual(Pack.ToBuffer(this)); }

        private static string Text(object v)
        {
            if (v == null) return "null";
            // byte[] is tested before Array so byte arrays print as one hex string rather than a
            // bracketed list of numbers.
            if (v is byte[]) return HexEncoding.ToString((byte[])v);
            // A nested structure prints on the following lines, indented two more spaces for each
            // level of nesting.
            if (v is TpmStructure) return Common.NEW_LINE + "  " + v.ToString().TrimEnd().Replace(Common.NEW_LINE, Common.NEW_LINE + "  ");
            Array array = v as Array;
            if (array != null)
            {
                List<string> items = new List<string>();
                foreach (object item in array) items.Add(Text(item));
                return "[" + string.Join(", ", items) + "]";
            }
            // Enums and numbers show hex, then decimal: a ushort 30 gives "0x1E (30)".
            if (v.GetType().IsPrimitive || v.GetType().IsEnum) return string.Format("0x{0:X} ({1})", v, Convert.ToUInt64(v));
            return v.ToString();
        }
    }
}
