/*
 * Holds small shared values for TPM code: routine result codes, a random-number helper, a session
 * continue flag and a few TPM 1.2 tag, entity, resource and transport-attribute numbers. The types
 * share no state except the single Random behind every Rng.
 */
using System;

namespace TpmCommands
{
}

namespace TpmUtils
{
    /// <summary>Results of the TpmBasic routines.</summary>
    public static class TpmRoutine
    {
        public const uint SUCCESS_CODE = 0;
        public const uint ERROR_CODE = 1;
    }

    /// <summary>Random numbers over the whole 64-bit range.</summary>
    public class Rng
    {
        /// <summary>
        /// Static, so all Rng instances draw from one sequence.
        /// </summary>
        private static readonly Random _random = new Random();

        /// <summary>A number in [low, high).</summary>
        public ulong getRndNum(ulong low, ulong high)
        {
            byte[] bytes = new byte[8];
            _random.NextBytes(bytes);
            // Draws a full 64-bit value and reduces it modulo the range width; high <= low returns
            // low, avoiding a zero divisor. Example: low 10, high 13 gives 10 plus the draw mod 3,
            // so 10, 11 or 12.
            return high <= low ? low : low + BitConverter.ToUInt64(bytes, 0) % (high - low);
        }
    }
}

namespace TpmUtils.WSession
{
    public enum GEN_CONTINUE : byte
    {
        _TPM_CONTINUE = 1
    }
}

namespace TpmUtils.RequestGenerate
{
    /// <summary>TPM 1.2 constants the transport code names by kind.</summary>
    public class Constants
    {
        public enum STRUCTURE_TAG : ushort
        {
            TPM_TAG_RSP_AUTH1_COMMAND = 0x00C5,
            TPM_TAG_RSP_AUTH2_COMMAND = 0x00C6
        }

        public enum TPM_ENTITY_TYPE : ushort
        {
            TPM_ET_OWNER = 0x0002
        }

        public enum TPM_RESOURCE_TYPE : uint
        {
            TPM_RT_KEY = 0x00000001
        }

        public enum TRANSPORT_ATTRIBUTES : uint
        {
            TPM_TRANSPORT_LOG = 0x00000002,
            TPM_TRANSPORT_EXCLUSIVE = 0x00000004
        }
    }
}
