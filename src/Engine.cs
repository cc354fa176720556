/*
 * Runs every sound play. Play checks a cue request against the library, the cue's own limits, its
 * bus seats and its category places. It then claims a slot in Logical and either starts a Unity
 * voice from Voices or leaves the play virtualized. Tick runs each frame on the main thread: it
 * applies queued device changes, disposals and handle controls, then advances each play, ends the
 * finished ones, gives voices to audible virtual plays, schedules occlusion, works out ducking and
 * writes volume, pitch and pan. End is the only place a play leaves Logical. Completion notices
 * wait in EndNotifications until DispatchEnded. The scratch arrays are shared by every Play call,
 * so calls must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// The voices, the logical players and the lifecycle. Main thread only, except that a handle's
/// completion is queued for its owner's main-thread dispatch, and disposals and handle controls
/// may be queued from other threads.
/// </summary>
internal static class Engine
{
    /// <summary>
    /// Holds one entry per live play, at index Playback.LogicalSlot. A null entry is a free slot,
    /// and _active counts the entries that are not null.
    /// </summary>
    private static readonly Playback[] Logical = new Playback[VoicePolicy.LogicalCapacity];
    /// <summary>
    /// Unity voices by slot, created on first use in StartVoice and replaced when found dead. A
    /// play that holds a voice stores its index in RealSlot, which is -1 otherwise.
    /// </summary>
    private static readonly NativeVoice[] Voices = new NativeVoice[VoicePolicy.Capacity];
    /// <summary>
    /// Rebuilt each Tick with one flag per voice, marking which owners Occlusion.Next may pick for
    /// an occlusion test.
    /// </summary>
    private static readonly bool[] Eligible = new bool[VoicePolicy.Capacity];
    /// <summary>
    /// Scratch array for FindVoice: the rank of each voice's owner, or null when the slot has no
    /// voice or no owner.
    /// </summary>
    private static readonly VoiceRank?[] Ranks = new VoiceRank?[VoicePolicy.Capacity];
    private static readonly OcclusionSchedule Occlusion = new();
    private static readonly System.Random Random = new();
    private static readonly Queue<AudioHandle> EndNotifications = new();
    private static readonly ConcurrentQueue<AudioLibrary> PendingDispose = new();
    /// <summary>
    /// Controls that arrive from other threads; the next Tick drains them before it advances any
    /// play.
    /// </summary>
    private static readonly ConcurrentQueue<(AudioHandle Handle, float Value, ControlKind Kind)> PendingControl = new();
    private static readonly PlayOptions DefaultOptions = new();
    /// <summary>
    /// Parallel scratch arrays for one Play call: BusMembers[i] describes BusPlays[i], and
    /// BusPolicy.Evict writes indices into BusPlays to Victims.
    /// </summary>
    private static readonly Playback[] BusPlays = new Playback[VoicePolicy.LogicalCapacity];
    private static readonly BusMember[] BusMembers = new BusMember[VoicePolicy.LogicalCapacity];
    private static readonly int[] Victims = new int[VoicePolicy.LogicalCapacity];
    /// <summary>
    /// The same pairing for the category check, where victimIndex from CategoryPolicy.Admit indexes
    /// CategoryPlays.
    /// </summary>
    private static readonly Playback[] CategoryPlays = new Playback[VoicePolicy.LogicalCapacity];
    private static readonly BusMember[] CategoryMembers = new BusMember[VoicePolicy.LogicalCapacity];
    private static readonly DuckSource[] Duckers = new DuckSource[VoicePolicy.LogicalCapacity];
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Count of non-null entries in Logical; when it is zero, Tick skips the per-play work.
    /// </summary>
    private static int _active;
    /// <summary>
    /// True while Clear runs, so a nested Clear returns at once and Play refuses new sounds.
    /// </summary>
    private static bool _clearing;
    /// <summary>
    /// Pre-incremented for each new handle, so the first handle gets generation 1. Report passes 0
    /// for one-shots, so a non-zero value there always marks a loop.
    /// </summary>
    private static long _generation;
    /// <summary>
    /// Set before the test runs, so SelfTest runs at most once even when it fails.
    /// </summary>
    private static bool _selfTested;
    // Written by the device watcher thread; read on the main thread at the next safe moment.
    internal static volatile bool DeviceChanged;
    /// <summary>
    /// An attached emitter that moves farther than this from PlacedAt gets its dimension looked up
    /// again. The check compares squared lengths, 100.
    /// </summary>
    private const float JumpMetres = 10f;
    private const float TargetLostFade = 0.15f;
    /// <summary>
    /// Metres per second, used by UpdateDoppler.
    /// </summary>
    private const float SpeedOfSound = 343f;

    /// <summary>
    /// May be called from any thread; the dispose itself happens at the start of the next Tick.
    /// </summary>
    internal static void QueueDispose(AudioLibrary library) => PendingDispose.Enqueue(library);

    internal static PlayResult Play(AudioLibrary library, string cueName, EmitterKind kind,
        Vector3 position, Transform? target, PlayOptions options)
    {
        if (Refuse(library, cueName) is { } refused) return refused;
        // A null or unknown cue name is passed to Missing, which explains why the cue cannot play.
        if (cueName is null || !library.Cues.TryGetValue(cueName, out var cue)) return Missing(library, cueName);
        return Play(cue, kind, position, target, options);
    }

    // Checks the library alone, before a transition can fail a cue that nothing asked about.
    internal static PlayResult? Refuse(AudioLibrary library, string cueName)
    {
        if (!AudioKit.Ready) return new PlayResult(PlayStatus.Failed, null,
            new AudioFailure(AudioError.NotReady, "ForgeAudio is not loaded."));
        if (!AudioKit.OnMainThread)
        {
            var wrongThread = new AudioFailure(AudioError.WrongThread,
                library.Identity + ": Play must run on the Unity main thread.");
            AudioLog.Report(wrongThread);
            return new PlayResult(PlayStatus.Failed, null, wrongThread);
        }
        if (library.IsDisposed) return Fail(library, cueName, AudioError.LibraryDisposed, "library was disposed.");
        if (library.Error is { } read) return Fail(library, cueName, read.Code, read.Detail);
        return null;
    }

    internal static PlayResult Missing(AudioLibrary library, string? cueName)
    {
        // The most specific reason wins: a recorded catalog failure for this cue first, then a
        // library still loading, then "not found". The not-found message lists at most 12 cue
        // names, so with 15 cues it shows 12 followed by ", ...".
        if (cueName is not null && library.Catalog.Failures.TryGetValue(cueName, out var refused))
            return Fail(library, cueName, refused.Code, refused.Detail);
        if (!library.IsLoaded)
            return Fail(library, cueName, AudioError.NotReady, "still loading; play after library.IsLoaded.");
        return Fail(library, cueName, AudioError.CueNotFound,
            "does not exist in " + (library.Files is not null ? "its file list" : library.Folder)
            + " (cues: " + string.Join(", ", library.Cues.Keys.Take(12)) + (library.Cues.Count > 12 ? ", ..." : "") + ").");
    }

    internal static PlayResult Play(CueHandle cue, EmitterKind kind, Vector3 position, Transform? target,
        PlayOptions options)
    {
        // A null options argument falls back to the shared defaults.
        options ??= DefaultOptions;
        var request = Pick(cue, options);
        return Play(cue, kind, position, target, in request);
    }

    /// <summary>
    /// Turns options into a concrete request; any value an option sets wins over the random choice.
    /// Pitch is uniform in [PitchMin, PitchMax): with 0.9 to 1.1 and a draw of 0.5 it gives 1.0. A
    /// Dimension of -1 with FixedDimension false means the dimension is taken from the position
    /// later.
    /// </summary>
    internal static PlayRequest Pick(CueHandle cue, PlayOptions options)
    {
        var definition = cue.Definition;
        return new PlayRequest
        {
            Gain = options.Gain, StartSeconds = options.StartSeconds, IsSelf = options.IsSelf,
            Emitter = options.Emitter, Prewarm = options.Prewarm,
            Dimension = options.Dimension ?? -1, FixedDimension = options.Dimension is not null,
            Variant = options.Variant ?? VariantPick.Next(cue.Variants, ref cue.LastVariant, Random),
            Pitch = options.Pitch ?? definition.PitchMin + (float)Random.NextDouble() * (definition.PitchMax - definition.PitchMin),
            CueGain = GainPick.At(definition.GainMin, definition.Gain, Random.NextDouble()),
        };
    }

    internal static PlayResult Play(CueHandle cue, EmitterKind kind, Vector3 position, Transform? target,
        in PlayRequest request)
    {
        var library = cue.Library;
        var definition = cue.Definition;
        var cueName = definition.Name;
        // Checked again because this overload can be called directly, with a request already
        // picked.
        if (Refuse(library, cueName) is { } refused) return refused;
        if (_clearing || GameContext.Reloading)
            return Fail(library, cueName, AudioError.NotReady, "refused during a level or checkpoint transition.");
        var now = AudioClock.Now;
        // NextAllowed is raised only after a non-prewarm play is admitted, so throttled, failed or
        // prewarm plays never push it later.
        if (now < cue.NextAllowed) return new PlayResult(PlayStatus.Throttled, null, default);
        if (kind == EmitterKind.Attached && ForgeCore.NativeObjects.Gone(target)) return TargetGone(library, cueName);
        var variant = request.Variant;
        var pitch = request.Pitch;
        // An attached play ignores the position it was given and starts at its target's position.
        if (kind == EmitterKind.Attached) position = target!.position;
        // StartSeconds has no upper bound here. A one-shot is checked against the clip length
        // further down, and a loop wraps it with the modulo when the Playback is built.
        if (!Finite(request.Gain, 0, 4) || !Finite(pitch, 0.1f, 3) ||
            !Finite(request.StartSeconds, 0, float.MaxValue) ||
            !Finite(request.CueGain, 0, 4) ||
            variant < 0 || variant >= cue.Variants || !Finite(position) ||
            (request.FixedDimension && request.Dimension < 0))
            return Fail(library, cueName, AudioError.InvalidOptions,
                "needs gain 0-4, pitch 0.1-3, StartSeconds >= 0, Variant below the variant count, a finite position and Dimension >= 0.");
        // One-shots are reported before placement and listener checks. Loops are reported only
        // once admitted, with their handle generation.
        if (!definition.Loop && !request.Prewarm && ForgeCore.Recording.Watched) Report(cue, kind, position, request, 0);
        // The cue's placement for the local player or for others can force 2D, or turn an attached
        // play into a fixed world position.
        var place = request.IsSelf ? definition.SelfPlace : definition.OtherPlace;
        if (place == Place.TwoD) { kind = EmitterKind.TwoD; target = null; }
        else if (place == Place.World && kind == EmitterKind.Attached) { kind = EmitterKind.Positioned; target = null; }

        bool spatial = kind != EmitterKind.TwoD;
        // A missing listener fails quietly, so transitions do not flood the log.
        if (!ListenerOutput.Present || (spatial && !GameContext.HasListener))
            return Fail(library, cueName, AudioError.ListenerUnavailable,
                spatial ? "world sound skipped: no level camera with an audio listener is active (level loading, ending or reloading)."
                        : "sound skipped: no active Unity audio listener yet.",
                PlayStatus.Failed, true);
        // The clip profile is chosen by distance from the ear (2D uses distance 0); a profile with
        // no clip set culls the play without an error.
        var profileIndex = CueMix.ProfileAt(cue.Profiles, spatial ? Vector3.Distance(GameContext.Ear, position) : 0);
        var set = cue.Clips[profileIndex];
        if (set is null) return new PlayResult(PlayStatus.DistanceCulled, null, default);
        var clip = set[variant].Clip;
        if (clip is null || clip.WasCollected) return Fail(library, cueName, AudioError.DecodeFailed, "lost its clip (destroyed by another mod).");
        // Only one-shots can start past the end; a loop's start wraps.
        if (!definition.Loop && request.StartSeconds >= clip.length)
            return Fail(library, cueName, AudioError.InvalidOptions, "StartSeconds is past the end of the clip.");

        // The emitter key is the explicit Emitter if given, else one shared key for all 2D plays,
        // else the attached target's pointer, else null. A null key never counts toward the
        // per-emitter limit.
        object? key = request.Emitter ?? (kind == EmitterKind.TwoD ? Emitter.TwoDKey
            : kind == EmitterKind.Attached ? (object)target!.Pointer : null);
        // One pass finds the first free slot and counts non-prewarm plays of this same cue, both
        // in total and on this emitter.
        int free = -1, sameCue = 0, sameEmitter = 0, evictions = 0;
        Playback? lastSameEmitter = null;
        for (var i = 0; i < Logical.Length; i++)
        {
            var other = Logical[i];
            if (other is null) { if (free < 0) free = i; continue; }
            if (other.Prewarm || !ReferenceEquals(other.Cue, cue)) continue;
            sameCue++;
            if (key is not null && key.Equals(other.Emitter.Key)) { sameEmitter++; lastSameEmitter = other; }
        }
        // A bus seat is gifted to the incoming play only after the cue's limits say it may have
        // one; until then a refusal would take a seat from a voice that is about to be stopped.
        if (free < 0 || sameCue >= definition.MaxVoices || sameEmitter >= definition.MaxPerEmitter)
            return Reject(cue, free < 0 ? "all 256 sound states are in use."
                : sameCue >= definition.MaxVoices ? $"maxVoices {definition.MaxVoices} reached."
                : $"maxPerEmitter {definition.MaxPerEmitter} reached for emitter '{key}' (held by a play of the same cue {(now - lastSameEmitter!.Started).ToString("0.00", Invariant)} s old, {lastSameEmitter.State}{(lastSameEmitter.FadeEnd > 0 ? ", fading out" : "")}).",
                free >= 0);

        // 2D plays use -1. Otherwise the fixed dimension from the request is used, or the
        // dimension at the start position.
        var dimension = kind == EmitterKind.TwoD ? -1 : request.FixedDimension ? request.Dimension : GameContext.DimensionAt(position);
        var emitter = new Emitter(kind, key, position, target, dimension, request.FixedDimension);
        var handle = new AudioHandle(++_generation);
        var playback = new Playback(handle, cue, emitter, clip, spatial, free, request.Gain, pitch,
            request.StartSeconds % clip.length, now)
        { CueGain = request.CueGain, Prewarm = request.Prewarm };
        UpdatePosition(playback);
        Measure(playback);
        // PlacedAt is the baseline for the jump check in Tick.
        playback.PlacedAt = playback.Position;
        // Inaudible one-shots are culled now. Inaudible loops stay, because they can become
        // audible later.
        if (playback.Attenuation <= 0 && !definition.Loop) return new PlayResult(PlayStatus.DistanceCulled, null, default);
        var bus = cue.Bus;
        if (bus.Seats > 0)
        {
            // Only active, non-fading plays on the same bus and the same emitter key compete for
            // seats. object.Equals makes all null keys one group.
            var count = 0;
            for (var i = 0; i < Logical.Length; i++)
            {
                var other = Logical[i];
                if (other is null || other.Prewarm || other.FadeEnd > 0) continue;
                if (!ReferenceEquals(other.Cue.Bus, bus) || !Equals(key, other.Emitter.Key)) continue;
                BusPlays[count] = other;
                BusMembers[count++] = new BusMember(other.Cue.Definition.Priority, other.Audibility, other.Started);
            }
            // A negative result refuses the incoming play. Otherwise it is the number of victims
            // written to Victims.
            evictions = BusPolicy.Evict(BusMembers.AsSpan(0, count), bus.Seats, definition.Priority, playback.Audibility, Victims);
            if (evictions < 0)
                return Reject(cue, $"bus '{bus.Name}' holds stronger sounds in all {bus.Seats} seats for emitter '{key}'.", true);
            if (evictions > 0 && request.Prewarm)
                return Reject(cue, $"a silent prewarm never replaces a sound on bus '{bus.Name}'.", true);
        }
        var category = bus.Category;
        var categoryCount = 0;
        // Plays already chosen as bus victims are skipped, so the category count does not include
        // places about to be freed.
        for (var i = 0; i < Logical.Length; i++)
        {
            var other = Logical[i];
            if (other is null || other.Prewarm || other.FadeEnd > 0 || other.Category != category) continue;
            if (Replacing(other, evictions)) continue;
            CategoryPlays[categoryCount] = other;
            CategoryMembers[categoryCount++] = new BusMember(other.Cue.Definition.Priority, other.Audibility, other.Started);
        }
        var admission = CategoryPolicy.Admit(CategoryMembers.AsSpan(0, categoryCount), AudioCategories.Limits[(int)category],
            definition.Priority, playback.Audibility, out var victimIndex);
        if (admission == CategoryAdmission.Refuse)
            return Reject(cue, $"category '{AudioCategories.Name(category)}' has all {AudioCategories.Limits[(int)category]} places held by stronger or nearer sounds of every mod.", true);
        if (admission == CategoryAdmission.PushOut && request.Prewarm)
            return Reject(cue, $"a silent prewarm never pushes out a sound of category '{AudioCategories.Name(category)}'.", true);
        // An inaudible loop starts virtual without asking for a voice. A one-shot must get a voice
        // or is rejected.
        var voice = playback.Audibility > 0 || !definition.Loop ? FindVoice(playback, now) : -1;
        if (voice < 0 && !definition.Loop)
            return Reject(cue, "all 64 voices are busy with sounds that may not be stolen.");
        // Evictions and push-outs run only after every refusal has passed, so a rejected play
        // never stops another sound.
        for (var i = 0; i < evictions; i++) FadeOut(BusPlays[Victims[i]], BusPolicy.ReplaceFade, EndReason.Replaced);
        if (admission == CategoryAdmission.PushOut) FadeOut(CategoryPlays[victimIndex], BusPolicy.ReplaceFade, EndReason.PushedOut);

        Logical[free] = playback;
        _active++;
        handle.Playback = playback;
        // Only a play that is not a prewarm sets the throttle.
        if (!request.Prewarm) cue.NextAllowed = now + cue.Definition.MinInterval;
        if (definition.Loop && ForgeCore.Recording.Watched) Report(cue, kind, position, request, handle.Generation);
        // If Unity throws while starting the voice, End removes the play that was just stored, so
        // the slot is not left half-used.
        try
        {
            if (voice >= 0) StartVoice(playback, voice, now);
            else playback.State = PlaybackState.Virtualized;
            return new PlayResult(voice >= 0 ? PlayStatus.Started : PlayStatus.Virtualized, handle, default);
        }
        catch (Exception e)
        {
            End(playback, EndReason.Failed);
            return Fail(library, cueName, AudioError.VoiceFailed, "Unity refused to start the voice: " + e);
        }
    }

    /// <summary>
    /// For loop, one-shots pass 0 and loops pass their handle generation.
    /// </summary>
    private static void Report(CueHandle cue, EmitterKind kind, Vector3 position, in PlayRequest request,
        long loop)
    {
        var shown = new ForgeCore.ShownSound(
            cue.RecordingName,
            kind switch { EmitterKind.TwoD => ForgeCore.ShownPlace.Screen, EmitterKind.Attached => ForgeCore.ShownPlace.Attached,
                _ => ForgeCore.ShownPlace.World },
            position, request.Variant, request.Pitch, request.Gain, request.IsSelf, loop);
        ForgeCore.Recording.Sound(ref shown);
    }

    /// <summary>
    /// Linear scan over the bus victims chosen in this Play call.
    /// </summary>
    private static bool Replacing(Playback p, int evictions)
    {
        for (var i = 0; i < evictions; i++) if (ReferenceEquals(BusPlays[Victims[i]], p)) return true;
        return false;
    }

    /// <summary>
    /// The first fade wins; later requests neither shorten it nor change its reason.
    /// </summary>
    private static void FadeOut(Playback p, float seconds, EndReason reason)
    {
        if (p.FadeEnd > 0) return;
        p.FadeStart = AudioClock.Now;
        p.FadeEnd = p.FadeStart + seconds;
        p.State = PlaybackState.Fading;
        p.FadeReason = reason;
    }

    /// <summary>
    /// The detail is prefixed with library identity and cue name. Logging gets a key of identity,
    /// cue and code, and quiet skips logging.
    /// </summary>
    private static PlayResult Fail(AudioLibrary library, string? cue, AudioError code, string detail,
        PlayStatus status = PlayStatus.Failed, bool quiet = false)
    {
        var failure = new AudioFailure(code, library.Identity + "/" + cue + ": " + detail);
        var key = library.Identity + "|" + cue + "|" + code;
        if (!quiet) AudioLog.Report(key, failure);
        return new PlayResult(status, null, failure);
    }

    internal static PlayResult TargetGone(AudioLibrary library, string cue)
        => Fail(library, cue, AudioError.TargetDestroyed, "cannot follow a destroyed object.",
            PlayStatus.Failed, true);

    private static PlayResult Reject(CueHandle cue, string detail, bool quiet = false)
        => Fail(cue.Library, cue.Definition.Name, AudioError.VoiceLimit,
            "rejected: " + detail, PlayStatus.BudgetRejected, quiet);

    private static bool Finite(float n, float min, float max) => float.IsFinite(n) && n >= min && n <= max;
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    /// <summary>
    /// Called after a large jump: looks the dimension up again at the new position and resets the
    /// jump baseline.
    /// </summary>
    private static void Replace(Playback p)
    {
        p.Emitter.Dimension = GameContext.DimensionAt(p.Position);
        p.PlacedAt = p.Position;
    }

    /// <summary>
    /// A lost target leaves the position frozen at its last known value.
    /// </summary>
    private static void UpdatePosition(Playback p)
    {
        if (p.Emitter.Kind == EmitterKind.Attached)
        {
            if (!p.TargetLost) p.Position = p.Emitter.Target!.position;
        }
        else
            p.Position = p.Emitter.Position;
    }

    /// <summary>
    /// A 2D play has attenuation 1. A spatial play gets 0 with no listener or in another dimension,
    /// else the cue's distance curve. Audibility multiplies in the gains: attenuation 0.5, gain 1,
    /// cue gain 0.8, bus gain 1 give 0.4.
    /// </summary>
    private static void Measure(Playback p)
    {
        var attenuation = 1f;
        if (p.Spatial)
            attenuation = !GameContext.HasListener || p.Emitter.Dimension != GameContext.Dimension ? 0
                : p.Cue.Definition.Space.Attenuation(Vector3.Distance(GameContext.Ear, p.Position));
        p.Attenuation = attenuation;
        p.Audibility = attenuation * p.Gain * p.CueGain * p.Cue.Bus.Gain;
    }

    private static string Name(Playback p) => p.Cue.Library.Identity + "/" + p.Cue.Definition.Name;

    /// <summary>
    /// Snapshots each voice owner's rank and lets VoicePolicy choose; a negative result means no
    /// voice may be taken.
    /// </summary>
    private static int FindVoice(Playback incoming, double now)
    {
        for (var i = 0; i < Voices.Length; i++) Ranks[i] = Voices[i]?.Owner?.Rank;
        return VoicePolicy.Select(Ranks, incoming.Rank, now);
    }

    private static void StartVoice(Playback p, int slot, double now)
    {
        // A dead voice is discarded first: its owner ends as Failed and its leftover root object
        // is destroyed.
        var voice = Voices[slot];
        if (voice is not null && !voice.Alive)
        {
            if (voice.Owner is not null) End(voice.Owner, EndReason.Failed);
            if (voice.Root is not null && !voice.Root.WasCollected) UnityEngine.Object.Destroy(voice.Root);
            voice = Voices[slot] = null;
        }
        voice ??= Voices[slot] = new NativeVoice("ForgeAudio.Voice." + slot);
        // Taking a voice from a live owner virtualizes a loop, which keeps its slot and phase, but
        // ends a one-shot as Stolen.
        if (voice.Owner is { } old)
        {
            if (old.Cue.Definition.Loop) Virtualize(old);
            else End(old, EndReason.Stolen);
        }
        voice.Reset();
        voice.Owner = p;
        p.RealSlot = slot;
        p.Started = now;
        // A play that gets a voice while fading stays in the Fading state.
        p.State = p.FadeEnd > 0 ? PlaybackState.Fading : PlaybackState.Playing;
        Occlusion.Reset(slot);
        voice.Source.clip = p.Clip;
        voice.Source.loop = p.Cue.Definition.Loop;
        voice.Source.pitch = p.Pitch;
        voice.WrittenPitch = p.Pitch;
        // The voice starts at the tracked phase, so a loop coming back from virtual resumes in
        // step.
        voice.Source.time = (float)(p.Phase % p.Clip.length);
        // dt 0 snaps occlusion and duck straight to their targets before the first sound.
        Apply(p, voice, 0);
        voice.Source.Play();
        p.Progress = new OneShotProgress(p.Phase, AudioSettings.dspTime, now);
    }

    /// <summary>
    /// The voice is reset but stays in Voices. The play keeps its logical slot, and Tick keeps
    /// advancing its phase.
    /// </summary>
    private static void Virtualize(Playback p)
    {
        if (p.RealSlot >= 0) Voices[p.RealSlot].Reset();
        p.RealSlot = -1;
        p.State = PlaybackState.Virtualized;
    }

    // One silent test voice, checking that Unity can create and start an AudioSource.
    private static void SelfTest()
    {
        _selfTested = true;
        NativeVoice? voice = null;
        AudioClip? clip = null;
        try
        {
            // 441 samples at 44100 Hz make a silent mono clip of 10 ms.
            clip = AudioClip.Create("ForgeAudio.SelfTest", 441, 1, 44100, false);
            var data = new Il2CppStructArray<float>(441);
            if (!AudioClip.SetData(clip, data, 441, 0)) throw new InvalidOperationException("Unity refused the silent test clip.");
            voice = new NativeVoice("ForgeAudio.SelfTest");
            voice.Probe(clip);
        }
        catch (Exception e)
        {
            AudioLog.Report(AudioError.VoiceFailed,
                "Voice self-test failed: Unity could not create or start an AudioSource, so no sound can play: " + e);
        }
        finally
        {
            // Both test objects are destroyed whether the probe passed or threw.
            if (voice is not null && voice.Root is not null && !voice.Root.WasCollected) UnityEngine.Object.Destroy(voice.Root);
            if (clip is not null && !clip.WasCollected) UnityEngine.Object.Destroy(clip);
        }
    }

    private static void UpdateDoppler(Playback p, double now)
    {
        // Speeds are measured over at least ~20 ms, so sample jitter cannot whip the pitch.
        var dt = now - p.LastDoppler;
        // Returning early also skips the sample update below, so each speed covers the whole
        // interval since the last sample.
        if (dt < 0.02) return;
        if (p.HasPrev && GameContext.HasListener)
        {
            var toEmitter = p.Position - GameContext.Ear;
            var distance = toEmitter.magnitude;
            // Within half a metre the direction is unstable, so only the sample is taken.
            if (distance > 0.5f)
            {
                var direction = toEmitter / distance;
                var emitterSpeed = Vector3.Dot((p.Position - p.PrevPosition) / (float)dt, direction);
                var listenerSpeed = Vector3.Dot(GameContext.EarVelocity, direction);
                // direction points from ear to emitter, so a receding emitter lowers the pitch. At
                // 34.3 m/s away with a still listener, raw = 343 / 377.3 ≈ 0.909. The denominator
                // floor of 68.6 caps raw at 5 before the clamp.
                var raw = (SpeedOfSound + listenerSpeed) / Mathf.Max(68.6f, SpeedOfSound + emitterSpeed);
                var shift = Mathf.Clamp(1 + (raw - 1) * p.Cue.Definition.Space.Doppler, 0.5f, 2f);
                // Moves 30% of the way to the new shift on each sample, smoothing steps.
                p.Doppler += (shift - p.Doppler) * 0.3f;
            }
        }
        // The sample is always recorded, so the next measurement has a start point.
        p.PrevPosition = p.Position;
        p.HasPrev = true;
        p.LastDoppler = now;
    }

    /// <summary>
    /// Every audible, non-fading play whose bus has a DuckMask becomes a duck source. Each play
    /// then gets a DuckTarget from those sources, given its own slot and category, or 1 when there
    /// are none.
    /// </summary>
    private static void UpdateDucking()
    {
        var count = 0;
        for (var i = 0; i < Logical.Length; i++)
        {
            var p = Logical[i];
            if (p is null || p.FadeEnd > 0 || p.Audibility <= 0) continue;
            var bus = p.Cue.Bus;
            if (bus.DuckMask == 0) continue;
            Duckers[count++] = new DuckSource(i, bus.DuckMask, DuckPolicy.Factor(bus.DuckDb));
        }
        var ducks = Duckers.AsSpan(0, count);
        for (var i = 0; i < Logical.Length; i++)
        {
            var p = Logical[i];
            if (p is not null) p.DuckTarget = count == 0 ? 1 : DuckPolicy.Target(ducks, i, p.Category);
        }
    }

    internal static void Tick()
    {
        // The flag is cleared before recovery, so a change flagged during recovery is handled next
        // tick.
        if (DeviceChanged) { DeviceChanged = false; RecoverDevice(); }
        while (PendingDispose.TryDequeue(out var library)) library.Dispose();
        while (PendingControl.TryDequeue(out var pending)) Control(pending.Handle, pending.Value, pending.Kind);
        if (!_selfTested && ListenerOutput.Present) SelfTest();
        var now = GameContext.Now;
        // Even with nothing playing, pending end notices are still dispatched.
        if (_active == 0) { DispatchEnded(); return; }
        var dsp = AudioSettings.dspTime;
        for (var i = 0; i < Logical.Length; i++)
        {
            var p = Logical[i];
            if (p is null) continue;
            // Detected once per play: the position freezes and a 0.15 s fade ends it as
            // TargetDestroyed.
            if (p.Emitter.Kind == EmitterKind.Attached && !p.TargetLost && ForgeCore.NativeObjects.Gone(p.Emitter.Target))
            {
                p.TargetLost = true;
                FadeOut(p, TargetLostFade, EndReason.TargetDestroyed);
            }
            if (p.Clip is null || p.Clip.WasCollected)
            {
                AudioLog.Report("clip-destroyed", AudioError.DecodeFailed, "Clip destroyed: " + Name(p));
                End(p, EndReason.Failed);
                continue;
            }
            // A finished fade ends the play with the reason stored when the fade began.
            if (p.FadeEnd > 0 && now >= p.FadeEnd) { End(p, p.FadeReason); continue; }
            if (p.RealSlot >= 0 && !Voices[p.RealSlot].Alive)
            {
                AudioLog.Report("voice-destroyed", AudioError.NotReady, "Owned Unity voice was destroyed: " + Name(p));
                End(p, EndReason.Failed);
                continue;
            }
            if (p.RealSlot >= 0)
            {
                var source = Voices[p.RealSlot].Source;
                if (p.Cue.Definition.Loop)
                {
                    // A loop voice that stopped after a 0.1 s grace goes virtual; the promotion
                    // pass below may give it a voice again.
                    if (!source.isPlaying && now - p.Started > 0.1) Virtualize(p);
                }
                else
                {
                    // The progress tracker compares source time and the DSP clock to tell
                    // completion from a stall.
                    var state = p.Progress.Update(source.time, source.isPlaying, p.Clip.length, source.pitch, dsp, now);
                    if (state != OneShotState.Playing)
                    {
                        if (state == OneShotState.Stalled)
                            AudioLog.Report("one-shot-stalled", AudioError.NotReady,
                                "Unity one-shot position and DSP clock stalled; voice reclaimed: " + Name(p));
                        End(p, state == OneShotState.Completed ? EndReason.Completed : EndReason.Failed);
                        continue;
                    }
                }
            }
            // Phase advances by elapsed time times base pitch, for virtual plays too, and ignores
            // Doppler. Pitch 1.5 over 0.02 s adds 0.03 s, and a backwards clock adds nothing.
            p.Phase += Math.Max(0, now - p.LastTick) * p.Pitch;
            p.LastTick = now;
            if (p.Cue.Definition.Loop) p.Phase %= p.Clip.length;
            UpdatePosition(p);
            if (p.Emitter.Kind == EmitterKind.Attached && !p.Emitter.FixedDimension && !p.TargetLost
                && (p.Position - p.PlacedAt).sqrMagnitude > JumpMetres * JumpMetres) Replace(p);
            if (p.Spatial && p.Cue.Definition.Space.Doppler > 0) UpdateDoppler(p, now);
            if (!Finite(p.Position))
            {
                AudioLog.Report("emitter-non-finite", AudioError.InvalidOptions, "Emitter position became non-finite: " + Name(p));
                End(p, EndReason.Failed);
                continue;
            }
            Measure(p);
            // An inaudible loop gives up its voice but stays alive.
            if (p.RealSlot >= 0 && p.Audibility <= 0 && p.Cue.Definition.Loop) Virtualize(p);
        }
        // Any audible play without a voice tries to get one, after all audibility values are
        // fresh.
        for (var i = 0; i < Logical.Length; i++)
        {
            var p = Logical[i];
            if (p is { RealSlot: < 0, Audibility: > 0 })
            {
                var slot = FindVoice(p, now);
                if (slot >= 0) StartVoice(p, slot, now);
            }
        }
        for (var i = 0; i < Voices.Length; i++)
        {
            var p = Voices[i]?.Owner;
            Eligible[i] = p is not null && p.Spatial && p.Cue.Definition.Environment && p.Audibility > 0 && GameContext.HasListener;
        }
        int occluded;
        // Occlusion.Next hands out eligible voices to test this frame until it returns a negative
        // value; an occluded emitter targets 0.35 volume.
        while ((occluded = Occlusion.Next(Time.frameCount, now, Eligible)) >= 0)
        {
            var p = Voices[occluded].Owner!;
            p.OcclusionTarget = GameContext.Occluded(p.Position, p.Emitter.Target) ? 0.35f : 1;
        }
        UpdateDucking();
        for (var i = 0; i < Voices.Length; i++)
        {
            var voice = Voices[i];
            if (voice?.Owner is not null)
                Apply(voice.Owner, voice, Math.Clamp(Time.unscaledDeltaTime, 0, 0.1f));
        }
        DispatchEnded();
    }

    // The device returned or changed: the voices from before are gone, so loops go virtual
    // to start over on a new voice and one-shots end.
    private static void RecoverDevice()
    {
        // Stolen or dead voices leave one-shots unable to resume, so they end as DeviceChanged.
        for (var i = 0; i < Logical.Length; i++)
        {
            var p = Logical[i];
            if (p is null) continue;
            if (p.Cue.Definition.Loop) Virtualize(p);
            else End(p, EndReason.DeviceChanged);
        }
    }

    // Occlusion and ducking ease a tick or two behind; volume, pitch and pan go out only when they move.
    private static void Apply(Playback p, NativeVoice v, float dt)
    {
        // With dt = 1/60, k = 1 - exp(-0.2) ≈ 0.18 per frame.
        var k = dt == 0 ? 1 : 1 - MathF.Exp(-dt * 12);
        p.Occlusion += (p.OcclusionTarget - p.Occlusion) * k;
        p.Duck = dt == 0 ? p.DuckTarget : DuckPolicy.Step(p.Duck, p.DuckTarget, dt);
        // The fade runs linearly from 1 at FadeStart to 0 at FadeEnd: 0.25 s into a 1 s fade gives
        // 0.75.
        var fade = p.FadeEnd > 0 ? (float)Math.Clamp((p.FadeEnd - GameContext.Now) / (p.FadeEnd - p.FadeStart), 0, 1) : 1;
        var volume = Math.Clamp(p.Audibility * GameContext.Volume(p.Category) * p.Occlusion * p.Duck * fade, 0, 1);
        if (volume != v.WrittenVolume) { v.Source.volume = volume; v.WrittenVolume = volume; }
        var pitch = Math.Clamp(p.Pitch * p.Doppler, 0.1f, 3);
        if (pitch != v.WrittenPitch) { v.Source.pitch = pitch; v.WrittenPitch = pitch; }
        float pan = 0;
        if (p.Spatial && GameContext.HasListener)
        {
            var toEar = p.Position - GameContext.Ear;
            var distance = toEar.magnitude;
            var space = p.Cue.Definition.Space;
            // The right-hand share of the direction is scaled by 0.75, grows with distance up to
            // Near, and shrinks with Spread. Straight to the right at Near, with Blend 1 and
            // Spread 90, pan is 0.375.
            pan = distance < 0.01f ? 0
                : Math.Clamp(Vector3.Dot(toEar, GameContext.Right) / distance, -1, 1) * 0.75f
                    * Math.Min(1, distance / space.Near) * space.Blend * (1 - space.Spread / 180);
        }
        if (pan != v.WrittenPan) { v.Source.panStereo = pan; v.WrittenPan = pan; }
    }

    /// <summary>
    /// An off-thread call is queued and returns true before validation. On the main thread, gain
    /// must be 0 to 4 and a stop fade 0 to 3600 s.
    /// </summary>
    internal static bool Control(AudioHandle handle, float value, ControlKind kind)
    {
        if (!AudioKit.Ready) return false;
        // Calls from other threads are queued and applied on the main thread at the next tick.
        if (Environment.CurrentManagedThreadId != AudioKit.MainThread)
        {
            PendingControl.Enqueue((handle, value, kind));
            return true;
        }
        if (!Finite(value, 0, kind == ControlKind.Gain ? 4 : 3600))
        {
            AudioLog.Report(AudioError.InvalidOptions,
                "AudioHandle." + kind + ": " + value + " is out of range (gain 0-4, fade 0-3600 s).");
            return false;
        }
        var p = handle.Playback;
        if (p is null) return false;
        if (kind == ControlKind.Stop)
        {
            // Stop with 0 ends the play at once; a positive value starts a fade unless one is
            // already running.
            if (value == 0) End(p, EndReason.Stopped);
            else if (p.FadeEnd <= 0)
            {
                p.FadeStart = AudioClock.Now;
                p.FadeEnd = p.FadeStart + value;
                p.State = PlaybackState.Fading;
            }
        }
        else p.Gain = value;
        return true;
    }

    /// <summary>
    /// Repeated calls are ignored once the handle's gate reports ended. Otherwise it frees the
    /// voice, decrements _active only if the slot was occupied, clears the slot and finishes the
    /// handle.
    /// </summary>
    private static void End(Playback p, EndReason reason)
    {
        if (p.Handle.Gate.Ended) return;
        if (p.RealSlot >= 0) Voices[p.RealSlot].Reset();
        p.RealSlot = -1;
        if (Logical[p.LogicalSlot] is not null) _active--;
        Logical[p.LogicalSlot] = null;
        p.Handle.Finish(reason);
    }

    internal static void StopLibrary(AudioLibrary library, float fadeSeconds)
    {
        for (var i = 0; i < Logical.Length; i++)
        {
            var p = Logical[i];
            // Goes through Control, so off-thread calls are queued; the loop stops at the first
            // failed Control.
            if (p is not null && ReferenceEquals(p.Cue.Library, library) && !Control(p.Handle, fadeSeconds, ControlKind.Stop)) break;
        }
    }

    internal static void DisposeLibrary(AudioLibrary library)
    {
        // Every play of the library ends before Assets.ReleaseLibrary runs.
        for (var i = 0; i < Logical.Length; i++)
            if (Logical[i]?.Cue.Library is { } l && ReferenceEquals(l, library)) End(Logical[i]!, EndReason.LibraryDisposed);
        Assets.ReleaseLibrary(library);
    }

    internal static void Clear(EndReason reason)
    {
        // While it runs, _clearing makes Play refuse, including calls from end callbacks.
        if (_clearing) return;
        _clearing = true;
        try
        {
            for (var i = 0; i < Logical.Length; i++) if (Logical[i] is { } p) End(p, reason);
            // Every voice object is destroyed and its occlusion state reset, so voices are created
            // fresh afterwards.
            for (var i = 0; i < Voices.Length; i++)
            {
                var v = Voices[i];
                if (v is not null && v.Root is not null) UnityEngine.Object.Destroy(v.Root);
                Voices[i] = null;
                Eligible[i] = false;
                Occlusion.Reset(i);
            }
            DispatchEnded();
        }
        finally { _clearing = false; }
    }

    internal static void NotifyEnded(AudioHandle handle) => EndNotifications.Enqueue(handle);

    private static void DispatchEnded()
    {
        // Only the notices queued before dispatch began are handled, so a callback that ends
        // another play waits for the next dispatch instead of extending this loop.
        var count = EndNotifications.Count;
        while (count-- > 0) EndNotifications.Dequeue().DispatchEnded();
    }
}
