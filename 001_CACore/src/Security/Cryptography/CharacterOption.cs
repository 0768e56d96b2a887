/*
 * A three-way setting for one kind of password character: permit it, force it or forbid it.
 */
namespace CA.Core.Security.Cryptography
{
    /// <summary>
    /// Allow has the value 0, so a field left at its default reads as Allow.
    /// </summary>
    public enum CharacterOption
    {
        /// <summary>
        /// The default. Allow the use of the character, but don't force it.
        /// </summary>
     Allow,
        /// <summary>
        /// Force the presence of the character, no matter what.
        /// </summary>
        Require,
        /// <summary>
        /// Absolutely deny the use of the character, even if it means the password will never be completed.
        /// </summary>
        Prohibit
    }
}
