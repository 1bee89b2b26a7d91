/*
 * Builds a TPM_KEY12 signing key, packs it, parses the bytes back and packs the result again,
 * requiring identical output. It also checks the first 15 packed bytes against expected values and
 * the total length, which fixes the size of every variable part.
 */
using System.Linq;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;
using TpmOrdinals.Utils;
using Xunit;

namespace Tests
{
    public class PackStructureTests
    {
        [Fact]
        public void Key12RoundTripsThroughPackByteForByte()
        {
            TPM_KEY12 key = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING);
            key.KeyLength = 1024;
            key.KeyFlags = 0x00000004;
            key.PubKey.Key = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
            // Each size field is set from its array so that the packed length prefixes match the
            // data.
            key.PubKey.KeyLength = (uint)key.PubKey.Key.Length;
            key.EncData = Enumerable.Range(0, 64).Select(i => (byte)(0xFF - i)).ToArray();
            key.EncDataSize = (uint)key.EncData.Length;

            byte[] packed = Pack.ToBuffer(key);
            TPM_KEY12 parsed = new TPM_KEY12();
            Assert.Equal(0u, Pack.ToObject(packed, parsed));
            // Repacking the parsed key must reproduce the original bytes exactly.
            Assert.Equal(packed, Pack.ToBuffer(parsed));

            // tag TPM_TAG_KEY12, fill, keyUsage TPM_KEY_SIGNING, keyFlags, authDataUsage, algorithmID TPM_ALG_RSA
            Assert.Equal(new byte[] { 0x00, 0x28, 0x00, 0x00, 0x00, 0x10, 0, 0, 0, 4, 1, 0, 0, 0, 1 }, packed.Take(15).ToArray());
            // schemes, parmSize + 12 bytes of RSA parms, PCRInfoSize 0 (no PCR info), pubKey, encData
            Assert.Equal(15 + (2 + 2 + 4 + 12) + 4 + (4 + 128) + (4 + 64), packed.Length);
            // A PCRInfoSize of 0 leaves PcrInfo null after parsing.
            Assert.Null(parsed.PcrInfo);
            Assert.Equal(1024u, parsed.KeyLength);
            Assert.Equal(key.EncData, parsed.EncData);
        }
    }
}
