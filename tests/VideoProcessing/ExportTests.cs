/*
 * Checks the export path to ASF. It covers the container writer and the lower-level writer, fed
 * with frames from the MediaStreamingTests helpers, plus the playlist, the JSON export metadata
 * and the frame-rate attribute. Each test instance gets its own temporary file, deleted in
 * Dispose. The assertions read that file back as text lines that begin with a kind word
 * (MediaType, Sample, Attribute, Signature) and compare what follows it.
 */
using System.Xml.Linq;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Newtonsoft.Json;
using Shared.VideoProcessing.Export;
using Shared.VideoProcessing.Export.Asf;
using Shared.VideoProcessing.Export.MetadataJson;
using Xunit;
using static Tests.VideoProcessing.MediaStreamingTests;

namespace Tests.VideoProcessing;

public class ExportTests : IDisposable
{
    private readonly string file = Path.GetTempFileName();

    public void Dispose() => File.Delete(file);

    /// <summary>
    /// The stop time's DateTimeKind can be chosen because a Local stop time makes the writer throw
    /// once video arrives; the transform table defaults to none.
    /// </summary>
    private static AxisExportAttributes Attributes(byte[] transformTable = null, DateTimeKind stopKind = DateTimeKind.Utc) =>
        new("1", "cam-7", "Entrance", FilePlayerTiltOrientation.Ceiling, "Motion", T0, new DateTime(2026, 12, 25, 11, 0, 0, stopKind),
            new FilePlayerDewarpAttributes(972, 0, 1944), transformTable, "Door opened", true, false, FilePlayerQuality.High);

    /// <summary>
    /// Keeps the rest of each line after the kind and a space; for example "Sample 1 0 0 x" with
    /// kind Sample gives "1 0 0 x".
    /// </summary>
    private string[] Lines(string kind) => File.ReadAllLines(file).Where(l => l.StartsWith(kind + " ", StringComparison.Ordinal)).Select(l => l[(kind.Length + 1)..]).ToArray();

    /// <summary>
    /// The writer must be started before frames are written, and starting it again while running
    /// throws.
    /// </summary>
    private AsfWriter StartedWriter(AxisExportAttributes attributes = null)
    {
        var writer = new AsfWriter(Types, file, attributes);
        writer.Start();
        return writer;
    }

    [Fact]
    public async Task AsfContainerWriterExportsSamplesAttributesAndSignature()
    {
        var container = new AsfContainerWriter(Types, Attributes(), new AsfDigitalSignatureAttributes { Password = "secret" });
        await container.WriteContainerAsync(file, (filter, ct) =>
        {
            filter.Start();
            // The media type frame comes first so that the writer knows the streams before any
            // samples arrive.
            new[] { MediaType(), Video(0), Frame(MajorFormat.Audio, 1), Video(2), Frame(MajorFormat.Xml, 2, text: "<x/>") }.ToList().ForEach(filter.Write);
            filter.Stop();
            return Task.CompletedTask;
        }, CancellationToken.None);

        Assert.Equal(new[] { Convert.ToBase64String(MediaType().GetData()) }, Lines("MediaType"));
        // Video lands in stream 1 and audio in stream 2. The second field rises by 400000 per
        // frame index, and the Xml frame adds no sample. The last field of each line is cut off
        // before comparing.
        Assert.Equal(new[] { "1 0 0", "2 400000 0", "1 800000 0" }, Lines("Sample").Select(l => l[..l.LastIndexOf(' ')]));
        Assert.Contains("Axis/StartTime 2026-12-25T10:00:00.0000000Z", Lines("Attribute"));
        Assert.Contains("Axis/StopTime 2026-12-25T11:00:00.0000000Z", Lines("Attribute"));
        Assert.Contains("Axis/FrameWidth 640", Lines("Attribute"));
        Assert.Contains("Axis/FrameRate 25", Lines("Attribute"));
        // The expected [0.5,0,1] equals the dewarp values 972, 0 and 1944 each divided by 1944;
        // the tilt orientation is written as its enum number.
        Assert.Contains("Axis/LensProfile [0.5,0,1]", Lines("Attribute"));
        Assert.Contains("Axis/TiltOrientation 2", Lines("Attribute"));
        // One signature line appears when signature attributes with a password are given; the
        // writer-only tests give none.
        Assert.Single(Lines("Signature"));
    }

    [Fact]
    public void AsxPlaylistListsTheExportedFiles()
    {
        var stream = new MemoryStream();
        // With stripFilePath only file names go into the entries, and the title is the playlist's
        // file name without its extension.
        AsxPlaylist.CreatePlaylist(stream, "/exports/Entrance.asx", new[] { "/exports/part1.asf", "/exports/part2.asf" }, stripFilePath: true);

        // A leading byte order mark is trimmed before the text is parsed as XML.
        var asx = XElement.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
        Assert.Equal("Entrance", asx.Element("TITLE").Value);
        Assert.Equal(new[] { "part1.asf", "part2.asf" }, asx.Elements("ENTRY").Select(e => e.Element("REF").Attribute("HREF").Value));
    }

