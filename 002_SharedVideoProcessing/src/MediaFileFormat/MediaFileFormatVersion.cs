namespace Shared.VideoProcessing.MediaFileFormat;

/// <summary>
/// Declaration of the serialized media file formats.
/// </summary>
public enum MediaFileFormatVersion
{
    /// <summary>
    /// First version of the format that started with major format header, and
    /// then only allowed one media frame per major format type.
    /// </summary>
    Version0,

    /// <summary>
    /// In this version all media frames got its own major format header and the write frame order is
    /// the same as the media frame arrival order.
    /// </summary>
    Version1,

    /// <summary>
    /// Version 2 of the format where StoredMediaTypeFrame:s:s sample rate are stored as float rather than uint:s.
    /// </summary>
    Version2,

    /// <summary>
    /// Version 3 of the format where StoredMediaFrame have IsSyncPoint property.
    /// </summary>
    Version3,

    /// <summary>
    /// Version 4 of the format where StoredMediaFrame have XFramingDataHeader property.
    /// </summary>
    Version4,

    /// <summary>
    /// Version 5 of the format adding multichannel audio support.
    /// </summary>
    Version5,
}
