/*
 * Turns raw TPM values into log text. Each public method prints one kind of value as its symbolic
 * name, where the matching enum has one, followed by its hex value padded to the width of the wire
 * type. Plain enums go through Named and bit-field enums through Flags. Booleans, localities and
 * key handles have their own rules, and the ValueOutput overloads give hex plus decimal for values
 * with no name.
 */
using System;
using System.Collections.Generic;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;

namespace TpmOrdinals.Utils
{
    /// <summary>Log helpers: each *Output returns the value's name (where it has one) and its hex value.</summary>
    public static class Common
    {
        public static readonly string NEW_LINE = Environment.NewLine;
        /// <summary>
        /// Length in bytes of a SHA-1 digest.
        /// </summary>
        public const int HASH_SIZE = 20;

        /// <summary>"NAME (0x...)", or "UNKNOWN (0x...)" when the enum has no member of that value.</summary>
        private static string Named(Type enumType, ulong value, int digits)
        {
            // Enum.ToObject takes the value as a ulong whatever the enum's underlying type.
            // GetName returns null when no member has that value, and the null becomes UNKNOWN.
            // digits pads the hex to the wire width, e.g. 0xC1 with digits 4 prints as (0x00C1).
            string name = Enum.GetName(enumType, Enum.ToObject(enumType, value));
            return (name ?? "UNKNOWN") + " (0x" + value.ToString("X" + digits) + ")";
        }

        /// <summary>Names of the set bits joined by " | ", then the hex value.</summary>
        private static string Flags(Type enumType, uint value)
        {
            List<string> names = new List<string>();
            // Zero-valued members are skipped because every value contains them. A member covering
            // several bits is named only when all of its bits are set.
            foreach (uint bit in Enum.GetValues(enumType))
                if (bit != 0 && (value & bit) == bit) names.Add(Enum.GetName(enumType, bit));
            // Set bits that no member covers appear only in the hex part, and a value with no
            // named bits prints NONE.
            return (names.Count == 0 ? "NONE" : string.Join(" | ", names)) + " (0x" + value.ToString("X8") + ")";
        }

        public static string ReturnCodeOutput(uint value) { return Named(typeof(TPM_RETURN_CODE._TPM_RETURN_CODE), value, 8); }
        public static string OrdinalCmdOutput(uint value) { return Named(typeof(TPM_ORD.Ordinals), value, 8); }
        public static string TpmTagOutput(ushort value) { return Named(typeof(TPM_TAG._TPM_TAG), value, 4); }
        public static string AlgorithmIdOutput(uint value) { return Named(typeof(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID), value, 8); }
        public static string EncSchemeOutput(ushort value) { return Named(typeof(TPM_KEY_USAGE._TPM_ENC_SCHEME), value, 4); }
        public static string SigSchemeOutput(ushort value) { return Named(typeof(TPM_KEY_USAGE._TPM_SIG_SCHEME), value, 4); }
        public static string AuthDataUsageOutput(byte value) { return Named(typeof(TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE), value, 2); }
        public static string ProtocolIdOutput(ushort value) { return Named(typeof(TPM_PROTOCOL_ID._TPM_PROTOCOL_ID), value, 4); }
        public static string ResourceTypeOutput(uint value) { return Named(typeof(TPM_RESOURCE_TYPE._TPM_RESOURCE_TYPE), value, 8); }
        public static string StartupTypeOutput(ushort value) { return Named(typeof(TPM_STARTUP_TYPE._TPM_STARTUP_TYPE), value, 4); }

        /// <summary>Reserved handles by name (TPM_KH_*), any other handle as hex.</summary>
        public static string KeyHandleOutput(uint value)
        {
            string name = Enum.GetName(typeof(TPM_KEY_HANDLES), value);
            // An unreserved handle gets no UNKNOWN label, just bare hex.
            return name == null ? "0x" + value.ToString("X8") : name + " (0x" + value.ToString("X8") + ")";
        }

        public static string TransportAttributesOutput(uint value) { return Flags(typeof(TPM_TRANSPORT_ATTRIBUTES._TPM_TRANSPORT_ATTRIBUTES), value); }

        /// <summary>TPM_STARTUP_EFFECTS bit field as hex.</summary>
        public static string StartupEffectsOutput(uint value) { return "0x" + value.ToString("X8"); }

        public static string TpmBoolOutput(byte value)
        {
            // Only 0 and 1 are valid TPM_BOOL values; 2, for example, prints as INVALID (0x02).
            return (value == 0 ? "FALSE" : value == 1 ? "TRUE" : "INVALID") + " (0x" + value.ToString("X2") + ")";
        }

        /// <summary>TPM_LOCALITY_SELECTION: the selected localities, then the hex value.</summary>
        public static string LocalitySelectionOutput(uint value)
        {
            List<string> l = new List<string>();
            // Only bits 0 to 4 name localities, e.g. 0x05 gives localities {0,2} (0x05). Higher
            // bits show only in the hex, which grows past two digits for values above 0xFF.
            for (int i = 0; i < 5; i++)
                if ((value & (1 << i)) != 0) l.Add(i.ToString());
            return "localities {" + string.Join(",", l) + "} (0x" + value.ToString("X2") + ")";
        }

        /// <summary>
        /// The hex width follows the parameter type (2, 8 or 16 digits) and the decimal follows it,
        /// e.g. byte 10 gives 0x0A (10).
        /// </summary>
        public static string ValueOutput(byte value) { return "0x" + value.ToString("X2") + " (" + value + ")"; }
        public static string ValueOutput(uint value) { return "0x" + value.ToString("X8") + " (" + value + ")"; }
        public static string ValueOutput(ulong value) { return "0x" + value.ToString("X16") + " (" + value + ")"; }
    }
}
