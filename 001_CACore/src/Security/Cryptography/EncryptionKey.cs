/*
 * An AES key with its initialization vector.
 */
namespace CA.Core.Security.Cryptography
{
    public class EncryptionKey
    {
        /// <summary>
        /// Keeps both arrays as given, not copied, so later changes to the caller's arrays change
        /// this key.
        /// </summary>
        public EncryptionKey(byte[] key, byte[] initializationVector)
        {
            Key = key;
            InitializationVector = initializationVector;
        }

        public byte[] Key { get; }

        public byte[] InitializationVector { get; }
    }
}
