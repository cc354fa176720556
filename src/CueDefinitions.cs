/*
 * Holds the data for buses, distance curves, spaces, layers and cues, plus the distance
 * attenuation math. A space passes a distance to its curve, which shapes gain between Near and
 * Far, then blends the result toward 1 by Blend. A cue with a single plain layer and no length cap
 * (MaxSeconds of 0) counts as direct.
 */
namespace ForgeAudio;

internal sealed class BusDefinition
{
    internal string Name = "";
    internal AudioCategory Category;
    internal float Gain = 1;
    internal int Seats, DuckMask;
    internal AudioCategory[] Duck = [];
    internal float DuckDb = 6;
}

internal sealed class DistanceCurve
{
    internal enum Kind { Linear, Log, Points }

    internal Kind Shape;
    internal float[] Distances = [], Gains = [];

    internal float Evaluate(float distance, float near, float far, bool cull)
    {
        if (cull && distance >= far) return 0;
        // At or inside Near, a point table is still consulted; the other shapes give full gain.
        if (distance <= near) return Shape == Kind.Points ? PointGain(distance) : 1;
        switch (Shape)
        {
            case Kind.Log:
                // Log falls off as near/distance, rescaled to reach 0 at Far: with near 2 and far
                // 30, floor is 1/15, and distance 4 gives (0.5 - 0.067) / 0.933 ≈ 0.46.
                var floor = near / far;
                return Math.Clamp(((near / distance) - floor) / (1 - floor), 0, 1);
            case Kind.Points:
                return PointGain(distance);
            default:
                // Linear with near 2 and far 30 gives 0.5 at distance 16.
                return distance >= far ? 0 : 1 - ((distance - near) / (far - near));
        }
    }

    /// <summary>
    /// Interpolates linearly between paired Distances and Gains and holds the end gains beyond
    /// them. Distances must be non-empty and in ascending order.
    /// </summary>
    private float PointGain(float distance)
    {
        if (distance <= Distances[0]) return Gains[0];
        for (var i = 1; i < Distances.Length; i++)
        {
            if (!(distance > Distances[i]))
            {
                var amount = (distance - Distances[i - 1]) / (Distances[i] - Distances[i - 1]);
                return Gains[i - 1] + ((Gains[i] - Gains[i - 1]) * amount);
            }
        }
        return Gains[^1];
    }
}

internal sealed class SpaceDefinition
{
    internal float Near = 2, Far = 30, Spread, Doppler, Blend = 1;
    internal DistanceCurve Curve = new();
    internal bool Cull = true;

    internal float Attenuation(float distance)
    {
        var amount = Curve.Evaluate(distance, Near, Far, Cull);
        // Blend mixes the curve toward flat: an amount of 0.5 with Blend 0.5 gives 0.75, and Blend
        // 0 always gives 1 unless culled.
        return Cull && distance >= Far ? 0 : 1 + ((amount - 1) * Blend);
    }
}

internal sealed class LayerDefinition
{
    internal string[] Clips = [];
    internal float OffsetMs, Gain = 1, RangeStart, RangeEnd = -1;
    internal float FadeInMs, FadeOutMs, PitchMin = 1, PitchMax = 1;
    internal float DistanceMin, DistanceMax = float.PositiveInfinity;
    internal float LowpassHz;

    internal bool IsPlain => OffsetMs == 0 && Gain == 1 && RangeStart == 0 && RangeEnd < 0 && FadeInMs == 0 &&
        FadeOutMs == 0 && PitchMin == 1 && PitchMax == 1 && DistanceMin == 0 &&
        float.IsPositiveInfinity(DistanceMax) && LowpassHz == 0;
}

/// <summary>A cue: one or more layers, each sounding alone or stacked with the others,
/// rendered offline per mix profile (see CueMix).</summary>
internal sealed class CueDefinition
{
    internal string Name = "";
    internal LayerDefinition[] Layers = [];
    internal float Gain = 1, GainMin = 1, PitchMin = 1, PitchMax = 1;
    internal int Priority = 100, MaxVoices = 8, MaxPerEmitter = 8;
    internal bool Loop, Environment = true;
    internal float MinInterval, MaxSeconds;
    internal Place SelfPlace, OtherPlace;
    internal string Bus = "";
    internal SpaceDefinition Space = new();

    internal IEnumerable<string> Clips => Layers.SelectMany(layer => layer.Clips).Distinct(StringComparer.OrdinalIgnoreCase);
    internal bool IsDirect => Layers.Length == 1 && Layers[0].IsPlain && MaxSeconds == 0;
}
