/*
 * HTTP content whose body is written by a supplied callback straight into the outgoing stream.
 * Cancellation ends the body quietly; other non-fatal exceptions are logged and rethrown. The
 * length is reported as unknown, so the body is sent without a precomputed length.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Axis.Core.Logging;

namespace Shared.VideoProcessing.MediaStreaming;

public class PushStreamContent : HttpContent
{
    private readonly Func<Stream, Task> serializeToStreamAsync;

    public PushStreamContent(Func<Stream, Task> serializeToStreamAsync)
    {
        this.serializeToStreamAsync = serializeToStreamAsync;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        Log.Debug("Begin serialize to stream");
        try
        {
            await serializeToStreamAsync(stream);
        }
        catch (OperationCanceledException)
        {
            Log.Debug("Stream task canceled");
            // Do nothing
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            Log.Debug(e);
            throw;
        }
        finally
        {
            Log.Debug("Ended serialize to stream");
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = -1;
        return false;
    }
}
