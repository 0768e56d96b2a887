/*
 * Creates an AES key, encrypts the slice of count bytes starting at offset, and decrypts either a
 * whole array or a slice with that same key.
 */
namespace CA.Core.Security.Cryptography
{
    public interface IAesEncryptionService
    {
        /// <summary>
        /// Generate an encryption key that can be used for encrypting a byte array with
        /// a specific length.
        /// </summary>
        EncryptionKey GenerateEncryptionKey();

        byte[] Encrypt(byte[] buffer, int offset, int count, EncryptionKey encryptionKey);
        byte[] Decrypt(byte[] dataToDecrypt, EncryptionKey encryptionKey);
        byte[] Decrypt(byte[] dataToDecrypt, int offset, int count, EncryptionKey encryptionKey);
    }
}
