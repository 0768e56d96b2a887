/*
 * Finds, for each requested time, the index frame header at or before that time for one major
 * format. It does this by seeking the injected index reader and then reading from it. Results line
 * up with the input times, one entry per time, with null where the seek fails or parsing throws.
 * The single-time method wraps the batch method.
 */
using Axis.Core.Logging;
using Axis.Core.Logging.Private;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    public class IndexSearcher(IIndexFormatReader indexFormatReader)
    {
        [CanBeNull]
        public IndexFrameHeader GetSyncPointFrame(MajorFormat majorFormat, DateTime time)
        {
            // A one-element input always yields exactly one result, so First does not throw, but
            // the result may be null.
            return GetMultipleSyncPointFrame(majorFormat, [time]).First();
        }

        [ItemCanBeNull]
        public IReadOnlyList<IndexFrameHeader> GetMultipleSyncPointFrame(MajorFormat majorFormat, IReadOnlyList<DateTime> times)
        {
            List<IndexFrameHeader> results = [];

            foreach (DateTime time in times)
            {
                try
                {
                    // Read is only called after a successful Seek. A false return means there is
                    // no entry at or before the time.
                    if (!indexFormatReader.Seek(time, StartPosition.BeforeOrAtStartTime, [majorFormat]))
                    {
                        results.Add(null);
                        continue;
                    }

                    results.Add(indexFormatReader.Read());
                }
                catch (ParseMediaException)
                {
                    // Adding null instead of rethrowing keeps the results aligned with the times
                    // and lets the rest of the batch continue.
                    results.Add(null);
                    // This can happen if there are no index cards for the time
                    Log.Debug($"Failed to find index header for time {time:O}");
                }
            }

            return results;
        }
    }
}
