// Runs each job of Shared.VideoProcessing on frames made here and prints the results.
using Axis.MediaStreaming;
using CA.Core.Time.Private;
using Shared.VideoProcessing.Export;
using Shared.VideoProcessing.MediaFileFormat;
using Shared.VideoProcessing.MediaFileFormat.Index;
using Shared.VideoProcessing.MediaFileFormat.Metadata;
using Shared.VideoProcessing.MediaFileFormat.Private;
using Shared.VideoProcessing.MediaStreaming;
using Shared.VideoProcessing.MediaStreaming.Alarms;
using Shared.VideoProcessing.VapixMediaStreaming;

// Only errors are logged, so the console shows just the printed results.
Axis.Core.Logging.Log.MinimumLevel = Axis.Core.Logging.LogLevel.Error;
var store = new FolderRecordingStore(Directory.CreateTempSubdirectory("video-processing-example").FullName);
// Base time for every frame below, in UTC; all frame times are offsets from it.
var t0 = new DateTime(2026, 12, 25, 10, 0, 0, DateTimeKind.Utc);
var types = new AxisMediaTypeService();
var handler = new MediaFileFormatHandler(new StoredFrameConversionService(types));
// The media type frame describes H.264 1280x720 video at 25 fps and AAC audio. It is written
// before any media, so the writer knows the encodings.
var mediaType = types.CreateMediaTypeFrame(new[]
{
    new AxisMediaType(MajorFormat.Video, VideoEncoding.H264, Resolution: new Resolution(1280, 720), FrameRate: 25),
    new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.Aac),
});
// Frames are 40 ms apart and every 25th is a key frame, so key frames fall at 0 s, 1 s, 2 s and so
// on (i = 0, 25, 50). Frame i holds 2000 + i bytes, so each frame has a different length.
MediaFrame Video(int i) => new(MajorFormat.Video, i % 25 == 0 ? FrameType.KeyFrame : FrameType.NonKeyFrame, false, t0.AddMilliseconds(40 * i), new byte[2000 + i]);
// Each audio frame comes 5 ms after the video frame of the same index and holds 64 bytes.
MediaFrame Audio(int i) => new(MajorFormat.Audio, FrameType.KeyFrame, false, t0.AddMilliseconds(40 * i + 5), new byte[64]);

// Recording: frames written across files split by size, then read back in order.
var writer = new MultipleFileWriter(store, new FileSizeSplittingStrategy(100_000, 1_000_000), types, handler);
writer.FileWritingStarted += (_, e) => Console.WriteLine($"File {e.FileWriterId} started at {e.StartTime:HH:mm:ss.fff}: {e.VideoEncoding} {e.VideoWidth}x{e.VideoHeight}, {e.AudioEncoding}");
writer.Start();
writer.Write(mediaType);
// 150 video frames hold 150 × 2000 + (0 + 1 + … + 149) = 311,175 bytes, and 150 audio frames hold
// 9,600 more. The last video frame is at 5.96 s.
for (int i = 0; i < 150; i++)
{
    writer.Write(Video(i));
    writer.Write(Audio(i));
}
// Stop comes before Dispose, ending the writing of the current file.
writer.Stop();
writer.Dispose();

var reader = new MultipleFileReader(store, types, handler);
// 2.5 s falls between the key frames at 2 s and 3 s, with no stop time. The printed time and
// sync-point flag of the first video frame show where reading begins.
reader.SetTimeInterval(t0.AddSeconds(2.5), null);
reader.Start();
var counts = new Dictionary<MajorFormat, int>();
MediaFrame frame, first = null;
// Reading ends at the EndOfStream frame. Its first data byte is printed as the
// EndOfStreamDescription.
while ((frame = reader.Read()).MajorFormat != MajorFormat.EndOfStream)
{
    // Non-video frames assign null, so first stays unset until the first video frame arrives. With
    // no video at all it stays null, and the summary line would throw.
    first ??= frame.MajorFormat == MajorFormat.Video ? frame : null;
    counts[frame.MajorFormat] = counts.GetValueOrDefault(frame.MajorFormat) + 1;
}
Console.WriteLine($"Read from 10:00:02.500: first video {first.StartTime:HH:mm:ss.fff} (sync point {first.IsSyncPoint}), {string.Join(", ", counts.Select(c => $"{c.Value} {c.Key}"))}, then {(EndOfStreamDescription)frame.Data[0]}");

