/*
 * Turns a 64-character hex SHA-256 into a grouped code. The first 40 hex digits (160 bits) are
 * read as 32 five-bit values, and each value is mapped through a 32-symbol alphabet. The symbols
 * are then joined in groups of four separated by spaces, which always gives eight groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Axis.Core.Contracts;

namespace CA.Core.Certificates
{
    /// <summary>
    /// This class can be used to convert a sha256 hash of a certificate
    /// into a more human readable string (server certificate id).<br />
    /// => It is especially used for certificates that are shown to the user. e.g. server certificate pin.
    /// </summary>
    public static class ServerCertificateIdConverter
    {
        /// <summary>
        /// Exactly 32 symbols, so every 5-bit value from 0 to 31 has an entry.
        /// </summary>
        private static readonly char[] ServerCertificateIdAlphabet =
        {
            '1', '2', '3', '4', '6',
            '7', '8', '9', 'A', 'B',
            'C', 'D', 'E', 'F', 'G',
            'H', 'I', 'J', 'K', 'L',
            'M', 'N', 'P', 'Q', 'R',
            'T', 'U', 'V', 'W', 'X',
            'Y', 'Z'
        };

        private const int BitsToUse = 160;
        private const int HexCharactersNeeded = 40;
        private const int BitsPerCharacter = 5;
        private const int GroupSize = 4;
        private const string GroupSeparator = " ";

        public static string ToServerCertificateId(string sha256)
        {
            Parameter.RequiresNotNullOrWhiteSpace(sha256);
            // Only the length is checked; a non-hex character makes Convert.ToInt32 throw a
            // FormatException later on.
            Parameter.Requires(sha256.Length == 64);

            var groupedMappedChars = SplitStringIntoEqualParts(Get5BitCharacterMappedString(sha256), partSize: GroupSize);
            // ToUpperInvariant leaves the text unchanged, since the alphabet holds only digits and
            // capital letters.
            return string.Join(GroupSeparator, groupedMappedChars).ToUpperInvariant();
        }

        private static IEnumerable<string> SplitStringIntoEqualParts(string mappedString, int partSize)
        {
            // Integer division drops a trailing partial group, but 32 characters split evenly into
            // 8 groups of 4.
            return Enumerable
                .Range(0, (mappedString.Length / partSize))
                .Select(i => mappedString.Substring(i * partSize, partSize));
        }

        private static string Get5BitCharacterMappedString(string sha256)
        {
            var sb = new StringBuilder(capacity: BitsToUse / BitsPerCharacter);

            // For example, leading digits 'A','3' give the bits 10100011, and the first five bits,
            // 10100 = 20, map to 'M'.
            string bitString = HexStringToBitString(sha256.Substring(startIndex: 0, length: HexCharactersNeeded));
            for (int i = 0; i < BitsToUse; i += BitsPerCharacter)
            {
                var index = Convert.ToByte(value: bitString.Substring(startIndex: i, length: BitsPerCharacter), fromBase: 2);
                var mappedChar = ServerCertificateIdAlphabet[index];
                sb.Append(mappedChar);
            }

            return sb.ToString();
        }       

        private static string HexStringToBitString(string hexString) =>
            string.Join(string.Empty, hexString.Select(CharToBinaryString));

        /// <summary>
        /// Each hex digit becomes exactly four bits, with GroupSize reused as that width; '5' gives
        /// "101", which is padded to "0101".
        /// </summary>
        private static string CharToBinaryString(char c) =>
            Convert.ToString(HexToInteger(c), 2).PadLeft(GroupSize, paddingChar: '0');

        private static int HexToInteger(char c) => Convert.ToInt32(c.ToString(), 16);
    }
}
