/*
 * Makes passwords of an exact length, 8 by default, or of a minimum length, 32 by default with 5
 * unique characters.
 */
namespace CA.Core.Security.Cryptography
{
    public interface IPasswordGenerationService
    {
        string GeneratePasswordWithMinimumLength(int minimumRequiredLength = 32, int minimumRequiredUniqueChars = 5, PasswordOptions options = null);
        string GeneratePasswordWithSetLength(int length = 8, PasswordOptions options = null);
    }
}
