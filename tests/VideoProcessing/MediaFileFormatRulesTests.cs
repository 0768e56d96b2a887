/*
 * Checks the rules of the recorded-file format through its writers, readers and helpers. It covers
 * index generation and sync-point search across sections, a reader crossing from one section into
 * the next, and metadata split into renewable files, including renewal locking. It also tests
 * file-split thresholds, frame-rate and data-rate limiting, the checksum signature, a version 2
 * audio layout, and header and version checks. Recordings come from the MediaFileFormatTests
 * helpers or are built by hand, and streams are copied into fresh MemoryStreams so that readers
 * start at position zero.
 */
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Shared.VideoProcessing.MediaFileFormat;
using Shared.VideoProcessing.MediaFileFormat.Index;
using Shared.VideoProcessing.MediaFileFormat.Metadata;
using Shared.VideoProcessing.MediaFileFormat.Private;
using Tests.Helpers;
using Xunit;

namespace Tests.VideoProcessing;

public class MediaFileFormatRulesTests
{
    /// <summary>
    /// A fixed UTC base time; the metadata and limiter tests count seconds from it.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 25, 10, 0, 0, DateTimeKind.Utc);
    private readonly MediaFileFormatTests recording = new();
    /// <summary>
    /// One handler, built on a frame conversion service, is shared by each test's readers, writers
    /// and index generator.
    /// </summary>
    private readonly MediaFileFormatHandler handler = new(new StoredFrameConversionService(new AxisMediaTypeService()));

    [Fact]
    public void IndexGeneratedFromAMediaFileFindsTheSyncPointBeforeATime()
    {
        // Only the media stream is kept; the index is then generated from that media alone.
        var (media, _) = recording.WriteRecording(12);
        var index = new MemoryStream();
        new IndexGenerator(handler).CreateIndex(new BinaryWriter(index), new BinaryReader(media));

        var reader = new IndexFormatReader(new BinaryReader(new MemoryStream(index.ToArray())));
        var searcher = new IndexSearcher(reader);
        // The searcher returns, for each requested time, the video sync point at or before it; the
        // expected 7 to 5 and 11 to 10 match sync points at multiples of five.
        var found = searcher.GetMultipleSyncPointFrame(MajorFormat.Video, new[] { MediaFileFormatTests.Video(7).StartTime, MediaFileFormatTests.Video(11).StartTime });

        // The generated index's StartTime is that of the first video frame.
        Assert.Equal(MediaFileFormatTests.Video(0).StartTime, reader.StartTime);
        Assert.Equal(new[] { MediaFileFormatTests.Video(5).StartTime, MediaFileFormatTests.Video(10).StartTime }, found.Select(h => h.Time));
        Assert.All(found, h => Assert.True(h.IsSyncPoint));
    }

    /// <summary>Section one: video 0 to 10 with audio 0 to 9, ending on key frame 10; section two: video and audio 20 to 29, ending on audio.</summary>
    private (MemoryStream Media, MemoryStream Index) TwoSectionRecording()
    {
        var media = new MemoryStream();
        var index = new MemoryStream();
        // The value AddMediaFrame returns becomes each entry's Index, which keeps the index and
        // media streams in step.
        var mediaWriter = new MediaFormatWriter(handler, new BinaryWriter(media));
        var indexWriter = new IndexFormatWriter(new BinaryWriter(index));
        // The first range is 0 to 9 plus 10, so frame 10 gets no audio partner; the gap from 10 to
        // 20 separates the sections in time.
        foreach (var section in new[] { Enumerable.Range(0, 10).Append(10), Enumerable.Range(20, 10) })
        {
            // Every section is opened and closed in the index and begins with its own media type
            // frame.
            indexWriter.StartSection();
            var frames = section.SelectMany(i => i == 10 ? new[] { MediaFileFormatTests.Video(i) } : new[] { MediaFileFormatTests.Video(i), MediaFileFormatTests.Audio(i) });
            foreach (var frame in frames.Prepend(recording.MediaTypeFrame()))
            {
                indexWriter.AddFrame(new IndexFrameHeader
                {
                    Time = frame.StartTime, MajorFormat = frame.MajorFormat, IsSyncPoint = frame.IsSyncPoint, MediaSize = (uint)frame.Data.Length, Index = mediaWriter.AddMediaFrame(frame),
                });
            }
            indexWriter.CloseSection();
        }
        // Both streams are copied so that callers read them from position zero.
        return (new MemoryStream(media.ToArray()), new MemoryStream(index.ToArray()));
    }

