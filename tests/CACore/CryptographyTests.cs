/*
 * Checks AES encryption of part of a buffer and the password generator's rules: required and
 * prohibited character kinds, option sets that cannot be met, and minimum length against a count
 * of unique characters.
 */
using System.Text;
using CA.Core.Security.Cryptography;
using Xunit;

namespace Tests.CACore;

public class CryptographyTests
{
    [Fact]
    public void EncryptedSliceDecryptsToTheSameBytes()
    {
        var aes = new AesEncryptionService();
        var key = aes.GenerateEncryptionKey();
        byte[] data = Encoding.ASCII.GetBytes("xxsecret framexx");

        // Only bytes 2 to 13, "secret frame", are encrypted; the "xx" on each side is left out.
        byte[] encrypted = aes.Encrypt(data, 2, 12, key);

        Assert.NotEqual(Encoding.ASCII.GetBytes("secret frame"), encrypted.Take(12));
        // Decrypt takes the whole output and returns just the 12 plaintext bytes, so no offset or
        // length is needed to read it back.
        Assert.Equal("secret frame", Encoding.ASCII.GetString(aes.Decrypt(encrypted, key)));
    }

    [Fact]
    public void PasswordHoldsRequiredKindsAndNoProhibitedOnes()
    {
        // Digits are required, and symbols and capitals are banned. Lower case is left unset, and
        // the assertions below accept lower-case letters.
        var options = new PasswordOptions { Digits = CharacterOption.Require, Symbols = CharacterOption.Prohibit, UpperCase = CharacterOption.Prohibit };
        var service = new PasswordGenerationService();

        string password = service.GeneratePasswordWithSetLength(12, options);
        string longPassword = service.GeneratePasswordWithMinimumLength();

        Assert.Equal(12, password.Length);
        Assert.Contains(password, char.IsDigit);
        Assert.All(password, c => Assert.True(char.IsDigit(c) || char.IsLower(c)));
        Assert.True(longPassword.Length >= 32 && longPassword.Distinct().Count() >= 5);
    }

    [Fact]
    public void PasswordThatCannotBeCompletedIsRefused()
    {
        var none = new PasswordOptions { UpperCase = CharacterOption.Prohibit, LowerCase = CharacterOption.Prohibit, Digits = CharacterOption.Prohibit, Symbols = CharacterOption.Prohibit };
        // With every kind prohibited no character is left to draw from, so generation is refused.
        Assert.Throws<ArgumentException>(() => new PasswordGenerationService().GeneratePasswordWithSetLength(8, none));
    }

    [Fact]
    public void MinimumLengthGrowsToTheUniqueCharactersAskedFor()
    {
        var service = new PasswordGenerationService();
        var digitsOnly = new PasswordOptions { UpperCase = CharacterOption.Prohibit, LowerCase = CharacterOption.Prohibit, Symbols = CharacterOption.Prohibit };

        // The minimum length is 4 but 5 unique characters are asked for, so the length grows to at
        // least 5.
        string password = service.GeneratePasswordWithMinimumLength(4, 5);

        Assert.True(password.Length >= 5 && password.Distinct().Count() >= 5);
        // Digits alone give only ten distinct characters, so 11 unique ones cannot be met.
        Assert.Throws<ArgumentException>(() => service.GeneratePasswordWithMinimumLength(4, 11, digitsOnly));
    }
}
