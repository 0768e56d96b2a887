/*
 * Which kinds of character a generated password may, must or must not hold.
 */
namespace CA.Core.Security.Cryptography
{
    public class PasswordOptions
    {
        public CharacterOption UpperCase { get; set; }

        public CharacterOption LowerCase { get; set; }

        public CharacterOption Digits { get; set; }

        public CharacterOption Symbols { get; set; }
    }
}
