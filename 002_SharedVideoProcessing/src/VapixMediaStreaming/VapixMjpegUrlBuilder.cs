/*
 * Builds the HTTP(S) URL for an M-JPEG stream. It checks the encoding, collects query parts for
 * camera, frame rate, resolution and compression, adds firmware-specific options, and formats
 * scheme, address, port and query into a video.cgi URL. Firmware generation 2 uses its own
 * frame-rate parameter and gets a showlength flag. A null or unexpected generation is logged as a
 * warning and otherwise handled like generations 4 and 5.
 */
namespace Shared.VideoProcessing.VapixMediaStreaming;

using System;
using System.Globalization;
using Axis.Core.Logging;
using Axis.Core.Contracts;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Shared.VideoProcessing.VapixMediaStreaming.Private;

public static class VapixMjpegUrlBuilder {
    public static Uri GetUrl(AxisCamera camera, VideoConfiguration videoConfiguration) {
        Parameter.RequiresNotNull(camera, "camera");
        Parameter.RequiresNotNull(videoConfiguration, "videoConfiguration");

        var videoEncoding = videoConfiguration.EncodingConfiguration.Encoding;
        // Any non-M-JPEG encoding throws, with the encoding's text form in the message.
        if (videoEncoding != VideoEncoding.MJpeg) {
            throw new GeneralMediaException("Video encoding must be M-JPEG. Found " + VideoEncodingConverter.ToText(videoEncoding) + ".");
        }

        var queryParts = new UrlQueryParts();
        // The view index is zero-based and the camera parameter one-based, so view 0 is requested
        // as camera 1.
        queryParts.Add(MediaUrlParameters.CameraParameter, videoConfiguration.Source.VideoViewIndex + 1);
        SetFpsRequestText(queryParts, camera, videoConfiguration.TargetFrameRate);
        SetVideoResolutionText(queryParts, videoConfiguration.EncodingConfiguration.Resolution);
        SetVideoCompressionText(queryParts, videoConfiguration.EncodingConfiguration.Compression);

        switch (camera.FirmwareGeneration) {
            case 2:
                queryParts.Add("showlength", MediaUrlParameters.EnabledValue);
                break;
            case 4:
            case 5:
                break;
            case null:
                Log.Warn("Unknown firmware version");
                break;
            default:
                Log.Warn("Unexpected firmware version: \"{0}\"", camera.FirmwareGeneration);
                break;
        }

        // Http alone selects the "http" scheme and HttpPort; every other schema uses "https" and
        // HttpsPort.
        var schemaValue = camera.Schema == SchemaMode.Http ? "http" : "https";

        return new Uri(string.Format(
                CultureInfo.InvariantCulture,
                "{0}://{1}:{2}/axis-cgi/mjpg/video.cgi?{3}", 
                schemaValue,
                camera.Address,
                camera.Schema == SchemaMode.Http ? camera.HttpPort : camera.HttpsPort,
                queryParts));
    }

    /// <summary>
    /// With no target frame rate, no frame-rate parameter is added and the camera's own default
    /// applies.
    /// </summary>
    private static void SetFpsRequestText(UrlQueryParts queryParts, AxisCamera camera, double? targetFrameRate) {
        if (targetFrameRate.HasValue) {
            var fps = GetFps(targetFrameRate.Value, camera);
            SetFpsRequestText(queryParts, camera, fps);
        }
    }

    private static void SetFpsRequestText(UrlQueryParts queryParts, AxisCamera camera, int fps) {
        // The parameter name depends on the generation. Generation 2 uses req_fps, and every other
        // case, including null, uses the standard frame-rate parameter.
        switch (camera.FirmwareGeneration) {
            case 2:
                queryParts.Add("req_fps", fps);
                break;
            case 4:
            case 5:
                queryParts.Add(MediaUrlParameters.FrameRateParameter, fps);
                break;
            case null:
                Log.Warn("Unknown firmware version");
                queryParts.Add(MediaUrlParameters.FrameRateParameter, fps);
                break;
            default:
                Log.Warn("Unexpected firmware version: \"{0}\"", camera.FirmwareGeneration);
                queryParts.Add(MediaUrlParameters.FrameRateParameter, fps);
                break;
        }
    }

    /// <summary>
    /// The maximum target rate maps to 1000 for generation 2 and to 0 otherwise. Other positive
    /// rates round up, e.g. 12.5 becomes 13. Zero, negative or NaN rates throw.
    /// </summary>
    private static int GetFps(double targetFrameRate, AxisCamera camera) {
        if (targetFrameRate == VideoConfiguration.MaxTargetFrameRate) {
            return camera.FirmwareGeneration == 2 ? 1000 : 0;
        }

        if (targetFrameRate > 0.0) {
            return (int)Math.Ceiling(targetFrameRate);
        }

        throw new GeneralMediaException($"Invalid target frame rate requested: {targetFrameRate}");
    }

    /// <summary>
    /// A null or empty resolution adds no parameter.
    /// </summary>
    private static void SetVideoResolutionText(UrlQueryParts queryParts, string resolution) {
        if (!String.IsNullOrEmpty(resolution)) {
            queryParts.Add(MediaUrlParameters.ResolutionParameter, resolution);
        }
    }

    /// <summary>
    /// A null compression adds no parameter.
    /// </summary>
    private static void SetVideoCompressionText(
        UrlQueryParts queryParts, int? compression) {
        if (compression.HasValue) {
            queryParts.Add(MediaUrlParameters.CompressionParameter, compression.Value);
        }
    }
}