    [Fact]
    public void ExportMetadataIsWrittenAsJsonWithoutEmptyListsAndReadBack()
    {
        var metadata = new ExportMetadata { PulseEvents = new() { new PulseEvent { Name = "Door", Time = T0 } } };
        var both = new ExportMetadata
        {
            DurationEvents = new() { new DurationEvent { Name = "Motion", StartTime = T0, StopTime = T0.AddSeconds(2) } },
            PulseEvents = metadata.PulseEvents,
        };

        // A list that was never set is left out of the JSON, and times are written in UTC ISO 8601
        // form ending in Z.
        var json = JsonConvert.SerializeObject(metadata);
        var read = JsonConvert.DeserializeObject<ExportMetadata>(JsonConvert.SerializeObject(both));

        Assert.Equal("{\"PulseEvents\":[{\"Name\":\"Door\",\"Time\":\"2026-12-25T10:00:00Z\"}]}", json);
        Assert.Equal("{\"DurationEvents\":[{\"Name\":\"Motion\",\"StartTime\":\"2026-12-25T10:00:00Z\",\"StopTime\":\"2026-12-25T10:00:02Z\"}],\"PulseEvents\":[{\"Name\":\"Door\",\"Time\":\"2026-12-25T10:00:00Z\"}]}",
            JsonConvert.SerializeObject(both));
        Assert.Equal(("Motion", T0, T0.AddSeconds(2)), (read.DurationEvents[0].Name, read.DurationEvents[0].StartTime, read.DurationEvents[0].StopTime));
        Assert.Equal(("Door", T0), (read.PulseEvents[0].Name, read.PulseEvents[0].Time));
    }

    [Fact]
    public void AsfWriterRejectsFramesThatDoNotFitTheRecording()
    {
        // A video frame before any media type frame is refused.
        Assert.Throws<AsfWriteMediaException>(() => StartedWriter().Write(Video(0)));
        var writer = StartedWriter();
        writer.Write(MediaType());
        // Once a media type is written, a second one with a different stream set is refused, and
        // Start on a running writer throws.
        Assert.Throws<AsfWriteMediaException>(() => writer.Write(MediaType(withAudio: false)));
        Assert.Throws<InvalidOperationException>(() => writer.Start());

        var nonSync = StartedWriter();
        nonSync.Write(MediaType());
        nonSync.Write(Video(1));
        Assert.Throws<AsfWriteMediaException>(() => nonSync.Write(Video(2)));

        var early = StartedWriter();
        early.Write(MediaType());
        early.Write(Video(5));
        // A frame earlier than one already written is refused, so times must not go backwards.
        Assert.Throws<AsfWriteMediaException>(() => early.Write(Video(0)));
    }

    [Fact]
    public void AsfWriterStartedAgainWritesOnlyTheNewStreamAndStoresNoBinaryFrames()
    {
        var writer = StartedWriter();
        writer.Write(MediaType());
        // After Stop and Start only the new video-only media type is kept and the Binary frame
        // stores nothing. Sample times keep the 400000-per-index steps, so frame 5 gives 2000000
        // and frame 6 gives 2400000.
        writer.Stop();
        writer.Start();
        new[] { MediaType(withAudio: false), Frame(MajorFormat.Binary, 0), Video(5), Video(6) }.ToList().ForEach(writer.Write);
        writer.Stop();

        Assert.Equal(new[] { Convert.ToBase64String(MediaType(withAudio: false).GetData()) }, Lines("MediaType"));
        Assert.Equal(new[] { "1 2000000 0", "1 2400000 0" }, Lines("Sample").Select(l => l[..l.LastIndexOf(' ')]));
    }

    [Fact]
    public void AsfWriterSplitsTheTransformTableAndNeedsAUtcStopTime()
    {
        // The 140000-byte table is split into attributes of at most 65535 bytes: 65535 + 65535 +
        // 8930 = 140000.
        var writer = StartedWriter(Attributes(new byte[140000]));
        writer.Write(MediaType());
        writer.Write(Video(0));
        writer.Write(Video(1));
        writer.Stop();
        Assert.Equal(new[] { 65535, 65535, 8930 }, Lines("Attribute").Where(l => l.StartsWith("Axis/TransformTable", StringComparison.Ordinal))
            .Select(l => Convert.FromBase64String(l.Split(' ')[1]).Length));
        Assert.Empty(Lines("Signature"));

        var local = StartedWriter(Attributes(stopKind: DateTimeKind.Local));
        local.Write(MediaType());
        // The Local stop time is only checked when the first video frame is written, so the
        // MediaType write still succeeds.
        Assert.Throws<ArgumentException>(() => local.Write(Video(0)));
    }

    [Fact]
    public void FrameRateAttributeHasWholeAndNtscForms()
    {
        // Whole rates are written as integers and 29.97 as the ratio 30000/1001; other fractional
        // rates and a missing rate give null.
        Assert.Equal("25", AsfFrameRateUtility.GetFrameRateAttribute(25));
        Assert.Equal("30000/1001", AsfFrameRateUtility.GetFrameRateAttribute(29.97));
        Assert.Null(AsfFrameRateUtility.GetFrameRateAttribute(12.5));
        Assert.Null(AsfFrameRateUtility.GetFrameRateAttribute(null));
    }
}
