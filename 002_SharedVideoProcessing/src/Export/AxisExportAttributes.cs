/*
 * Holds the settings for one export as read-only values, all passed once to the constructor. The
 * ASF container writer then hands them to the ASF writer.
 */
namespace Shared.VideoProcessing.Export
{
    public class AxisExportAttributes
    {
        private readonly byte[] transformTable;

        /// <summary>
        /// Enum arguments are stored as numbers: tilt orientation as uint, and quality as its int
        /// value widened to double. Callers therefore read raw enum values rather than the enum
        /// types.
        /// </summary>
        public AxisExportAttributes(string videoPort, string cameraId, string cameraName, FilePlayerTiltOrientation tiltOrientation, string triggerName, System.DateTime startTime, System.DateTime stopTime, FilePlayerDewarpAttributes? dewarpAttributes, byte[] transformTable, string notes, bool isAudioEnabled, bool showOverlays, FilePlayerQuality quality)
        {
            VideoPort = videoPort;
            CameraId = cameraId;
            CameraName = cameraName;
            TiltOrientation = (uint)tiltOrientation;
            TriggerName = triggerName;
            StartTime = startTime;
            StopTime = stopTime;
            DewarpAttributes = dewarpAttributes;
            this.transformTable = transformTable;
            Notes = notes;
            IsAudioEnabled = isAudioEnabled;
            ShowOverlays = showOverlays;
            Quality = (int)quality;
        }

        public string VideoPort { get; }
        public string CameraId { get; }
        public string CameraName { get; }
        public uint TiltOrientation { get; }
        public string TriggerName { get; }
        public System.DateTime StartTime { get; }
        public System.DateTime StopTime { get; }
        public FilePlayerDewarpAttributes? DewarpAttributes { get; }
        public string Notes { get; }
        public bool IsAudioEnabled { get; }
        public bool ShowOverlays { get; }
        public double Quality { get; }
        /// <summary>
        /// Returns the stored array itself, so any change a caller makes to it shows through every
        /// later call.
        /// </summary>
        public byte[] GetTransformTable() => this.transformTable;
    }
}
