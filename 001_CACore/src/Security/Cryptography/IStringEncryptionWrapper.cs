/*
 * String encryption; TryDecrypt returns false on failure and gives the plain text through its out
 * parameter.
 */
namespace CA.Core.Security.Cryptography
{
    public interface IStringEncryptionWrapper
    {
        string Encrypt(string text);
        bool TryDecrypt(string text, out string decryptedText);
    }
}
