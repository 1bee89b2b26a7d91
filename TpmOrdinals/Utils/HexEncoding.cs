using System;

namespace TpmOrdinals.Utils
{
    public class HexEncoding
    {
        /// <summary>Bytes as upper-case hex pairs separated by spaces; "" for null.</summary>
        public static new string ToString(byte[] data)
        {
            return data == null ? string.Empty : BitConverter.ToString(data).Replace('-', ' ');
        }
    }
}