    [Fact]
    public void IndexSearchFindsSyncPointsInEachSectionAndAfterTheEnd()
    {
        var (_, index) = TwoSectionRecording();
        var searcher = new IndexSearcher(new IndexFormatReader(new BinaryReader(index)));

        // Requests 7, 10, 27, 7 and a time an hour later. Answers come back in request order, a
        // repeated or earlier time is answered again, and a time past the end maps to the last
        // sync point, 25.
        var found = searcher.GetMultipleSyncPointFrame(MajorFormat.Video, new[] { 7, 10, 27, 7 }.Select(i => MediaFileFormatTests.Video(i).StartTime).Append(T0.AddHours(1)).ToList());

        Assert.Equal(new[] { 5, 10, 25, 5, 25 }.Select(i => (DateTime?)MediaFileFormatTests.Video(i).StartTime), found.Select(h => h?.Time));
        Assert.All(found, h => Assert.Equal(MajorFormat.Video, h.MajorFormat));
    }

    [Fact]
    public void RecordingReaderStartedAtTheEndOfASectionGoesOnIntoTheNext()
    {
        var (media, index) = TwoSectionRecording();
        var reader = new FileFormatReader(new MediaFormatReader(handler, new BinaryReader(media)), new IndexFormatReader(new BinaryReader(index)), new AxisMediaTypeService(), handler);
        reader.Start();
        // Video 10 is the last frame of section one, so the reader must carry on into section two
        // instead of stopping; 10 is followed by 20 to 29.
        reader.SetStartTime(MediaFileFormatTests.Video(10).StartTime);

        var video = MediaFileFormatTests.ReadAll(reader).Where(f => f.MajorFormat == MajorFormat.Video).Select(f => f.StartTime);

        Assert.Equal(new[] { 10 }.Concat(Enumerable.Range(20, 10)).Select(i => MediaFileFormatTests.Video(i).StartTime), video);
    }

    [Fact]
    public void MetadataSplitterWritesApplicationDataToRenewedMetadataFilesThatAreReadBackOverTheInterval()
    {
        var store = new RecordingStore();
        var media = new FrameList();
        // Video passes on to the FrameList, while application data goes to the metadata writer
        // backed by the in-memory store.
        var splitter = new MetadataSplitter(media, new MetadataFileWriter(store));
        splitter.Start();
        splitter.Write(new MediaFrame(MajorFormat.StartOfStream, FrameType.Unknown, false, T0, Array.Empty<byte>()));
        for (int i = 0; i < 4; i++)
        {
            // A renewal before frame 2 closes the first metadata file after data bytes 0 and 1 and
            // opens a second one for 2 and 3, which gives two files.
            if (i == 2)
            {
                store.RequestRenewal();
            }
            splitter.Write(MediaFileFormatTests.Video(i));
            splitter.Write(new MediaFrame(MajorFormat.ApplicationData, FrameType.KeyFrame, false, T0.AddSeconds(i), new[] { (byte)i }));
        }
        splitter.Write(MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfStream));
        splitter.Stop();

        var reader = new MetadataFileReader(store);
        // The interval ends at 2.5 s, so the data at 0, 1 and 2 s is returned from both files in
        // turn, followed by an end-of-stream frame marked EndOfTimeInterval.
        reader.SetTimeInterval(T0, T0.AddSeconds(2.5));
        reader.Start();
        var metadata = MediaFileFormatTests.ReadAll(reader);

