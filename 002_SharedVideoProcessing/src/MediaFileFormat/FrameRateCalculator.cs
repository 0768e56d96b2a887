using System;
using Axis.Core.Contracts;

namespace Shared.VideoProcessing.MediaFileFormat
{
	/// <summary>
	/// An uncoupled framerate calculator class
	/// Does math without need of being inside a raw thread or any new threads.
	/// </summary>
	internal class FrameRateCalculator
	{
		/// <summary>
		/// This is the weight given to each new interval after the first 10 frames. A value of 1
		/// uses only the newest interval.
		/// </summary>
		private readonly double smoothingFactor;
		private double currentSecondsPerSample;
		private DateTime latestSampleTime;
		private int frameCounter;

		/// <param name="smoothingFactor">
		/// Must be in range: 0 &lt;= smoothingFactor &lt;= 1.
		/// Smaller values will cause stronger smoothing.
		/// </param>
		public FrameRateCalculator(double smoothingFactor)
		{
			Parameter.Requires(smoothingFactor >= 0.0);
			Parameter.Requires(smoothingFactor <= 1.0);
			this.smoothingFactor = smoothingFactor;
			Reset();
		}

		public double CurrentFrameRate
		{
			get
			{
				if (currentSecondsPerSample == 0)
				{
					return 0;
				}

				return 1.0 / currentSecondsPerSample;
			}
		}

		public void Append(DateTime timestamp)
		{
			// MinValue marks that there is no previous sample, so the first timestamp only seeds
			// the state and the rate stays 0.
			if (latestSampleTime == DateTime.MinValue)
			{
				frameCounter = 1;
			}
			else
			{
				frameCounter++;


				double secondsSinceLastSample = GetSecondsSinceLastSample(timestamp);
				currentSecondsPerSample = CalculateCurrentSecondsPerSample(secondsSinceLastSample, frameCounter);
			}

			latestSampleTime = timestamp;
		}

		/// <summary>
		/// Returns the rate that Append would give for this timestamp, without changing any state.
		/// </summary>
		public double EvaluateAppend(DateTime timestamp)
		{
			double result;
			if (latestSampleTime == DateTime.MinValue)
			{
				result = 0;
			}
			else
			{
				double secondsSinceLastSample = GetSecondsSinceLastSample(timestamp);

				double currentSecondsPerSample = CalculateCurrentSecondsPerSample(
					secondsSinceLastSample,
					frameCounter + 1);

				// If this interval and the current average are both 0, the result is infinity
				// instead of 0.
				result = 1.0 / currentSecondsPerSample;
			}

			return result;
		}

		public void Reset()
		{
			currentSecondsPerSample = 0;
			latestSampleTime = DateTime.MinValue;
			frameCounter = 0;
		}

		private double CalculateCurrentSecondsPerSample(double secondsSinceLastSample, int frameNumber)
		{
			Parameter.Requires(frameNumber > 1);

			// "Compute a simple, unsmoothed estimate for the first 10 frames,
			// then switch to an exponentially smoothed filter."
			if (frameNumber <= 10)
			{
				// alpha is 1/(n-1), which gives a running mean. For example, intervals 0.04 then
				// 0.06 give 0.04, then 0.5*0.06 + 0.5*0.04 = 0.05.
				double alpha = 1.0 / (frameNumber - 1);
				return alpha * secondsSinceLastSample + (1.0 - alpha) * currentSecondsPerSample;
			}
			else
			{
				return smoothingFactor * secondsSinceLastSample + (1.0 - smoothingFactor) * currentSecondsPerSample;
			}
		}

		private double GetSecondsSinceLastSample(DateTime sampleTime)
		{
			return (sampleTime - latestSampleTime).TotalSeconds;
		}
	}
}
