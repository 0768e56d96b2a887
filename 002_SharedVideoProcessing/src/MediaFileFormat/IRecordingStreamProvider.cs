/*
 * Declares a provider of separate media, index and metadata streams, with renewal requests, a
 * renewal event and a stream reset.
 */
namespace Shared.VideoProcessing.MediaFileFormat;

using System;
using System.IO;

public interface IRecordingStreamProvider
{
    FileWriterId CurrentFileWriterId { get; }

    event EventHandler<EventArgs> RenewalRequested;

    Stream ProvideMediaStream(long preallocationSize = 0);

    Stream ProvideIndexStream();

    Stream ProvideMetadataStream();

    void RequestRenewal();

    void ResetStreams();
}
