namespace Shared.VideoProcessing.Export.Asf;

using System;
using System.Globalization;

/// <summary>
/// Writes a frame rate in the form of the Axis/FrameRate attribute.
/// </summary>
public static class AsfFrameRateUtility
{
    private const double Tolerance = 0.001;

    /// <summary>
    /// Whole rates are written as a number ("25"), NTSC rates as a fraction of 1001 ("30000/1001").
    /// Other rates, and an unknown rate, have no attribute form and give null.
    /// </summary>
    public static string GetFrameRateAttribute(double? frameRate)
    {
        if (frameRate is not > 0 || double.IsInfinity(frameRate.Value))
        {
            return null;
        }

        var rate = frameRate.Value;
        if (Math.Abs(rate - Math.Round(rate)) < Tolerance)
        {
            return Math.Round(rate).ToString(CultureInfo.InvariantCulture);
        }

        var ntscNumerator = Math.Round(rate * 1001 / 1000) * 1000;
        if (Math.Abs(rate - ntscNumerator / 1001) < Tolerance)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/1001", ntscNumerator);
        }

        return null;
    }
}
