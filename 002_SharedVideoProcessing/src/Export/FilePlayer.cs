namespace Shared.VideoProcessing.Export;

/// <summary>
/// Quality requested when playing back a file.
/// </summary>
public enum FilePlayerQuality
{
    /// <summary>
    /// Low quality for bandwidth preservation.
    /// </summary>
    Low,

    /// <summary>
    /// Medium quality for relatively optimized bandwidth.
    /// </summary>
    Medium,

    /// <summary>
    /// High quality (recorded quality).
    /// </summary>
    High,
}

/* Tilt orientaion describes the mounting direction of the camera.
   Normal:  Wall side
 Rotated 90 deg clockwise and looking down: Ceiling
 Rotated 90 deg clockwise and looking up: Desk*/
public enum FilePlayerTiltOrientation
{
    /// <summary>
    /// The tilt orientation is undefined.
    /// </summary>
    Undefined,

    /// <summary>
    /// The camera is mounted to wall.
    /// </summary>
    Wall,

    /// <summary>
    /// The camera is mounted to ceiling.
    /// </summary>
    Ceiling,

    /// <summary>
    /// The camera is mounted down on the table.
    /// </summary>
    Desk,
}
