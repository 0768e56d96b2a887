/*
 * Passes each media frame through to the output filter unchanged while counting arrivals per major
 * format, and periodically raises an event with a per-second rate for each format plus the latest
 * stream descriptions. Start must run before Write, since it creates the data manager and sets the
 * reference time that the interval check compares against. Each Write records a timestamp; once
 * UpdateInterval has passed since the last report, the nested manager drops timestamps older than
 * one interval and divides each remaining count by the interval's seconds. Media-type frames also
 * refresh the stored video, audio and application-data descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Axis.Core.Contracts;
using Axis.MediaStreaming;
using CA.Core.Time;
using JetBrains.Annotations;

namespace Shared.VideoProcessing.MediaStreaming
{
	/// <summary>
	/// Diagnostic filter.
	/// </summary>
	public class DiagnosticFilter : IWriteFilter<MediaFrame>
	{
		private readonly ITimeSource timeSource;
		private readonly IAxisMediaTypeService axisMediaTypeService;

		private DiagnosticDataManager diagnosticDataManager;
		private DateTime previousDiagnosticUpdateTime;

		private IWriteFilter<MediaFrame> output;

		/// <summary>
		/// Initializes a new instance of the <see cref="DiagnosticFilter"/> class.
		/// </summary>
		/// <param name="timeSource">The time source.</param>
		public DiagnosticFilter(ITimeSource timeSource, IAxisMediaTypeService axisMediaTypeService)
		{
			this.timeSource = timeSource;
			this.axisMediaTypeService = axisMediaTypeService;
		}

		/// <summary>
		/// If set, the diagnostic is invoked at these intervals.
		/// Defaults to once per minute.
		/// </summary>
		public TimeSpan UpdateInterval { get; set; } = TimeSpan.FromMinutes(1);

		/// <summary>
		/// Occurs when the interval defined by <see cref="UpdateInterval"/> passes.
		/// </summary>
		public event EventHandler<DiagnosticEventArgs> DiagnosticUpdate;

		#region Implementation of IWriteFilter<MediaFrame>

		/// <summary>
		/// Sets the output filter of this frame filter. Can only be set once.
		/// </summary>
		public IWriteFilter<MediaFrame> Output
		{
			get => output;
			set
			{
				if (output != null)
				{
					throw new InvalidOperationException("Output filter already set.");
				}

				output = value;
			}
		}

		/// <inheritdoc />
		public void Start()
		{
			if (Output == null)
			{
				throw new InvalidOperationException("Missing output filter.");
			}

			// The manager copies UpdateInterval here, so changing the property after Start alters
			// when reports fire but not the window used for the rate calculation.
			diagnosticDataManager = new DiagnosticDataManager(UpdateInterval);
			// Baseline for the interval check, so the first report comes one interval after Start
			// rather than on the first frame.
			previousDiagnosticUpdateTime = timeSource.UtcNow;
			Output.Start();
		}

		/// <inheritdoc />
		public void Stop()
		{
			Output.Stop();
		}
		
		/// <summary>
		/// Writes the media frame to output.
		/// </summary>
		/// <param name="mediaItem">Media frame.</param>
		public void Write(MediaFrame mediaItem)
		{
			// Diagnostics run before forwarding, so any DiagnosticUpdate handlers execute on the
			// writing thread before this frame reaches the output.
			UpdateDiagnostics(mediaItem);
			Output.Write(mediaItem);
		}

		#endregion
		
		#region Implementation of IFilterInfo

		/// <inheritdoc />
		public FilterInfo GetFilterInfo()
		{
			return new FilterInfo(nameof(DiagnosticFilter), GetHashCode(), Output.GetFilterInfo());
		}

		#endregion

		private void UpdateDiagnostics(MediaFrame mediaFrame)
		{
			// Only media-type frames carry stream descriptions; each one replaces all three stored
			// descriptions, setting a description to null when that kind is absent.
			if (mediaFrame.MajorFormat == MajorFormat.MediaType)
			{
				var mediaTypes = axisMediaTypeService.GetMediaTypes(mediaFrame);
				
				diagnosticDataManager.AddMediaTypeInformation(axisMediaTypeService.TryGetVideoInformation(mediaTypes),
					axisMediaTypeService.TryGetAudioInformation(mediaTypes),
					axisMediaTypeService.TryGetApplicationDataInformation(mediaTypes));
			}

			var now = timeSource.UtcNow;
			diagnosticDataManager.Log(now, mediaFrame);

			if (IsTimeToInvokeDiagnosticUpdate(now))
			{
				InvokeDiagnosticUpdate(now);
			}
		}

		private bool IsTimeToInvokeDiagnosticUpdate(DateTime now)
		{
			// Example: previous update at 10:00:00 with a one-minute interval; a frame at 10:00:59
			// returns false, while one at 10:01:00 returns true and moves the baseline to
			// 10:01:00.
			if (now < previousDiagnosticUpdateTime + UpdateInterval)
			{
				return false;
			}

			previousDiagnosticUpdateTime = now;
			return true;
		}

		private void InvokeDiagnosticUpdate(DateTime now)
		{
			var diagnosticInfo = diagnosticDataManager.GetDiagnosticInfo(now);
			DiagnosticUpdate?.Invoke(this, new DiagnosticEventArgs(diagnosticInfo));
		}

		private class DiagnosticDataManager
		{
			private readonly TimeSpan interval;
			[CanBeNull] private VideoInformation videoInformation;
			[CanBeNull] private AudioInformation audioInformation;
			[CanBeNull] private ApplicationDataInformation applicationDataInformation;
			private readonly object syncRoot = new object();
			private readonly Dictionary<MajorFormat, List<DateTime>> majorFormatTimestamps = new Dictionary<MajorFormat, List<DateTime>>();

			public DiagnosticDataManager(TimeSpan interval)
			{
				this.interval = interval;
			}

			public void AddMediaTypeInformation([CanBeNull] VideoInformation videoInformation, [CanBeNull] AudioInformation audioInformation, [CanBeNull] ApplicationDataInformation applicationDataInformation)
			{
				this.videoInformation = videoInformation;
				this.audioInformation = audioInformation;
				this.applicationDataInformation = applicationDataInformation;
			}

			public void Log(DateTime now, MediaFrame mediaFrame)
			{
				lock (syncRoot)
				{
					AddNewTimestamp(mediaFrame.MajorFormat, now);
				}
			}

			public DiagnosticInfo GetDiagnosticInfo(DateTime now)
			{
				lock (syncRoot)
				{
					RemoveOldTimestamps(now);
					// The rate is the count inside the window divided by the interval in seconds;
					// for example, 1500 video timestamps in a 60-second window give 25 per second.
					// Formats seen earlier but absent from the window stay as keys with a rate of
					// 0.
					return new DiagnosticInfo(now, majorFormatTimestamps.ToDictionary(x => x.Key, x => x.Value.Count / interval.TotalSeconds), videoInformation, audioInformation, applicationDataInformation);
				}
			}

			private void AddNewTimestamp(MajorFormat majorFormat, DateTime now)
			{
				if (majorFormatTimestamps.TryGetValue(majorFormat, out var timestamps))
				{
					timestamps.Add(now);
				}
				else
				{
					majorFormatTimestamps.Add(majorFormat, new List<DateTime> { now });
				}
			}

			private void RemoveOldTimestamps(DateTime now)
			{
				foreach (var majorFormat in majorFormatTimestamps.Keys)
				{
					// A timestamp exactly one interval old counts as expired because the
					// comparison is less-than-or-equal.
					majorFormatTimestamps[majorFormat].RemoveAll(x => x <= now - interval);
				}
			}
		}
	}
}