        Assert.Equal(2, store.MetadataFileCount);
        Assert.Equal(4, media.Count(f => f.MajorFormat == MajorFormat.Video));
        // Data written as ApplicationData reads back with the MetadataInfo format.
        Assert.Equal(new byte[] { 0, 1, 2 }, metadata.SkipLast(1).Select(f => f.Data[0]));
        Assert.Equal(T0.AddSeconds(2), metadata[2].StartTime);
        Assert.All(metadata.SkipLast(1), f => Assert.Equal(MajorFormat.MetadataInfo, f.MajorFormat));
        Assert.Equal(EndOfStreamDescription.EndOfTimeInterval, (EndOfStreamDescription)metadata[^1].Data[0]);
    }

    private static readonly MediaFrame StartOfStream = new(MajorFormat.StartOfStream, FrameType.Unknown, false, T0, Array.Empty<byte>());

    [Fact]
    public void MetadataFileWriterOpensFilesOnlyWithinAStreamAndNoneOnceDisposed()
    {
        var store = new RecordingStore();
        var writer = new MetadataFileWriter(store);
        var data = new MediaFrame(MajorFormat.ApplicationData, FrameType.KeyFrame, false, T0, new byte[] { 1 });
        writer.Start();

        // Data before any start of stream opens no file. The first start of stream opens file one.
        // After end of stream, the renewal and the data open nothing, and the second start of
        // stream opens file two. After Dispose a renewal opens none, so the count is 2.
        writer.Write(data);
        writer.Write(StartOfStream);
        writer.Write(MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfStream));
        store.RequestRenewal();
        writer.Write(data);
        writer.Write(StartOfStream);
        writer.Dispose();
        store.RequestRenewal();

        Assert.Equal(2, store.MetadataFileCount);
    }

    [Fact]
    public async Task MetadataFileRenewalFromAnotherThreadWaitsForTheWriteInProgress()
    {
        var store = new RecordingStore();
        // RunContinuationsAsynchronously keeps the test's continuation off the writer thread,
        // which is still blocked inside BeforeMetadataStream.
        var providing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var release = new ManualResetEventSlim();
        int calls = 0;
        store.BeforeMetadataStream = () =>
        {
            // Only the first call blocks: it signals that the write is inside the store and waits
            // for release, while the renewal's own call passes straight through.
            if (Interlocked.Increment(ref calls) == 1)
            {
                providing.SetResult();
                release.Wait();
            }
        };
        var writer = new MetadataFileWriter(store);
        writer.Start();

        // LongRunning gives each blocking call its own thread, so the waits do not hold up pool
        // threads.
        var starting = Task.Factory.StartNew(() => writer.Write(StartOfStream), TaskCreationOptions.LongRunning);
        await providing.Task;
        var renewal = Task.Factory.StartNew(store.RequestRenewal, TaskCreationOptions.LongRunning);
        // The renewal must not finish within 200 ms while the write is in progress; finishing in
        // that window would mean it ran alongside the write.
        bool renewedDuringTheWrite = await Task.WhenAny(renewal, Task.Delay(200)) == renewal;
        release.Set();
        await Task.WhenAll(starting, renewal);

        Assert.False(renewedDuringTheWrite);
        // Once released, the renewal completes and opens the second file.
        Assert.Equal(2, store.MetadataFileCount);
    }

    [Fact]
    public void FilesShouldBeSplitAtTheDesiredSizeAndMustBeAtTheRequiredSize()
    {
        // Each fake writer reports the given value as CurrentPosition.
        static IMediaFormatWriter At(long position) => Fake<IMediaFormatWriter>.Create(("CurrentPosition", position));
        var strategy = new FileSizeSplittingStrategy(1000, 5000);
        var extended = new FileSizeSplittingStrategyExtended(1000, 5000);

        // With thresholds 1000 and 5000, position 999 needs no split, 1000 reaches the desired
        // size and 5000 the required one; both strategy classes must give the same answers.
        foreach (var (position, should, must) in new[] { (999L, false, false), (1000L, true, false), (5000L, true, true) })
        {
            Assert.Equal((should, must), (strategy.ShouldSplitFile(At(position)), strategy.MustSplitFile(At(position))));
            Assert.Equal((should, must), (extended.ShouldSplitFile(At(position)), extended.MustSplitFile(At(position))));
        }
    }

    [Fact]
    public void FrameRateLimiterThinsTheVideoThatARecordingReaderReturns()
    {
        var (media, index) = recording.WriteRecording(50);
        var limiter = new MediaFrameRateLimiter { Limit = 5 };
        var reader = new FileFormatReader(new MediaFormatReader(handler, new BinaryReader(media)), new IndexFormatReader(new BinaryReader(index)),
            new AxisMediaTypeService(), handler, videoFrameRateLimiter: limiter);
        // Audio is switched off so that only video passes through the limiter.
        reader.IsAudioRequested = false;
        reader.Start();

        var video = MediaFileFormatTests.ReadAll(reader).Where(f => f.MajorFormat == MajorFormat.Video).ToList();

        Assert.True(limiter.IsFrameRateLimited);
        // The kept count is only checked to lie between 5 and 25, and the first frame kept must be
        // a sync point; Reset clears the limited flag.
        Assert.InRange(video.Count, 5, 25);
        Assert.True(video[0].IsSyncPoint);
        limiter.Reset();
        Assert.False(limiter.IsFrameRateLimited);
    }

    [Fact]
    public void DataRateLimiterDropsFramesUntilTheNextSyncPoint()
    {
        var limiter = new MediaFrameDataRateLimiter { Limit = 10000 };
        // Frames of 1000 bytes at 0 and 1 s stay under the limit of 10000, while a 1000000-byte
        // frame at 2 s does not.
        limiter.Include(T0, true, 1000);
        limiter.Include(T0.AddSeconds(1), false, 1000);

        Assert.False(limiter.ShouldInclude(T0.AddSeconds(2), false, 1000000));
        limiter.Exclude(T0.AddSeconds(2), false, 1000000);
        // Once a frame is excluded, later non-sync frames are refused however small they are,
        // until a sync frame arrives at 4 s.
        Assert.False(limiter.ShouldInclude(T0.AddSeconds(3), false, 10));
        // Including a frame that ShouldInclude refused throws, and so does a second Include at the
        // same time.
        Assert.Throws<GeneralMediaException>(() => limiter.Include(T0.AddSeconds(3), false, 10));
        Assert.True(limiter.ShouldInclude(T0.AddSeconds(4), true, 1000));
        limiter.Include(T0.AddSeconds(4), true, 1000);
        Assert.Throws<GeneralMediaException>(() => limiter.Include(T0.AddSeconds(4), true, 1000));
        Assert.True(limiter.IsDataRateLimited);
    }

    [Fact]
    public void DataRateCalculatorSmoothsSizeAndInterval()
    {
        var calculator = new DataRateCalculator(0.5);
        calculator.Append(T0, 500);
        calculator.Append(T0.AddSeconds(1), 1000);
        calculator.Append(T0.AddSeconds(4), 3000);

        // Both steps after the first sample run at 1000 bytes per second (1000 over 1 s, then 3000
        // over 3 s), which gives the expected 1000.
        Assert.Equal(1000.0, calculator.CurrentDataRate);
    }

    [Fact]
    public void SimpleChecksumTellsUnchangedModifiedAndMissingSignatures()
    {
        var frame = MediaFileFormatTests.Video(1);
        var signature = SimpleChecksumDigitalSignature.CalculateDigitalSignature(frame);

        Assert.Equal(DigitalSignatureResult.Ok, SimpleChecksumDigitalSignature.VerifyDigitalSignature(frame.GetData(), frame.StartTime, signature));
        // Changed data gives Modified, and a stored signature of 0 gives NotFound.
        Assert.Equal(DigitalSignatureResult.Modified, SimpleChecksumDigitalSignature.VerifyDigitalSignature(new byte[5], frame.StartTime, signature));
        Assert.Equal(DigitalSignatureResult.NotFound, SimpleChecksumDigitalSignature.VerifyDigitalSignature(frame.GetData(), frame.StartTime, 0));
    }

    [Fact]
    public void Version2AacHbrAudioIsReadWithoutItsAuHeader()
    {
        var media = new MemoryStream();
        var writer = new BinaryWriter(media);
        // The file is written by hand in the version 2 layout: a version word, then for each frame
        // a uint format, a bool sync flag, the time as DateTime.ToBinary, a uint 0, a uint length
        // and the data.
        writer.Write((uint)MediaFileFormatVersion.Version2);
        void Frame(MajorFormat format, bool syncPoint, int i, byte[] data)
        {
            writer.Write((uint)format);
            writer.Write(syncPoint);
            writer.Write(T0.AddMilliseconds(40 * i).ToBinary());
            writer.Write(0u);
            writer.Write((uint)data.Length);
            writer.Write(data);
        }
        Frame(MajorFormat.MediaType, true, 0, new AxisMediaTypeService().CreateMediaTypeFrame(new[]
        {
            new AxisMediaType(MajorFormat.Video, VideoEncoding.H264), new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.AacHbr),
        }).GetData());
        for (int i = 0; i < 3; i++)
        {
            Frame(MajorFormat.Video, i == 0, i, new byte[100]);
            // Each 64-byte AacHbr audio frame is expected back as 60 bytes, so the reader drops 4
            // bytes of AU header from every frame in this version.
            Frame(MajorFormat.Audio, true, i, new byte[64]);
        }
        var index = new MemoryStream();
        // The index is generated from a copy of the media so that the reader below gets its own
        // stream starting at position zero.
        new IndexGenerator(handler).CreateIndex(new BinaryWriter(index), new BinaryReader(new MemoryStream(media.ToArray())));

        var reader = new FileFormatReader(new MediaFormatReader(handler, new BinaryReader(new MemoryStream(media.ToArray()))),
            new IndexFormatReader(new BinaryReader(new MemoryStream(index.ToArray()))), new AxisMediaTypeService(), handler);
        reader.Start();
        var audio = MediaFileFormatTests.ReadAll(reader).Where(f => f.MajorFormat == MajorFormat.Audio).ToList();

        Assert.Equal(3, audio.Count);
        Assert.All(audio, frame => Assert.Equal(60, frame.Data.Length));
    }

    [Fact]
    public void ReadersRejectBadHeadersAndUnsupportedVersions()
    {
        // Writes the given uints one after another and rewinds, giving a header for the readers to
        // parse.
        static BinaryReader File(params uint[] values)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            Array.ForEach(values, writer.Write);
            stream.Position = 0;
            return new BinaryReader(stream);
        }

        // The expected outcomes: an empty stream is a general error, a first word of 1 is an
        // unsupported media version, and 5 then 99 is a general error. A first word of 7 is an
        // unsupported index version and 3 an unsupported metadata version.
        Assert.Throws<GeneralMediaException>(() => new MediaFormatReader(handler, File()).GetFrame());
        Assert.Throws<UnsupportedVersionMediaException>(() => new MediaFormatReader(handler, File(1, 0)).GetFrame());
        Assert.Throws<GeneralMediaException>(() => new MediaFormatReader(handler, File(5, 99, 0)).GetFrame());
        Assert.Throws<UnsupportedVersionMediaException>(() => new IndexFormatReader(File(7)).Read());
        Assert.Throws<UnsupportedVersionMediaException>(() => new MetadataFormatReader(File(3, 0)).GetFrame());
        var writer = new FileFormatWriter(new MediaFormatWriter(handler, new BinaryWriter(new MemoryStream())), new IndexFormatWriter(new BinaryWriter(new MemoryStream())));
        writer.Start();
        // A video frame as the first frame after Start is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => writer.Write(MediaFileFormatTests.Video(0)));
    }
}
