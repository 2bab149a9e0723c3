/*
 * Computes a 32-bit FNV-1a hash of a string, folding in one character at a time.
 */
namespace MCat2.Server
{
    internal static class StringHashHelper
    {
        /// <summary>
        /// FNV-1a string hash.
        /// </summary>
        internal static uint ComputeStringHash(string s)
        {
            // A null string yields 0; any other input starts from the offset basis.
            uint hash = 0;
            if (s != null)
            {
                const uint fnvPrime = 16777619u;
                const uint offsetBasis = 2166136261u;
                hash = offsetBasis;
                for (int i = 0; i < s.Length; ++i)
                {
                    // Each UTF-16 char is XORed in before the multiply, and uint arithmetic wraps
                    // modulo 2^32 in an unchecked context.
                    hash = (s[i] ^ hash) * fnvPrime;
                }
            }
            return hash;
        }
    }
}
