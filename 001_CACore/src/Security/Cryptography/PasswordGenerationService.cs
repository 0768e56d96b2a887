/*
 * Generates passwords from a cryptographic random source. Characters come from the kinds that
 * the options do not prohibit; each required kind is present in the result. With every kind
 * prohibited, or more required kinds than the length holds, no password can be completed and
 * ArgumentException is thrown.
 */
using System.Security.Cryptography;
using System.Text;

namespace CA.Core.Security.Cryptography
{
    public class PasswordGenerationService : IPasswordGenerationService
    {
        private const string UpperCase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string LowerCase = "abcdefghijklmnopqrstuvwxyz";
        private const string Digits = "0123456789";
        private const string Symbols = "!#$%&()*+,-./:;<=>?@[]^_{|}~";

        public string GeneratePasswordWithMinimumLength(int minimumRequiredLength = 32, int minimumRequiredUniqueChars = 5, PasswordOptions options = null)
        {
            // The length is a minimum: it grows to the number of unique characters asked for.
            options ??= new PasswordOptions();
            if (Allowed(options).Distinct().Count() < minimumRequiredUniqueChars)
            {
                throw new ArgumentException("The allowed characters cannot give that many unique ones.", nameof(minimumRequiredUniqueChars));
            }

            string password;
            do
            {
                password = GeneratePasswordWithSetLength(Math.Max(minimumRequiredLength, minimumRequiredUniqueChars), options);
            }
            while (password.Distinct().Count() < minimumRequiredUniqueChars);

            return password;
        }

        public string GeneratePasswordWithSetLength(int length = 8, PasswordOptions options = null)
        {
            options ??= new PasswordOptions();
            string allowed = Allowed(options);
            var required = Kinds(options).Where(k => k.Option == CharacterOption.Require).Select(k => k.Characters).ToList();
            if (allowed.Length == 0 || required.Count > length)
            {
                throw new ArgumentException("No password can be made with these options and length.", nameof(options));
            }

            var password = new StringBuilder(length);
            foreach (string kind in required)
            {
                password.Append(kind[RandomNumberGenerator.GetInt32(kind.Length)]);
            }

            while (password.Length < length)
            {
                password.Append(allowed[RandomNumberGenerator.GetInt32(allowed.Length)]);
            }

            // Shuffles so that the required characters are not always first.
            char[] chars = password.ToString().ToCharArray();
            RandomNumberGenerator.Shuffle(chars.AsSpan());
            return new string(chars);
        }

        private static (string Characters, CharacterOption Option)[] Kinds(PasswordOptions options) =>
            new[] { (UpperCase, options.UpperCase), (LowerCase, options.LowerCase), (Digits, options.Digits), (Symbols, options.Symbols) };

        private static string Allowed(PasswordOptions options) =>
            string.Concat(Kinds(options).Where(k => k.Option != CharacterOption.Prohibit).Select(k => k.Characters));
    }
}
