using System;

namespace ForgeAudio;

/// <summary>How a cue's loudness varies per play.</summary>
/// <remarks>
/// When min is not below max, max is used. A single value is the fixed case.
/// </remarks>
internal static class GainPick
{
    /// <summary>Loudness for a pick in [0, 1]: unit 0 is min, unit 1 is max.</summary>
    /// <remarks>
    /// Logarithmic when min is above zero, so unit 0.5 between 0.5x and 2 is 1x,
    /// halfway in decibels rather than amplitude; otherwise linear.
    /// </remarks>
    internal static float At(float min, float max, double unit)
    {
        // Covers equal bounds as well as reversed ones.
        if (min >= max)
            return max;

        // Picks outside [0, 1] clamp to the nearest bound.
        var u = (float)Math.Clamp(unit, 0d, 1d);
        // The ratio needs a positive min. For min 0 and max 1, unit 0.5 gives 0.5.
        return min > 0f
            ? min * MathF.Pow(max / min, u)
            : min + (max - min) * u;
    }
}
