using System;
using System.Diagnostics;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// Monotonic seconds since process start. Never Unity's clock: playback survives scene loads, frame
/// rate changes and pauses, and measured real listener motion must be comparable between frames.
/// </summary>
internal static class AudioClock
{
    /// <summary>
    /// Timestamp ticks divided by ticks per second gives seconds. A double keeps sub-millisecond
    /// resolution over long sessions.
    /// </summary>
    internal static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}

/// <summary>One cue being delivered; the thing an <see cref="AudioHandle"/> addresses.</summary>
internal sealed class Playback
{
    internal readonly AudioHandle Handle;
    internal readonly CueHandle Cue;
    internal readonly Emitter Emitter;
    internal readonly AudioClip Clip;
    internal readonly bool Spatial;

    /// <summary>
    /// Fixed at admission and used for the whole playback.
    /// </summary>
    internal readonly int LogicalSlot;

    internal PlaybackState State;
    internal OneShotProgress Progress;

    /// <summary>Emitter position this update (spatial only).</summary>
    internal Vector3 Position;
    internal float Gain;
    internal float Pitch;
    internal float Attenuation;
    internal float Audibility;

    /// <summary>Occlusion approaches this rather than snapping.</summary>
    internal float OcclusionTarget = 1f;

    /// <summary>Duck approaches this rather than snapping.</summary>
    internal float DuckTarget = 1f;

    /// <summary>
    /// Occlusion and duck start equal to their targets, so a new playback does not ramp in.
    /// </summary>
    internal float Occlusion = 1f;
    internal float Duck = 1f;
    internal float CueGain = 1f;
    internal bool Prewarm;
    internal bool TargetLost;

    /// <summary>
    /// -1 means no real voice is assigned.
    /// </summary>
    internal int RealSlot = -1;

    // Doppler inputs: velocity is emitter motion relative to the listener, measured over real time.
    internal Vector3 PlacedAt;
    internal Vector3 PrevPosition;
    /// <summary>
    /// Velocity needs two samples, so Doppler waits until a previous position exists.
    /// </summary>
    internal bool HasPrev;
    internal double LastDoppler;
    internal float Doppler = 1f;
    /// <summary>
    /// Built on every read, so the rank follows the current Audibility.
    /// </summary>
    internal VoiceRank Rank => new(Cue.Definition.Priority, Audibility, Started,
        VoicePolicy.Group(Category, Cue.Definition.Loop, Cue.Definition.Priority));

    internal AudioCategory Category => Cue.Bus.Category;
    internal double Phase;

    internal double LastTick;

    internal double Started;
    internal double FadeStart, FadeEnd;
    internal EndReason FadeReason = EndReason.Stopped;

    internal Playback(AudioHandle handle, CueHandle cue, Emitter emitter, AudioClip clip,
        bool spatial, int logicalSlot, float gain, float pitch, float phase, double now)
    {
        Handle = handle;
        Cue = cue;
        Emitter = emitter;
        Clip = clip;
        Spatial = spatial;
        LogicalSlot = logicalSlot;
        Gain = gain;
        Pitch = pitch;
        Phase = phase;
        // Both start at admission, so the first tick measures its interval from then.
        LastTick = Started = now;
    }
}
