/*
 * Turns a StartPosition value into display text and throws ArgumentException for values outside
 * the two known cases.
 */
using System;

namespace Shared.VideoProcessing.MediaFileFormat
{
    public static class StartPositionConverter
    {
        public static string ToText(this StartPosition startPosition)
        {
            switch(startPosition)
            {
                case StartPosition.BeforeOrAtStartTime: return "Before or at start time.";
                case StartPosition.AfterStartTime: return "After start time";
                default: throw new ArgumentException("Unknown enum value: " + startPosition);
            }
        }
    }
}
