/*
 * Carries the stop time of the last file when a stream ends; null means no file writer had one.
 */
using System;

namespace Shared.VideoProcessing.MediaFileFormat
{
    public class StreamClosedEventArgs : EventArgs
    {
        public StreamClosedEventArgs(DateTime? stopTime)
        {
            StopTime = stopTime;
        }

        public DateTime? StopTime { get; }
    }
}
