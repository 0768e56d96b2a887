using Shared.VideoProcessing.MediaFileFormat;
using Shared.VideoProcessing.MediaFileFormat.Index;
using Shared.VideoProcessing.MediaFileFormat.Metadata;

namespace Tests.Helpers;

/// <summary>
/// Keeps recording files in memory, as the host application keeps them on disk: hands out new
/// streams to the writers and finds a file pair by the times in its index.
/// </summary>
internal sealed class RecordingStore : IRecordingStreamProvider, IRecordingStreamSearcher, IMetadataStreamSearcher
{
    private readonly List<(MemoryStream Media, MemoryStream Index)> files = new();
    private readonly List<MemoryStream> metadataFiles = new();
    private int metadataFilesRead;

    public event EventHandler<EventArgs> RenewalRequested;

    public int FileCount => files.Count;

    public int MetadataFileCount => metadataFiles.Count;

    /// <summary>Called before each metadata stream is handed out.</summary>
    public Action BeforeMetadataStream { get; set; }

    public FileWriterId CurrentFileWriterId => new(files.Count);

    public Stream ProvideMediaStream(long preallocationSize = 0)
    {
        files.Add((new MemoryStream(), new MemoryStream()));
        return files[^1].Media;
    }

    public Stream ProvideIndexStream() => files[^1].Index;

    public Stream ProvideMetadataStream()
    {
        BeforeMetadataStream?.Invoke();
        metadataFiles.Add(new MemoryStream());
        return metadataFiles[^1];
    }

    public void RequestRenewal() => RenewalRequested?.Invoke(this, EventArgs.Empty);

    public void ResetStreams()
    {
    }

    public RecordingStreamPair TryGetRecordingStreamPair(DateTime timestamp) =>
        Open(files.LastOrDefault(f => StartTime(f.Index) <= timestamp));

    public RecordingStreamPair TryGetContinuedRecordingStreamPair(DateTime timestamp, DateTime stopTime) =>
        Open(files.FirstOrDefault(f => StartTime(f.Index) is var start && start > timestamp && start <= stopTime));

    /// <summary>Hands out the metadata files one after the other.</summary>
    public Stream GetMetadataStream(DateTime timestamp) =>
        metadataFilesRead < metadataFiles.Count ? new MemoryStream(metadataFiles[metadataFilesRead++].ToArray()) : null;

    private static DateTime StartTime(MemoryStream index) =>
        new IndexFormatReader(new BinaryReader(new MemoryStream(index.ToArray()))).StartTime;

    private static RecordingStreamPair Open((MemoryStream Media, MemoryStream Index) file) =>
        file.Media == null ? null : new RecordingStreamPair(new MemoryStream(file.Media.ToArray()), new MemoryStream(file.Index.ToArray()));
}
