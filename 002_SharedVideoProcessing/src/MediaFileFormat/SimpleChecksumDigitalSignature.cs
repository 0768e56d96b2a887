/*
 * Computes and checks a small checksum over a frame's data length and start time. The frame bytes
 * themselves are not included, and a result of zero is treated as no signature.
 */
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaFileFormat
{
    public static class SimpleChecksumDigitalSignature
    {
        /// <summary>
        /// A null frame yields 0. Otherwise the length bytes are mixed first and then the start
        /// time's ticks.
        /// </summary>
        public static uint CalculateDigitalSignature(MediaFrame? mediaFrame)
        {
            uint checksum = 0;
            if(mediaFrame != null)
            {
                checksum = CalculateChecksum((long)mediaFrame.Data.Length, checksum);
                checksum = CalculateChecksum(mediaFrame.StartTime.Ticks, checksum);
            }

            return checksum;
        }

        /// <summary>
        /// Recomputes the checksum from the length and ticks. NotFound is returned when data is
        /// null or the stored value is 0, Ok when they match, and Modified otherwise.
        /// </summary>
        public static DigitalSignatureResult VerifyDigitalSignature(byte[] data, System.DateTime startTime, uint previousResult)
        {
            if(data == null)
            {
                return DigitalSignatureResult.NotFound;
            }

            uint checksum = 0;
            checksum = CalculateChecksum(data.Length, checksum);
            checksum = CalculateChecksum(startTime.Ticks, checksum);
            if(previousResult == 0)
            {
                return DigitalSignatureResult.NotFound;
            }

            return checksum == previousResult ? DigitalSignatureResult.Ok : DigitalSignatureResult.Modified;
        }

        /// <summary>
        /// Mixes each of the four bytes, least significant first, as (checksum &lt;&lt; 1 | byte) ^
        /// checksum. For a length of 5 starting from 0, the bytes 5, 0, 0, 0 give 5, 15, 17 and 51.
        /// </summary>
        private static uint CalculateChecksum(int dataLength, uint checksum)
        {
            uint value = (uint)dataLength;
            for(int byteIndex = 0; byteIndex < 4; byteIndex++)
            {
                int shiftBits = byteIndex * 8;
                uint byteValue = (value & (0xffu << shiftBits)) >> shiftBits;
                checksum = (checksum << 1 | byteValue) ^ checksum;
            }

            return checksum;
        }

        /// <summary>
        /// Only the low 32 bits of the ticks contribute. For the top byte the int mask is
        /// sign-extended, but the uint cast and shift still leave just that byte, so lengths give
        /// the same result as the int overload.
        /// </summary>
        private static uint CalculateChecksum(long startTimeTicks, uint checksum)
        {
            for(int byteIndex = 0; byteIndex < 4; byteIndex++)
            {
                int shiftBits = byteIndex * 8;
                uint byteValue = (uint)(startTimeTicks & (0xff << shiftBits)) >> shiftBits;
                checksum = (checksum << 1 | byteValue) ^ checksum;
            }

            return checksum;
        }
    }
}
