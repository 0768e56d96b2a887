// Stand-in for the codec helpers of the vendor media framework Axis.MediaStreaming.Codecs (not
// served by any registry): splitting an H.264 byte stream into NAL units and reading their types.
namespace Axis.MediaStreaming.Codecs
{
    public enum NalUnitPrefixFormat
    {
        /// <summary>NAL units follow 00 00 01 (or 00 00 00 01) start codes.</summary>
        ThreeByteEmulationPreventionBytes,
    }

    public static class NalUnitPrefixService
    {
        /// <summary>The NAL units of the data, start codes removed; empty when there is no start code.</summary>
        public static IReadOnlyList<DataSpan> TryGetNalUnits(byte[] data, NalUnitPrefixFormat format)
        {
            var starts = new List<int>();
            for (int i = 0; i + 2 < data.Length; i++)
            {
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                {
                    starts.Add(i + 3);
                    i += 2;
                }
            }

            var units = new List<DataSpan>();
            for (int n = 0; n < starts.Count; n++)
            {
                int end = n + 1 < starts.Count ? starts[n + 1] - 3 : data.Length;
                while (n + 1 < starts.Count && end > starts[n] && data[end - 1] == 0)
                {
                    end--;
                }
                if (end > starts[n])
                {
                    units.Add(data[starts[n]..end]);
                }
            }
            return units;
        }
    }
}

namespace Axis.MediaStreaming.Codecs.H264
{
    public enum H264NalUnitType : byte
    {
        NonIdrPicture = 1,
        IdrPicture = 5,
        SupplementalEnhancementInformation = 6,
        SequenceParameterSet = 7,
        PictureParameterSet = 8,
        AccessUnitDelimiter = 9,
    }

    public static class H264NalUnitUtility
    {
        /// <summary>The type is the low five bits of the NAL unit header.</summary>
        public static H264NalUnitType GetNalUnitTypeFromNalUnitHeader(byte header) => (H264NalUnitType)(header & 0x1F);
    }
}

namespace Axis.MediaStreaming.Codecs.Av1.Obu
{
    /// <summary>Reads AV1 open bitstream units for the decoder; the stand-in decoder needs none of its members.</summary>
    public interface IObuService
    {
    }

    public class ObuService : IObuService
    {
    }
}
