/*
 * Declares a base filter whose Read returns one data span per call.
 */
namespace Shared.VideoProcessing.MediaStreaming;

using Axis.MediaStreaming;

public interface IUnsizedDataSpanReadFilter : IBaseFilter
{
    DataSpan Read();
}
