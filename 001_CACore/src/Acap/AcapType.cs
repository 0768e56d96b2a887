/*
 * Kinds of add-on package; VideoMotionDetection4 is the zero value and therefore the default.
 */
namespace CA.Core.Acap
{
    using System.Diagnostics.CodeAnalysis;

    public enum AcapType
    {
        VideoMotionDetection4,
        VideoMotionDetection2,
        Metadata,
        /// <summary>
        /// The attribute only silences a naming analyzer warning and has no effect at run time.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "LocalFile", Justification = "Lan-specific naming")]
        LocalFile,
        Watchdog
    }
}
