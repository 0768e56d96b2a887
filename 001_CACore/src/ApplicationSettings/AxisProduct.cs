/*
 * Product identifier; Unknown is zero, so an unset value reads as Unknown.
 */
namespace CA.Core.ApplicationSettings
{
    public enum AxisProduct
    {
        Unknown = 0,

        AxisCameraStation
    }
}