// Limiting: the same recording read at no more than 5 frames per second and 20 kB/s.
var frameRateLimiter = new MediaFrameRateLimiter { Limit = 5 };
var dataRateLimiter = new MediaFrameDataRateLimiter { Limit = 20_000 };
// The limiters are handed to the reader and audio is left out; their Is…Limited flags are read
// after the whole recording has gone through.
var limited = new MultipleFileReader(store, types, handler, dataRateLimiter, frameRateLimiter) { IsAudioRequested = false };
limited.SetTimeInterval(t0, null);
limited.Start();
int video = 0;
while ((frame = limited.Read()).MajorFormat != MajorFormat.EndOfStream)
{
    video += frame.MajorFormat == MajorFormat.Video ? 1 : 0;
}
Console.WriteLine($"Limited read: {video} of 150 video frames (frame rate limited {frameRateLimiter.IsFrameRateLimited}, data rate limited {dataRateLimiter.IsDataRateLimited})");

// Index: generated again from the first media file, then searched for sync points.
var (mediaFile, indexFile) = store.Files[0];
// ChangeExtension turns "recording0.idx" into "recording0.generated.idx", so the written index is
// left untouched.
var generated = Path.ChangeExtension(indexFile, ".generated.idx");
using (var indexWriter = new BinaryWriter(File.Create(generated)))
using (var mediaReader = new BinaryReader(File.OpenRead(mediaFile)))
{
    // Builds the index again from the media file alone.
    new IndexGenerator(handler).CreateIndex(indexWriter, mediaReader);
}
using (var indexReader = new BinaryReader(File.OpenRead(generated)))
{
    var index = new IndexFormatReader(indexReader);
    Console.WriteLine($"Index of {Path.GetFileName(mediaFile)}: {index.StartTime:HH:mm:ss.fff} - {index.StopTime:HH:mm:ss.fff}");
    // Key frames lie at whole seconds, so both 0.5 s and 1.7 s fall between key frames; each
    // returned sync-point header is printed.
    foreach (var header in new IndexSearcher(index).GetMultipleSyncPointFrame(MajorFormat.Video, new[] { t0.AddSeconds(0.5), t0.AddSeconds(1.7) }))
    {
        Console.WriteLine($"  sync point: {header}");
    }
}

// Metadata: application data split off into a metadata file and read back; the media goes to a list.
var mediaFrames = new List<MediaFrame>();
// The splitter is given a sink for the media and a metadata writer that takes its files from the
// store.
var splitter = new MetadataSplitter(new FrameSink(mediaFrames), new MetadataFileWriter(store));
splitter.Start();
splitter.Write(new MediaFrame(MajorFormat.StartOfStream, FrameType.Unknown, false, t0, Array.Empty<byte>()));
for (int i = 0; i < 3; i++)
{
    splitter.Write(Video(i));
    // Each application data frame carries a small XML event, one per second from the base time.
    splitter.Write(new MediaFrame(MajorFormat.ApplicationData, FrameType.KeyFrame, false, t0.AddSeconds(i), System.Text.Encoding.UTF8.GetBytes($"<event id=\"{i}\"/>")));
}
// The end-of-stream frame closes the stream before Stop.
splitter.Write(MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfStream));
splitter.Stop();
Console.WriteLine($"Media sink got {mediaFrames.Count} frames");
var metadataReader = new MetadataFileReader(store);
// The reader gets metadata files from the store's GetMetadataStream, which hands them out in
// creation order, whatever the time asked for.
metadataReader.SetTimeInterval(t0, t0.AddMinutes(1));
metadataReader.Start();
while ((frame = metadataReader.Read()).MajorFormat != MajorFormat.EndOfStream)
{
    Console.WriteLine($"Metadata {frame.StartTime:HH:mm:ss}: {System.Text.Encoding.UTF8.GetString(frame.GetData())}");
}

