namespace ForgeAudio;

/// <summary>One cue holding down the categories in its mask by a factor.</summary>
internal readonly record struct DuckSource(int Index, int Mask, float Factor);

/// <summary>
/// How a played cue holds other categories down, and releases when it stops.
/// </summary>
internal static class DuckPolicy
{
    /// <summary>The rate at which a category rises back toward a higher target.</summary>
    internal const float UpRate = 6f;

    /// <summary>The rate at which a category falls toward a lower target.</summary>
    internal const float DownRate = 25f;

    /// <summary>Decibels of attenuation to a linear factor.</summary>
    internal static float Factor(float decibels) => MathF.Pow(10f, -decibels / 20f);

    /// <summary>
    /// The lowest factor among the cues that duck this category, leaving out the cue at
    /// <paramref name="index"/> itself. One when nothing ducks it.
    /// </summary>
    internal static float Target(ReadOnlySpan<DuckSource> duckers, int index, AudioCategory category)
    {
        int bit = AudioCategories.Bit(category);
        float target = 1f;
        foreach (DuckSource duck in duckers)
        {
            // A cue never ducks itself, and duckers do not compound: 0.5 and 0.25 give 0.25, not
            // 0.125.
            if (duck.Index != index && (duck.Mask & bit) != 0 && duck.Factor < target)
                target = duck.Factor;
        }
        return target;
    }

    /// <summary>
    /// One exponential step toward <paramref name="target"/>, falling at
    /// <see cref="DownRate"/> and rising at <see cref="UpRate"/>.
    /// </summary>
    internal static float Step(float current, float target, float dt)
    {
        // Falling faster than rising lets a ducker bite quickly and release gently.
        float rate = target < current ? DownRate : UpRate;
        // Scaled by dt, so the curve holds at any frame rate and never overshoots for dt >= 0. At
        // 60 fps a fall closes about 34% of the gap per frame, a rise about 10%.
        return current + (target - current) * (1f - MathF.Exp(-dt * rate));
    }
}
