using ForgeCore;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// A sound played continuously: replayed for as long as a gate is open, or while a game object lives. Wwise fires a
/// game's sound events once, so a repeating sound is replayed whenever its repetition ends, checked at 4 Hz.
/// </summary>
public sealed class AudioSustain
{
    internal readonly AudioLibrary Library;
    internal readonly string Cue;
    internal readonly Transform Owner;
    internal readonly PlayOptions Options;
    /// <summary>
    /// Null means only the owner's life and activity gate the sustain.
    /// </summary>
    internal readonly Func<bool>? KeepWhile;
    internal AudioHandle? Voice;

    internal AudioSustain(AudioLibrary library, string cue, Transform owner, PlayOptions options, Func<bool>? keepWhile)
    {
        Library = library;
        Cue = cue;
        Owner = owner;
        Options = options;
        KeepWhile = keepWhile;
    }

    /// <summary>Whether it is still playing.</summary>
    public bool IsActive { get; internal set; } = true;

    /// <summary>The current repetition's handle; null between repetitions.</summary>
    public AudioHandle? Current => Voice;

    /// <summary>Stops it for good, fading the current repetition out.</summary>
    public void Stop(float fadeSeconds = Sustains.DefaultFade) => Sustains.End(this, fadeSeconds);
}

/// <summary>
/// The driver's sustains: replays an <see cref="AudioSustain"/> whose repetition ended while its owner still lives and
/// its gate still reads true. Moved by the <see cref="AudioDriver"/>'s update at 4 Hz.
/// </summary>
internal static class Sustains
{
    internal const float DefaultFade = 0.15f;
    private const double Interval = 0.25;

    private static readonly List<AudioSustain> All = new();
    private static double _next;

    /// <summary>Adds a sustain to the 4 Hz walk.</summary>
    internal static void Add(AudioSustain sustain) => All.Add(sustain);

    /// <summary>Ends it; either way, it is gone from this frame's list.</summary>
    internal static void End(AudioSustain sustain, float fadeSeconds)
    {
        // Ending twice is a no-op, so Stop and Tick can both reach an ended sustain.
        if (!sustain.IsActive)
        {
            return;
        }

        sustain.IsActive = false;
        sustain.Voice?.Stop(fadeSeconds);
        sustain.Voice = null;
        // Tick walks the list backward, so this removal during the walk skips no entry.
        All.Remove(sustain);
    }

    /// <summary>The 4 Hz walk, from the driver: ends a sustain whose library, owner or gate is gone, and replays one whose repetition ended.</summary>
    internal static void Tick()
    {
        // The walk is paused outside a level and during a reload. _next isn't advanced then, so
        // the first eligible frame walks at once.
        if (All.Count == 0 || !GameContext.InLevel || GameContext.Reloading || GameContext.Now < _next)
        {
            return;
        }

        _next = GameContext.Now + Interval;

        // The walk goes backward because End removes the current entry.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            AudioSustain sustain = All[i];

            // The library was disposed, or the owner or its gate is gone
            if (sustain.Library.IsDisposed || Gone(sustain))
            {
                End(sustain, DefaultFade);
            }
            // The current repetition ended, or there is none yet
            else if (sustain.Voice == null || sustain.Voice.State == PlaybackState.Ended)
            {
                // Handle may be null when the play is refused; Voice is then null and the play is
                // retried on the next walk.
                sustain.Voice = sustain.Library.Play(sustain.Cue, sustain.Owner, sustain.Options).Handle;
            }
        }
    }

    /// <summary>The owner is no more (or inactive in its hierarchy), or its gate reads false.</summary>
    private static bool Gone(AudioSustain sustain)
    {
        Transform owner = sustain.Owner;

        // An inactive owner ends the sustain for good; it does not resume when reactivated.
        if (owner.Gone() || !owner.gameObject.activeInHierarchy)
        {
            return true;
        }

        if (sustain.KeepWhile == null)
        {
            return false;
        }

        try
        {
            // A throwing gate is reported and ends the sustain, the same as a false reading.
            return !sustain.KeepWhile();
        }
        catch (Exception e)
        {
            AudioLog.Report(AudioError.CallbackFailed,
                sustain.Library.Identity + ": the keep-while check of '" + sustain.Cue + "' threw and ended it: " + e);
            return true;
        }
    }

    /// <summary>Forgets every sustain, at unload.</summary>
    internal static void Clear() => All.Clear();
}