// Digital signature: the simple checksum of a frame, checked against its data and a changed copy.
var signed = Video(3);
// The checksum is computed over frame 3, which holds 2003 zero bytes. It is then checked against
// the frame's own data and against 10 zero bytes with the same time.
uint signature = SimpleChecksumDigitalSignature.CalculateDigitalSignature(signed);
Console.WriteLine($"Checksum {signature:X8}: as stored {SimpleChecksumDigitalSignature.VerifyDigitalSignature(signed.GetData(), signed.StartTime, signature)}, " +
    $"shortened {SimpleChecksumDigitalSignature.VerifyDigitalSignature(new byte[10], signed.StartTime, signature)}");


// Streaming: the recording looped as a live stream at its own pace, audio dropped, frames encrypted and decrypted
// through CA.Core's AES service across an asynchronous buffer, with diagnostics at the end.
var aes = new CA.Core.Security.Cryptography.AesEncryptionService();
var key = aes.GenerateEncryptionKey();
var receivedFrames = new List<MediaFrame>();
// The chain is built from its end, since each filter's Output must exist before it. The
// diagnostics filter reports once a second and passes frames to the list.
var diagnostics = new DiagnosticFilter(new TimeSource(), types) { Output = new FrameSink(receivedFrames), UpdateInterval = TimeSpan.FromSeconds(1) };
diagnostics.DiagnosticUpdate += (_, e) => Console.WriteLine($"Diagnostics: {e.Information.ToString().ReplaceLineEndings(" ")}");
var firstVideo = new OnFirstVideoFrameWriteFilter { Output = new StreamMetricsFilter { Output = diagnostics }, OnFirstVideoFrame = f => Console.WriteLine($"First live video frame at {f.StartTime:HH:mm:ss.fff}") };
// Holds up to 10 frames between threads. With doFlushOnStop, frames still queued are passed on at
// Stop instead of being dropped.
var buffer = new AsynchronousFrameBuffer(10, doFlushOnStop: true) { Output = new MediaFrameDecryptionFilter(aes, key) { Output = firstVideo } };
// Audio is dropped before encryption, and encryption and decryption use the same key on either
// side of the buffer.
var discarder = new MediaFrameDiscarder(types, discardAudio: true, discardApplicationData: false) { Output = new MediaFrameEncryptionFilter(aes, key) { Output = buffer } };
// Frames enter here: time adjustment, then waiting for each frame's start time, then discarding,
// encryption, buffer, decryption, the first-video callback, metrics, diagnostics and the list.
var live = new LiveTimeAdjustmentFilter { Output = new MediaFrameStartTimeWaitFilter { Output = discarder } };
// The factory runs for each pass over the recording and opens a new FileSource and reader over the
// first file pair each time.
var looping = new FileLoopingFilter(() =>
{
    var file = new FileSource(store.Files[0]);
    return new FileLoopingFilters { SourceFilter = file, ReadFilter = new FileFormatReader(new MediaFormatReader(handler, file.Media), new IndexFormatReader(file.Index), types, handler) };
});
looping.Start();
live.Start();
// 130 reads can run past the end of the first file, and the looping filter then starts over.
for (int i = 0; i < 130; i++)
{
    live.Write(looping.Read());
}
// EndStreaming ends the source before Stop runs down the chain and flushes the buffer.
looping.EndStreaming();
live.Stop();
Console.WriteLine($"Live stream: {receivedFrames.Count} of 130 frames passed on in real time without audio");

