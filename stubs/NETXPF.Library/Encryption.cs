// Stand-in for NETXPF.Library's Encryption. The vendor's library decrypts licence keys with the vendor's keys,
// which are not here: this stand-in holds no key and refuses every input, so the licence check stays in force.
using System.Security.Cryptography;

namespace NETXPF.Library
{
    /// <summary>
    /// Decrypts data with a named key.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Decrypts the data with the named key. No key is held here, so this always fails.
        /// </summary>
        /// <param name="keyName">The name of the key.</param>
        /// <param name="data">The encrypted data.</param>
        /// <returns>Never returns.</returns>
        public static byte[] Decrypt(string keyName, byte[] data)
        {
            throw new CryptographicException("No key named " + keyName + " is held by this stand-in.");
        }
    }
}
