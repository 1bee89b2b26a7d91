/*
 * Converts objects to and from TPM 1.2 byte streams by reflection, walking fields in the order
 * GetSortedFields gives. Numbers are big-endian, byte arrays are copied raw, other arrays go
 * element by element and nested objects recursively. A command or response object's tag decides
 * how many session-trailer fields take part, so one class packs with zero, one or two trailers.
 * ToObject checks the header itself, then Read and ReadValue fill the rest, taking lengths from
 * SizeAttribute, a preceding numeric field or the space left before the trailers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;

namespace TpmOrdinals.Utils
{
    /// <summary>
    /// TPM 1.2 marshalling: the fields of a request, response or structure in declaration order
    /// (base class first, session trailers last), big-endian.
    /// </summary>
    public static class Pack
    {
        /// <summary>
        /// Instance fields of any visibility; static fields are never packed or read.
        /// </summary>
        private const BindingFlags FIELDS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Tag (2 bytes), size (4) and ordinal or return code (4).
        /// </summary>
        private const int HEADER_SIZE = 10;

        /// <summary>Puts fields into wire order: base class first, declaration order, trailers last.</summary>
        public static void SortFieldInfo(FieldInfo[] fields)
        {
            // Sort keys in priority order: non-trailers before trailers, then fields of classes
            // nearer the root of the hierarchy first, then metadata token, which orders fields
            // within one class. So inherited header fields lead, and Trailer1 and Trailer2 close
            // the layout.
            Array.Sort(fields, (a, b) =>
            {
                int c = IsTrailer(a).CompareTo(IsTrailer(b));
                if (c == 0) c = Depth(a.DeclaringType).CompareTo(Depth(b.DeclaringType));
                return c != 0 ? c : a.MetadataToken.CompareTo(b.MetadataToken);
            });
        }

        public static FieldInfo[] GetSortedFields(Type type)
        {
            FieldInfo[] fields = type.GetFields(FIELDS);
            SortFieldInfo(fields);
            return fields;
        }

        /// <summary>
        /// A field counts as a trailer when its type's name contains TRAILER; the tag decides how
        /// many of these are used.
        /// </summary>
        private static bool IsTrailer(FieldInfo fi) { return fi.FieldType.Name.Contains("TRAILER"); }

        private static int Depth(Type t)
        {
            int depth = 0;
            // Counts base classes up to object, so object has depth 0 and a class deriving
            // directly from it has depth 1.
            for (; t.BaseType != null; t = t.BaseType) depth++;
            return depth;
        }

        /// <summary>Number of session trailers the tag announces (0, 1 or 2).</summary>
        private static int Trailers(ushort tag)
        {
            // Request tags 0xC1 to 0xC3 and response tags 0xC4 to 0xC6 map to 0, 1 and 2 trailers,
            // e.g. 0xC5 gives 1. Any other tag gives 0.
            if (tag >= 0xC1 && tag <= 0xC3) return tag - 0xC1;
            if (tag >= 0xC4 && tag <= 0xC6) return tag - 0xC4;
            return 0;
        }

        private static bool Packed(FieldInfo fi)
        {
            // Fields marked NotPacked are skipped both by Write and by Read.
            return !fi.IsDefined(typeof(NotPackedAttribute), false);
        }

        public static byte[] ToBuffer(object obj)
        {
            // With setSize on, packing a command also updates its Size property.
            return ToBuffer(obj, true);
        }

        /// <summary>Packs obj; for an ordinal with setSize, the header's size is set to the packed length.</summary>
        public static byte[] ToBuffer(object obj, bool setSize)
        {
            // Null packs to null, which Size reports as 0.
            if (obj == null) return null;
            MemoryStream ms = new MemoryStream();
            Write(ms, obj);
            byte[] buffer = ms.ToArray();
            TPM_ORD ord = obj as TPM_ORD;
            if (ord != null && setSize)
            {
                // Size follows the 2-byte tag, so bytes 2 to 5 get the total length big-endian; a
                // 14-byte command gets 00 00 00 0E. ord.Size is set too, so the object matches
                // what was written.
                ord.Size = (uint)buffer.Length;
                Array.Copy(ToBuffer(ord.Size), 0, buffer, 2, 4);
            }
            return buffer;
        }

        public static uint Size(object obj)
        {
            // setSize false leaves the object's Size untouched, so measuring an object does not
            // change it.
            byte[] buffer = ToBuffer(obj, false);
            return buffer == null ? 0 : (uint)buffer.Length;
        }

        private static void Write(MemoryStream ms, object obj)
        {
            if (obj == null) return;
            Type t = obj.GetType();
            // Enums are written at the width of their underlying type.
            if (t.IsEnum) t = Enum.GetUnderlyingType(t);
            byte[] raw = obj as byte[];
            // A byte[] is copied as is, with no length prefix; any length must be a separate
            // field.
            if (raw != null) { ms.Write(raw, 0, raw.Length); return; }
            if (t.IsPrimitive) { WriteNumber(ms, obj, t); return; }
            Array array = obj as Array;
            if (array != null)
            {
                // Other arrays are also written without a count, element by element.
                foreach (object item in array) Write(ms, item);
                return;
            }
            // Objects that are not commands allow up to two trailer fields, i.e. all of them.
            int trailers = obj is TPM_ORD ? Trailers(((TPM_ORD)obj).Tag) : 2;
            foreach (FieldInfo fi in GetSortedFields(obj.GetType()))
            {
                if (!Packed(fi)) continue;
                // The post-decrement lets the first N trailer fields through and skips the rest.
                // With tag 0xC2 (N = 1), Trailer1 is written and Trailer2 is not.
                if (IsTrailer(fi) && trailers-- <= 0) continue;
                Write(ms, fi.GetValue(obj));
            }
        }

        private static void WriteNumber(MemoryStream ms, object value, Type t)
        {
            // Signed values go through Int64 so that the cast keeps two's complement, and the loop
            // writes the low size bytes, most significant first. Example: short -2 becomes
            // 0xFFFFFFFFFFFFFFFE with size 2 and is written as FF FE.
            ulong v = t == typeof(bool) ? ((bool)value ? 1UL : 0UL) : IsSigned(t) ? (ulong)Convert.ToInt64(value) : Convert.ToUInt64(value);
            // bool is one byte on the wire; Marshal.SizeOf would give 4.
            int size = t == typeof(bool) ? 1 : System.Runtime.InteropServices.Marshal.SizeOf(t);
            for (int i = size - 1; i >= 0; i--) ms.WriteByte((byte)(v >> (8 * i)));
        }

        private static bool IsSigned(Type t)
        {
            return t == typeof(sbyte) || t == typeof(short) || t == typeof(int) || t == typeof(long);
        }

        /// <summary>Fills obj from buffer. Returns 0, or 1 when the buffer cannot rebuild the object.</summary>
        public static uint ToObject(byte[] buffer, object obj)
        {
            // The result 1 covers every failure alike.
            if (buffer == null || obj == null) return 1;
            try
            {
                int offset = 0;
                TPM_ORD ord = obj as TPM_ORD;
                int end = buffer.Length;
                if (ord != null)
                {
                    if (buffer.Length < HEADER_SIZE) return 1;
                    // The header is read here, so Read skips the header fields.
                    ord.Tag = (ushort)ReadNumber(buffer, ref offset, 2, end);
                    ord.Size = (uint)ReadNumber(buffer, ref offset, 4, end);
                    // The declared size must equal the buffer length, so a truncated or over-long
                    // buffer is rejected before any field is read.
                    if (ord.Size != buffer.Length) return 1;
                    TPM_ORD_GEN_RESP resp = obj as TPM_ORD_GEN_RESP;
                    if (resp != null)
                    {
                        resp.ReturnCode = (uint)ReadNumber(buffer, ref offset, 4, end);
                        // An error response is accepted only when the return code ends the buffer;
                        // none of the object's other fields are filled.
                        if (resp.ReturnCode != 0) return offset == end ? 0u : 1u;
                    }
                }
                Read(buffer, ref offset, end, obj);
                // Bytes left unread also count as failure.
                return offset == end ? 0u : 1u;
            }
            catch (Exception)
            {
                // Reads past the end throw, and reflection or conversion errors end here too.
                return 1;
            }
        }

        private static void Read(byte[] buffer, ref int offset, int end, object obj)
        {
            TPM_ORD ord = obj as TPM_ORD;
            // The trailer count is derived exactly as in Write.
            int trailers = ord != null ? Trailers(ord.Tag) : 2;
            FieldInfo[] fields = GetSortedFields(obj.GetType());
            // Size taken by the trailers that close the buffer, so a trailing open-ended field stops before them.
            int trailerSize = 0;
            for (int i = 0, n = trailers; i < fields.Length; i++)
            {
                // Only the first N trailer fields count, each at the packed length of a default
                // instance of its type.
                if (IsTrailer(fields[i]) && n-- > 0) trailerSize += (int)Size(Activator.CreateInstance(fields[i].FieldType));
            }
            FieldInfo previous = null;
            foreach (FieldInfo fi in fields)
            {
                if (!Packed(fi)) continue;
                // Header and return code are read by ToObject.
                if (fi.FieldType == typeof(TPM_HEADER) || fi.DeclaringType == typeof(TPM_ORD_GEN_RESP)) continue;
                // Trailers past the count stay unread, matching Write.
                if (IsTrailer(fi) && trailers-- <= 0) continue;
                // Trailers may read up to the real end, while every other field stops at end minus
                // trailerSize.
                fi.SetValue(obj, ReadValue(buffer, ref offset, IsTrailer(fi) ? end : end - trailerSize, fi, obj, previous));
                // previous is the last field actually read, so ReadValue can take a count from it.
                previous = fi;
            }
        }

        private static object ReadValue(byte[] buffer, ref int offset, int end, FieldInfo fi, object owner, FieldInfo previous)
        {
            Type t = fi.FieldType;
            SizeAttribute size = (SizeAttribute)Attribute.GetCustomAttribute(fi, typeof(SizeAttribute));
            int length = -1;
            // Fixed gives a constant length. Otherwise Field names another field of the owner
            // whose current value is the length, so that field must be read earlier in wire order.
            if (size != null) length = size.Fixed >= 0 ? size.Fixed : Convert.ToInt32(owner.GetType().GetField(size.Field, FIELDS).GetValue(owner));
            else if (t.IsArray && previous != null && IsNumber(previous.FieldType)) length = Convert.ToInt32(previous.GetValue(owner));

            if (t == typeof(byte[]))
            {
                // With no known length, the bytes run to the end of the window.
                if (length < 0) length = end - offset;
                // A sized byte field declared without a default is absent (null) when its length is 0.
                if (length == 0 && size != null && fi.GetValue(owner) == null) return null;
                // Checked against the window end, so an open-ended field never reaches into the
                // trailers.
                if (offset + length > end) throw new ArgumentException("buffer too short");
                byte[] data = new byte[length];
                Array.Copy(buffer, offset, data, 0, length);
                offset += length;
                return data;
            }
            if (t.IsArray)
            {
                Type element = t.GetElementType();
                List<object> items = new List<object>();
                // No count on the wire: the elements fill the rest of the window.
                while (length < 0 ? offset < end : items.Count < length) items.Add(ReadElement(buffer, ref offset, end, element));
                Array array = Array.CreateInstance(element, items.Count);
                // Items are collected as objects, so they are copied into an array of the real
                // element type.
                Array.Copy(items.ToArray(), array, items.Count);
                return array;
            }
            if (IsNumber(t)) return ReadElement(buffer, ref offset, end, t);
            if (size != null)
            {
                // A structure whose byte length stands in another field: absent when that length is 0.
                if (length == 0) return null;
                // The window starts here and spans the length taken from the size field.
                int windowEnd = offset + length;
                object value = Create(t, buffer, offset);
                Read(buffer, ref offset, windowEnd, value);
                // The offset jumps to the end of the window even when the structure used fewer
                // bytes, so bytes inside it that no field claims are skipped.
                offset = windowEnd;
                return value;
            }
            // Any other structure is read with no bound of its own, limited only by the outer
            // window.
            return ReadElement(buffer, ref offset, end, t);
        }

        private static object ReadElement(byte[] buffer, ref int offset, int end, Type t)
        {
            if (IsNumber(t))
            {
                Type u = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                // Enums are read at the width of their underlying type, and bool takes one byte.
                int width = u == typeof(bool) ? 1 : System.Runtime.InteropServices.Marshal.SizeOf(u);
                ulong v = ReadNumber(buffer, ref offset, width, end);
                if (u == typeof(bool)) return v != 0;
                // Signed values are sign-extended first, because ChangeType would throw on a ulong
                // above the signed range, e.g. 0xFFFE read for a short.
                object number = IsSigned(u) ? Convert.ChangeType(SignExtend(v, width), u) : Convert.ChangeType(v, u);
                return t.IsEnum ? Enum.ToObject(t, number) : number;
            }
            object value = Create(t, buffer, offset);
            Read(buffer, ref offset, end, value);
            return value;
        }

        /// <summary>A TPM_KEY_GEN or TPM_STORED_GEN is parsed as the 1.2 structure when its tag leads, else as the 1.1 one.</summary>
        private static object Create(Type t, byte[] buffer, int offset)
        {
            // Peeks the first two bytes as a big-endian tag without moving offset. With fewer than
            // two bytes left in the buffer, tag is 0 and the 1.1 type is chosen.
            int tag = offset + 1 < buffer.Length ? buffer[offset] << 8 | buffer[offset + 1] : 0;
            if (t == typeof(TPM_KEY_GEN)) t = tag == (int)TPM_STRUCTURE_TAG.TPM_TAG_KEY12 ? typeof(TPM_KEY12) : typeof(TPM_KEY);
            else if (t == typeof(TPM_STORED_GEN)) t = tag == (int)TPM_STRUCTURE_TAG.TPM_TAG_STORED_DATA12 ? typeof(TPM_STORED_DATA12) : typeof(TPM_STORED_DATA);
            // Any other type is created with its parameterless constructor.
            return Activator.CreateInstance(t);
        }

        private static long SignExtend(ulong v, int width)
        {
            // Example: width 2 and v = 0xFFFE shift left by 48, and the arithmetic shift back
            // gives -2.
            int shift = 64 - 8 * width;
            return ((long)(v << shift)) >> shift;
        }

        private static bool IsNumber(Type t)
        {
            return t.IsPrimitive || t.IsEnum;
        }

        private static ulong ReadNumber(byte[] buffer, ref int offset, int width, int end)
        {
            // Throws when width bytes would pass end; inside ToObject this becomes the result 1.
            if (offset + width > end) throw new ArgumentException("buffer too short");
            ulong v = 0;
            for (int i = 0; i < width; i++) v = (v << 8) | buffer[offset++];
            return v;
        }

        public static bool ToBoolean(byte value)
        {
            return value != 0;
        }

        public static uint ToUInt32(byte[] buffer)
        {
            int offset = 0;
            // Reads the first four bytes only; a shorter buffer throws ArgumentException.
            return (uint)ReadNumber(buffer, ref offset, 4, buffer.Length);
        }

        public static uint[] ToUInt32Array(byte[] buffer)
        {
            // Trailing bytes that do not fill a whole value are ignored, e.g. 10 bytes give two
            // values.
            uint[] values = new uint[buffer.Length / 4];
            for (int i = 0, offset = 0; i < values.Length; i++) values[i] = (uint)ReadNumber(buffer, ref offset, 4, buffer.Length);
            return values;
        }

        public static ushort[] ToUInt16Array(byte[] buffer)
        {
            ushort[] values = new ushort[buffer.Length / 2];
            for (int i = 0, offset = 0; i < values.Length; i++) values[i] = (ushort)ReadNumber(buffer, ref offset, 2, buffer.Length);
            return values;
        }
    }
}
