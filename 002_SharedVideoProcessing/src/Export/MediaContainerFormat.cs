namespace Shared.VideoProcessing.Export;

/// <summary>
/// Represents a specific media container format.
/// </summary>
public enum MediaContainerFormat
{
    /// <summary>
    /// Advanced Systems Format. Microsoft file container format.
    /// This is not compatible with Advanced Systems Formatted Data Interleaved Content Format.
    /// See: http://msdn.microsoft.com/en-us/library/windows/desktop/dd743690.aspx#_asf_asf_format
    /// </summary>
    Asf,

    /// <summary>
    /// MPEG-4, latest container standard format.
    /// </summary>
    Mp4,

    /// <summary>
    /// Matroska container file format, better known as MKV.
    /// </summary>
    Mkv,
}
