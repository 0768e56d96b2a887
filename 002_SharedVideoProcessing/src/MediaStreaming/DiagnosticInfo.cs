using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Axis.MediaStreaming;
using JetBrains.Annotations;

namespace Shared.VideoProcessing.MediaStreaming
{
	/// <summary>
	/// Diagnostic information about the stream.
	/// </summary>
	public class DiagnosticInfo
	{
		private readonly Dictionary<MajorFormat, double> majorFormatFps;
		[CanBeNull] private readonly VideoInformation videoInformation;
		[CanBeNull] private readonly AudioInformation audioInformation;
		[CanBeNull] private readonly ApplicationDataInformation applicationDataInformation;

		/// <summary>
		/// Date and time this report was produced.
		/// </summary>
		public DateTime DateTime { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="DiagnosticInfo"/> class.
		/// </summary>
		/// <param name="dateTime"></param>
		/// <param name="majorFormatFps"></param>
		/// <param name="videoInformation"></param>
		/// <param name="audioInformation"></param>
		/// <param name="applicationDataInformation"></param>
		public DiagnosticInfo(DateTime dateTime,
			Dictionary<MajorFormat, double> majorFormatFps,
			[CanBeNull] VideoInformation videoInformation,
			[CanBeNull] AudioInformation audioInformation,
			[CanBeNull] ApplicationDataInformation applicationDataInformation)
		{
			DateTime = dateTime;
			this.majorFormatFps = majorFormatFps;
			this.videoInformation = videoInformation;
			this.audioInformation = audioInformation;
			this.applicationDataInformation = applicationDataInformation;
		}

		/// <summary>
		/// Gets the PerSecond for the selected format.
		/// </summary>
		/// <param name="majorFormat"></param>
		public double GetPerSecond(MajorFormat majorFormat)
		{
			// A format never seen returns 0 rather than throwing.
			return majorFormatFps.TryGetValue(majorFormat, out var fps) ? fps : 0;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			var sb = new StringBuilder();

			if (videoInformation != null)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, $"{videoInformation}\n");
			}

			if (audioInformation != null)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, $"{audioInformation}\n");
			}

			if (applicationDataInformation != null)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, $"{applicationDataInformation}\n");
			}

			sb.Append("FPS - ");

			foreach (var majorFormat in majorFormatFps.Keys)
			{
				// Each format's rate is shown with one decimal and a trailing tab.
				sb.AppendFormat(CultureInfo.InvariantCulture, $"{majorFormat}: {majorFormatFps[majorFormat]:F1}\t");
			}

			return sb.ToString();
		}

		public double? TryGetExpectedVideoFps()
		{
			return videoInformation?.FrameRate;
		}
	}
}