// Splitting: one stream fanned out to a reader that joins late and starts from the pre-roll.
var fanOut = new MediaFrameSplitter(types, new PreRollBuffer());
fanOut.Start();
// The media type data is sent as a metadata frame before any video.
fanOut.Write(new MediaFrame(MajorFormat.Metadata, FrameType.Unknown, false, t0, mediaType.Data));
for (int i = 0; i < 30; i++)
{
    // 30 frames span 0 s to 1.16 s, with key frames at i = 0 and 25.
    fanOut.Write(Video(i));
}
// The reader joins after 30 frames. The lambda gets a frame count and a byte count and returns
// true once the frames exceed 100. Disposing the reader ends its use of the splitter.
using (var lateReader = fanOut.GetSplitterOutput(true, TimeSpan.FromSeconds(1), (frames, bytes) => frames > 100))
{
    fanOut.Write(Video(30));
    // Stop comes before the read loop, so the reader's frames end with an end-of-stream frame and
    // the loop finishes.
    fanOut.Stop();
    var preRoll = 0;
    while ((frame = lateReader.Read()).MajorFormat != MajorFormat.EndOfStream)
    {
        preRoll += frame.PreRoll ? 1 : 0;
    }
    Console.WriteLine($"Late reader got {preRoll} pre-roll frames; a lost connection is reported as '{new Axis.MediaStreaming.MediaExceptions.NetworkMediaException("lost").GetStreamingEventType().GetEventTypeExtendedMessage()}'");
}

// Transcoding: the recording re-encoded from 10:00:01 on, with one redacted box; the outside codecs are stand-ins.
var transcoded = new List<MediaFrame>();
var redaction = new Shared.VideoProcessing.FrameProcessing.VideoRedactionConfiguration();
// One bounding box with a single key-frame state at the base time.
redaction.BoundingBoxStates.Add(new() { KeyFrameStates = { new() { TimeStamp = t0, PositionX = 0.1, PositionY = 0.1, SizeX = 0.2, SizeY = 0.3 } } });
// Transcodes to H.264 from 1 s after the base time, with the redaction configuration applied.
var transcoder = new Shared.VideoProcessing.Transcoding.MediaFrameTranscodingFilter(types, new Axis.MediaStreaming.Codecs.Av1.Obu.ObuService(), t0.AddSeconds(1),
    new Shared.VideoProcessing.Transcoding.TranscodingConfiguration { VideoEncodingFormat = Shared.VideoProcessing.Transcoding.TranscodingVideoEncodingFormat.H264, VideoRedactionConfiguration = redaction })
{ Output = new FrameSink(transcoded) };
// Reads the first 2 s of the recording and feeds every frame to the transcoder until end of
// stream.
var source = new MultipleFileReader(store, types, handler);
source.SetTimeInterval(t0, t0.AddSeconds(2));
source.Start();
transcoder.Start();
while ((frame = source.Read()).MajorFormat != MajorFormat.EndOfStream)
{
    transcoder.Write(frame);
}
transcoder.Stop();
// The first transcoded frame is read as the media type frame and the second gives the first media
// time; video and key frames are counted over all output.
var transcodedTypes = types.GetMediaTypes(transcoded[0]);
Console.WriteLine($"Transcoded: {string.Join(", ", transcodedTypes.Select(t => $"{t.MajorFormat} {(t.MajorFormat == MajorFormat.Video ? t.VideoEncoding : t.AudioEncoding)}"))}; " +
    $"{transcoded.Count(f => f.MajorFormat == MajorFormat.Video)} video frames from {transcoded[1].StartTime:HH:mm:ss.fff}, {transcoded.Count(f => f.IsSyncPoint && f.MajorFormat == MajorFormat.Video)} key frames");

