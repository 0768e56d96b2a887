/*
 * Holds three lens distortion values and exposes them, each divided by a fixed image height, as
 * one invariant-culture bracketed string. Equality and hashing both work on that string.
 */
using System;
using System.Globalization;

namespace Shared.VideoProcessing.Export;

public readonly struct FilePlayerDewarpAttributes
{
    /// <summary>
    /// Each distortion value is divided by this height to normalize it.
    /// </summary>
    private const int ImageHeight = 1944;
    private readonly double distortionX;
    private readonly double distortionY;
    private readonly double distortionZ;

    public FilePlayerDewarpAttributes(double distortionX, double distortionY, double distortionZ)
    {
        this.distortionX = distortionX;
        this.distortionY = distortionY;
        this.distortionZ = distortionZ;
    }

    public string NormalizedLensParameters
    {
        get
        {
            // For example, 972 / ImageHeight (1944) gives 0.5.
            double normalizedX = distortionX / ImageHeight;
            double normalizedY = distortionY / ImageHeight;
            double normalizedZ = distortionZ / ImageHeight;
            // InvariantCulture keeps '.' as the decimal separator under any thread culture, so
            // normalized values 0.5, 0.25 and 1 format as "[0.5,0.25,1]".
            return string.Format(CultureInfo.InvariantCulture, "[{0},{1},{2}]", normalizedX, normalizedY, normalizedZ);
        }
    }

    public static bool operator ==(FilePlayerDewarpAttributes left, FilePlayerDewarpAttributes right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(FilePlayerDewarpAttributes left, FilePlayerDewarpAttributes right)
    {
        return !(left == right);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not FilePlayerDewarpAttributes filePlayerDewarpAttributes)
        {
            return false;
        }

        // Compares the normalized strings rather than the raw fields, matching how GetHashCode is
        // computed.
        return NormalizedLensParameters == filePlayerDewarpAttributes.NormalizedLensParameters;
    }

    public override int GetHashCode()
    {
        // Equal instances have identical strings, so they get equal hashes.
        return NormalizedLensParameters.GetHashCode(StringComparison.Ordinal);
    }
}
