/*
 * Byte comparisons for the plugin's protocol: session bytes are compared in a time that does not
 * tell where they differ.
 */
using System.Security.Cryptography;

namespace ServerManager
{
    internal static class ProtocolByteUtil
    {
        internal static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            return a != null && b != null &&
                CryptographicOperations.FixedTimeEquals(a, b);
        }
    }
}
