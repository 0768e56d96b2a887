/*
 * AES-256 in CBC mode with PKCS7 padding. GenerateEncryptionKey makes a fresh random key and IV.
 */
using System.Security.Cryptography;

namespace CA.Core.Security.Cryptography
{
    public class AesEncryptionService : IAesEncryptionService
    {
        /// <summary>
        /// KeySize 256 gives a 32-byte key; the generated IV is 16 bytes, one AES block.
        /// </summary>
        public EncryptionKey GenerateEncryptionKey()
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.GenerateKey();
            aes.GenerateIV();
            return new EncryptionKey(aes.Key, aes.IV);
        }

        /// <summary>
        /// Encrypts only count bytes from offset; PKCS7 padding adds 1 to 16 bytes, so 20 input
        /// bytes give 32 and 32 give 48.
        /// </summary>
        public byte[] Encrypt(byte[] buffer, int offset, int count, EncryptionKey encryptionKey)
        {
            using var aes = Create(encryptionKey);
            return aes.EncryptCbc(buffer.AsSpan(offset, count), encryptionKey.InitializationVector);
        }

        public byte[] Decrypt(byte[] dataToDecrypt, EncryptionKey encryptionKey) =>
            Decrypt(dataToDecrypt, 0, dataToDecrypt.Length, encryptionKey);

        /// <summary>
        /// count must be a whole number of 16-byte blocks, as Encrypt produces.
        /// </summary>
        public byte[] Decrypt(byte[] dataToDecrypt, int offset, int count, EncryptionKey encryptionKey)
        {
            using var aes = Create(encryptionKey);
            return aes.DecryptCbc(dataToDecrypt.AsSpan(offset, count), encryptionKey.InitializationVector);
        }

        /// <summary>
        /// Sets only the key; the IV goes to each EncryptCbc or DecryptCbc call instead.
        /// </summary>
        private static Aes Create(EncryptionKey encryptionKey)
        {
            var aes = Aes.Create();
            aes.Key = encryptionKey.Key;
            return aes;
        }
    }
}