// Export: the first two seconds of the recording to a container file (a stand-in layout), with a playlist and event metadata.
var exportFolder = Path.GetDirectoryName(store.Files[0].Media);
var exportFile = Path.Combine(exportFolder, "export.asf");
var exportAttributes = new AxisExportAttributes("1", "camera-1", "Entrance", FilePlayerTiltOrientation.Wall, "Motion", t0, t0.AddSeconds(2), null, null, "Example export", true, false, FilePlayerQuality.High);
// The writer calls back with its filter. The callback starts it, feeds the first 2 s of the
// recording, stops it and returns a completed task, because its work is synchronous; the token is
// not used.
await new AsfContainerWriter(types, exportAttributes).WriteContainerAsync(exportFile, (filter, ct) =>
{
    var exportReader = new MultipleFileReader(store, types, handler);
    exportReader.SetTimeInterval(t0, t0.AddSeconds(2));
    exportReader.Start();
    filter.Start();
    while ((frame = exportReader.Read()).MajorFormat != MajorFormat.EndOfStream)
    {
        filter.Write(frame);
    }
    filter.Stop();
    return Task.CompletedTask;
}, CancellationToken.None);
using (var playlist = File.Create(Path.Combine(exportFolder, "export.asx")))
{
    // With stripFilePath the playlist names the export file without its folder.
    AsxPlaylist.CreatePlaylist(playlist, "Entrance export", new[] { exportFile }, stripFilePath: true);
}
// One duration event from 0 s to 1.5 s, written as JSON by Json.NET.
var exportMetadata = new ExportMetadata { DurationEvents = new() { new() { Name = "Motion", StartTime = t0, StopTime = t0.AddSeconds(1.5) } } };
// Counts the lines of the export file that begin with "Sample ".
Console.WriteLine($"Exported {File.ReadLines(exportFile).Count(l => l.StartsWith("Sample ", StringComparison.Ordinal))} samples; metadata {Newtonsoft.Json.JsonConvert.SerializeObject(exportMetadata)}");

// VAPIX streaming: stream URLs for a camera, and half a second of live H.264 and M-JPEG from it (the camera is a stand-in).
var camera = new AxisCamera("camera.example", 0, 80, 443, 5, "viewer", "password", null, SchemaMode.Http);
// The key frame interval of 25 at 25 fps asks for one key frame per second.
var h264 = new VapixMediaStreamConfiguration(new VideoConfiguration(new VideoView(0), new VideoEncodingConfiguration(VideoEncoding.H264, "1280x720", keyFrameInterval: 25), 25), AudioRequest.NoAudio, false);
var mjpeg = new VideoConfiguration(new VideoView(0), new VideoEncodingConfiguration(VideoEncoding.MJpeg, "640x360"), 10);
Console.WriteLine($"RTSP: {VapixRtspUrlBuilder.GetLiveUrl(h264, camera)}");
Console.WriteLine($"M-JPEG: {VapixMjpegUrlBuilder.GetUrl(camera, mjpeg)}");
var creator = new VapixFilterThreadCreator(new Axis.MediaStreaming.RtspClient.HttpConnection.HttpRtspClientInitializerService(), "VideoProcessingExample",
    TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), new Axis.MediaStreaming.TimeMapping.ClockDriftSettings(TimeSpan.FromSeconds(1)), 100, 100);
// Each configuration gets its own filter thread into a new list. It runs for half a second and is
// disposed at the end of the using block.
foreach (var configuration in new[] { h264, new VapixMediaStreamConfiguration(mjpeg, AudioRequest.NoAudio, false) })
{
    var liveFrames = new List<MediaFrame>();
    using (var filterThread = creator.Create(new FrameSink(liveFrames), camera, configuration))
    {
        filterThread.Start();
        Thread.Sleep(500);
    }
    // The first received frame is read as the media type frame, so the count leaves it out. With
    // no frames received, liveFrames[0] throws.
    Console.WriteLine($"Live {types.GetMediaTypes(liveFrames[0])[0].VideoEncoding}: {liveFrames.Count - 1} frames in 0.5 s");
}

/// <summary>
/// Keeps recording, index and metadata files in one folder, as the host application does, and
/// finds a file pair by the start time in its index.
/// </summary>
internal sealed class FolderRecordingStore(string folder) : IRecordingStreamProvider, IRecordingStreamSearcher, IMetadataStreamSearcher
{
    /// <summary>
    /// How many metadata files GetMetadataStream has handed out; it only grows.
    /// </summary>
    private int metadataFilesRead;

    public event EventHandler<EventArgs> RenewalRequested;

    /// <summary>
    /// Media and index paths in creation order; the position in the list gives the number in the
    /// file names.
    /// </summary>
    public List<(string Media, string Index)> Files { get; } = new();

