/*
 * Describes what to request from a camera: a video configuration, an audio request, an optional
 * audio channel, an analytics request, a failover-recording flag and an optional stream profile.
 * All values are set only in constructors. The filter-thread creator treats a null
 * VideoConfiguration as audio-only. Every constructor throws GeneralMediaException for a profile
 * containing white space.
 */
namespace Shared.VideoProcessing.VapixMediaStreaming;

using System;
using System.Collections.Generic;
using System.Linq;
using Axis.Core.Contracts;

using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Shared.VideoProcessing.MediaStreaming;

public class VapixMediaStreamConfiguration {
    /// <summary>
    /// Leaves AudioChannel null and AnalyticsRequest at its type's default value.
    /// </summary>
    public VapixMediaStreamConfiguration(
        VideoConfiguration videoConfiguration,
        AudioRequest audioRequest,
        bool isFailoverRecordingRequested,
        string profile = null) {

        if (profile != null) {
            ThrowIfStreamProfileContainsWhiteSpace(profile);
        }

        this.VideoConfiguration = videoConfiguration;
        this.AudioRequest = audioRequest;
        
        this.IsFailoverRecordingRequested = isFailoverRecordingRequested;
        this.Profile = profile;
    }

    /// <summary>
    /// All parameters after the audio channel are optional. Audio defaults to Unessential,
    /// analytics to NoAnalytics and failover recording to off.
    /// </summary>
    public VapixMediaStreamConfiguration(
        VideoConfiguration videoConfiguration,
        int? audioChannel,
        AudioRequest audioRequest = AudioRequest.Unessential,
        AnalyticsRequest analyticsRequest = AnalyticsRequest.NoAnalytics,
        bool isFailoverRecordingRequested = false,
        string profile = null) {
        if (profile != null) {
            ThrowIfStreamProfileContainsWhiteSpace(profile);
        }

        this.VideoConfiguration = videoConfiguration;
        this.AudioRequest = audioRequest;
        this.AudioChannel = audioChannel;
        this.AnalyticsRequest = analyticsRequest;
        
        this.IsFailoverRecordingRequested = isFailoverRecordingRequested;
        this.Profile = profile;
    }

    /// <summary>
    /// The profile is required here. Video is fixed to view 0 with Mpeg4 encoding and no further
    /// encoding settings, and audio is Unessential.
    /// </summary>
    public VapixMediaStreamConfiguration(string profile) {
        Parameter.RequiresNotNull(profile, "profile");
        ThrowIfStreamProfileContainsWhiteSpace(profile);

        this.AudioRequest = AudioRequest.Unessential;
        this.VideoConfiguration = new VideoConfiguration(new VideoView(0), new VideoEncodingConfiguration(VideoEncoding.Mpeg4, null));
        this.Profile = profile;
    }

    public VideoConfiguration VideoConfiguration { get; private set; }
    public AudioRequest AudioRequest { get; private set; }
    public int? AudioChannel { get; private set; }
    public AnalyticsRequest AnalyticsRequest { get; private set; }
    public bool IsFailoverRecordingRequested { get; private set; }
    public string Profile { get; private set; }

    /// <summary>
    /// Takes IEnumerable&lt;char&gt; so a string can be scanned with char.IsWhiteSpace. Callers
    /// check for null before calling.
    /// </summary>
    private static void ThrowIfStreamProfileContainsWhiteSpace(IEnumerable<char> streamProfile) {
        if (streamProfile.Any(char.IsWhiteSpace)) {
            throw new GeneralMediaException($"Stream profiles must not contain white space. Found: \"{streamProfile}\"");
        }
    }
}
