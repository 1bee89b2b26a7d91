using System.Text;

namespace TpmOrdinals.Utils
{
    public class HexEncoding
    {
        /// <summary>Bytes as upper-case hex pairs separated by spaces; "" for null.</summary>
        public static new string ToString(byte[] data)
        {
            if (data == null) return string.Empty;
            StringBuilder sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
