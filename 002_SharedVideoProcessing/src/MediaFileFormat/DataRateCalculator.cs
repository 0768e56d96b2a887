/*
 * Tracks a smoothed data rate from timestamped sample sizes by keeping exponential moving averages
 * of the interval between samples and of the sample size, then dividing the two. Append updates
 * the averages, and EvaluateAppend returns the rate that Append would give without changing any
 * state. Reset returns to the empty state, where the next sample only sets the reference time.
 */
using Axis.Core.Contracts;

namespace Shared.VideoProcessing.MediaFileFormat;

internal class DataRateCalculator
{
    /// <summary>
    /// Weight of the newest sample in both averages, from 0 to 1: at 1 only the latest sample
    /// counts, and at 0 the seeded values never change.
    /// </summary>
    private readonly double smoothingFactor;

    private double currentSecondsPerSample;
    private double currentDataPerSample;
    /// <summary>
    /// DateTime.MinValue marks that no sample has been seen since construction or Reset.
    /// </summary>
    private DateTime latestSampleTime;

    public DataRateCalculator(double smoothingFactor)
    {
        Parameter.Requires(smoothingFactor >= 0.0);
        Parameter.Requires(smoothingFactor <= 1.0);

        this.smoothingFactor = smoothingFactor;
        Reset();
    }

    public double CurrentDataRate
    {
        get
        {
            if (currentSecondsPerSample == 0.0)
            {
                return 0.0;
            }
            return currentDataPerSample / currentSecondsPerSample;
        }
    }

    public void Append(DateTime timestamp, int size)
    {
        if (latestSampleTime == DateTime.MinValue)
        {
            currentDataPerSample = 0.0;
        }
        else if (currentSecondsPerSample == 0.0)
        {
            // The second sample seeds both averages with the raw interval and size, with no
            // blending.
            currentSecondsPerSample = GetSecondsSinceLastSample(timestamp);
            currentDataPerSample = size;
        }
        else
        {
            var secondsSinceLastSample = GetSecondsSinceLastSample(timestamp);

            // Example with factor 0.5 and averages of 1 s and 100: a sample 3 s later with size
            // 300 gives averages of 2 s and 200, so the rate is 100 per second.
            currentSecondsPerSample = CalculateCurrentSecondsPerSample(secondsSinceLastSample);
            currentDataPerSample = CalculateCurrentDataPerSample(size);
        }
        latestSampleTime = timestamp;
    }

    public double EvaluateAppend(DateTime timestamp, int size)
    {
        double result;
        if (latestSampleTime == DateTime.MinValue)
        {
            result = 0.0;
        }
        else if (currentSecondsPerSample == 0.0)
        {
            var secondsSinceLastSample = GetSecondsSinceLastSample(timestamp);
            result = size / secondsSinceLastSample;
        }
        else
        {
            var secondsSinceLastSample = GetSecondsSinceLastSample(timestamp);
            var expectedCurrentSecondsPerSample = CalculateCurrentSecondsPerSample(secondsSinceLastSample);
            result = CalculateCurrentDataPerSample(size) / expectedCurrentSecondsPerSample;
        }
        return result;
    }

    public void Reset()
    {
        currentSecondsPerSample = 0.0;
        currentDataPerSample = 0.0;
        latestSampleTime = DateTime.MinValue;
    }

    private double CalculateCurrentSecondsPerSample(double secondsSinceLastSample)
    {
        return smoothingFactor * secondsSinceLastSample + (1.0 - smoothingFactor) * currentSecondsPerSample;
    }

    private double GetSecondsSinceLastSample(DateTime sampleTime)
    {
        return (sampleTime - latestSampleTime).TotalSeconds;
    }

    private double CalculateCurrentDataPerSample(int size)
    {
        return smoothingFactor * size + (1.0 - smoothingFactor) * currentDataPerSample;
    }
}
