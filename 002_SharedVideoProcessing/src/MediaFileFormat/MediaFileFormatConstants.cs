namespace Shared.VideoProcessing.MediaFileFormat;

public static class MediaFileFormatConstants
{
    /// <summary>
    /// Default file name extension for Axis Camera Station recordings.
    /// </summary>
    public const string DefaultFileNameSuffix = ".acsm";
}