    public List<string> MetadataFiles { get; } = new();

    /// <summary>
    /// Equals the number of files created so far.
    /// </summary>
    public FileWriterId CurrentFileWriterId => new(Files.Count);

    /// <summary>
    /// Adds a new pair named by the current count and creates only its media file;
    /// preallocationSize is not used.
    /// </summary>
    public Stream ProvideMediaStream(long preallocationSize = 0)
    {
        string name = Path.Combine(folder, $"recording{Files.Count}");
        Files.Add((name + ".med", name + ".idx"));
        return File.Create(Files[^1].Media);
    }

    /// <summary>
    /// Creates the index of the newest pair, so it must follow ProvideMediaStream; on an empty list
    /// Files[^1] throws.
    /// </summary>
    public Stream ProvideIndexStream() => File.Create(Files[^1].Index);

    public Stream ProvideMetadataStream()
    {
        MetadataFiles.Add(Path.Combine(folder, $"metadata{MetadataFiles.Count}{MetadataFileFormatHandler.DefaultFileNameSuffix}"));
        return File.Create(MetadataFiles[^1]);
    }

    public void RequestRenewal() => RenewalRequested?.Invoke(this, EventArgs.Empty);

    public void ResetStreams()
    {
    }

    /// <summary>
    /// Opens each index to read its start time and picks the last file that starts at or before the
    /// time. For files starting at 0 s, 2 s and 4 s, 2.5 s gives the second.
    /// </summary>
    public RecordingStreamPair TryGetRecordingStreamPair(DateTime timestamp) =>
        Open(Files.LastOrDefault(f => StartTime(f.Index) <= timestamp));

    /// <summary>
    /// Picks the first file that starts after the time and no later than stopTime.
    /// </summary>
    public RecordingStreamPair TryGetContinuedRecordingStreamPair(DateTime timestamp, DateTime stopTime) =>
        Open(Files.FirstOrDefault(f => StartTime(f.Index) is var start && start > timestamp && start <= stopTime));

    /// <summary>
    /// The time is ignored. Files come in creation order, one per call, then null once all have
    /// been given.
    /// </summary>
    public Stream GetMetadataStream(DateTime timestamp) =>
        metadataFilesRead < MetadataFiles.Count ? File.OpenRead(MetadataFiles[metadataFilesRead++]) : null;

    private static DateTime StartTime(string indexFile)
    {
        using var reader = new BinaryReader(File.OpenRead(indexFile));
        return new IndexFormatReader(reader).StartTime;
    }

    /// <summary>
    /// When no file matched, LastOrDefault and FirstOrDefault give a default tuple whose Media is
    /// null, and null is returned.
    /// </summary>
    private static RecordingStreamPair Open((string Media, string Index) file) =>
        file.Media == null ? null : new RecordingStreamPair(File.OpenRead(file.Media), File.OpenRead(file.Index));
}

/// <summary>Keeps the frames written to it.</summary>
internal sealed class FrameSink(List<MediaFrame> frames) : IFlushableMediaFrameWriteFilter
{
    public void Write(MediaFrame item) => frames.Add(item);

    public void Start()
    {
    }

    public void Stop()
    {
    }

    public void Flush()
    {
    }

    /// <summary>
    /// The hash code tells one sink instance from another.
    /// </summary>
    public FilterInfo GetFilterInfo() => new(nameof(FrameSink), GetHashCode());
}

/// <summary>Opens a recorded file pair as the source of a looped stream.</summary>
internal sealed class FileSource((string Media, string Index) file) : ISourceFilter
{
    /// <summary>
    /// Both files are opened when the source is constructed, not in Start.
    /// </summary>
    public BinaryReader Media { get; } = new(File.OpenRead(file.Media));

    public BinaryReader Index { get; } = new(File.OpenRead(file.Index));

    public void Start()
    {
    }

    /// <summary>
    /// Closes both readers; AbortStreaming does the same.
    /// </summary>
    public void EndStreaming()
    {
        Media.Dispose();
        Index.Dispose();
    }

    public void AbortStreaming() => EndStreaming();
}
