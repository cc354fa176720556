/*
 * Defines the public play surface of the audio library. Callers describe an occurrence with
 * PlayOptions, AudioLibrary forwards play, stop, dispose and sustain requests to Engine, and each
 * request comes back as a PlayResult carrying a status and possibly an AudioHandle. The handle
 * tracks its Playback until Finish ends it through its EndGate, then Engine is notified and
 * DispatchEnded drains the Ended callbacks. Prewarm walks the library's one-shot cues by playing
 * one silently at the listener per call. The file also holds WeaponActionClaim, a disposable entry
 * in a claim book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// How you want this occurrence played. Gain defaults to 1 so OfGain can cache the common default.
public sealed class PlayOptions
{
    /// <summary>
    /// Keyed by the exact float value, so 0.5f and 0.50001f get separate entries; nothing in this
    /// class removes entries.
    /// </summary>
    private static readonly Dictionary<float, PlayOptions> Gains = [];

    /// OfGain reuses one immutable options object per gain value. Do not mutate a cached instance.
    public static PlayOptions OfGain(float gain)
    {
        // On a miss the new options object is stored and returned, so calling OfGain(0.5f) twice
        // yields the same instance both times.
        if (!Gains.TryGetValue(gain, out var options))
            Gains.Add(gain, options = new PlayOptions { Gain = gain });
        return options;
    }

    public float Gain { get; init; } = 1f;
    public float? Pitch { get; init; }
    public int? Variant { get; init; }
    public float StartSeconds { get; init; }
    public bool IsSelf { get; init; }
    public int? Dimension { get; init; }
    public object Emitter { get; init; }
    /// <summary>
    /// Set by the Silent options in AudioLibrary, which its Prewarm uses for its warm-up plays.
    /// </summary>
    internal bool Prewarm { get; init; }
}

public readonly struct PlayResult
{
    private readonly PlayStatus _status;
    private readonly AudioHandle _handle;
    private readonly AudioFailure _error;

    public PlayStatus Status => _status;
    public AudioHandle Handle => _handle;
    /// <summary>
    /// A Failed result whose error code is None, as when the struct is built without an error,
    /// reports NotReady instead, so a failure never surfaces without a code; any other status
    /// returns the stored error unchanged.
    /// </summary>
    public AudioFailure Error
        => _status is not PlayStatus.Failed || _error.Code is not AudioError.None
        ? _error
        : new AudioFailure(AudioError.NotReady, "Uninitialized play result.");
    /// <summary>
    /// Only Started and Virtualized count as accepted; Throttled, Failed and every other status do
    /// not.
    /// </summary>
    public bool Accepted => _status is PlayStatus.Started or PlayStatus.Virtualized;

    internal PlayResult(PlayStatus status, AudioHandle handle = null, AudioFailure error = default)
    {
        _status = status;
        _handle = handle;
        _error = error;
    }
}

/// An occurrence.
public sealed class AudioHandle
{
    /// <summary>
    /// Finish does its end work only when Gate.End returns true.
    /// </summary>
    internal readonly EndGate Gate = new();
    internal Playback Playback;

    public long Generation { get; }
    /// <summary>
    /// A handle with no Playback, including one that has finished, reads as Ended.
    /// </summary>
    public PlaybackState State => Playback?.State ?? PlaybackState.Ended;
    public EndReason? Reason { get; private set; }
    public event Action<EndReason> Ended;

    internal AudioHandle(long generation) => Generation = generation;

    public bool Stop(float fadeSeconds = 0f) => Engine.Control(this, fadeSeconds, ControlKind.Stop);

    public bool SetGain(float gain) => Engine.Control(this, gain, ControlKind.Gain);

    /// <summary>
    /// Playback is cleared and Reason set before Engine is told, so Reason already has a value when
    /// DispatchEnded reads Reason.Value.
    /// </summary>
    internal void Finish(EndReason reason)
    {
        if (!Gate.End())
            return;

        Playback = null;
        Reason = reason;
        Engine.NotifyEnded(this);
    }

    /// Drains exactly once in registration order. Callback exceptions are caught and logged.
    internal void DispatchEnded()
    {
        if (Recording.Watched)
            Recording.SoundEnded(Generation);
        // The delegate is copied and the event cleared before any callback runs, so a callback
        // that subscribes again is not called in this drain and a second dispatch finds nothing.
        var callbacks = Ended;
        Ended = null;
        if (callbacks is null)
            return;
        foreach (Action<EndReason> callback in callbacks.GetInvocationList())
        {
            // A throwing callback is reported as CallbackFailed and the remaining callbacks still
            // run.
            try { callback(Reason.Value); }
            catch (Exception error) { AudioLog.Report(AudioError.CallbackFailed, error.ToString()); }
        }
    }
}

/// One authored library.
public sealed class AudioLibrary : IDisposable
{
    /// <summary>
    /// Created on the first Prewarm after loading; ResetPrewarm drops it so the next call starts
    /// the walk over.
    /// </summary>
    private PrewarmProgress _prewarm;
    internal readonly ulong Key;
    internal Catalog Catalog = new();
    /// <summary>
    /// Cue names match ignoring case, so Has("Step") and Has("step") agree.
    /// </summary>
    internal readonly Dictionary<string, CueHandle> Cues = new(StringComparer.OrdinalIgnoreCase);
    internal readonly List<ClipLease> Assets = [];
    internal readonly Dictionary<ulong, CueHandle> CueKeys = new();
    internal Dictionary<string, string> Files;

    internal AudioLibrary(string identity, string folder)
    {
        Identity = identity;
        Folder = folder;
        Key = SyncKey.Of(identity);
    }

    /// <summary>
    /// Without a Files map a name resolves under Folder, e.g. "sfx" and "hit.ogg" give sfx/hit.ogg
    /// on a slash-separated system; with a map the name must be a key or the dictionary indexer
    /// throws.
    /// </summary>
    internal string PathOf(string file) => Files is null ? Path.Combine(Folder, file) : Files[file];

    public string Identity { get; }
    public string Folder { get; }
    public bool IsLoaded { get; internal set; }
    public bool IsDisposed { get; private set; }
    public AudioFailure? Error { get; internal set; }

    /// <summary>
    /// A null name throws at once; whether the cue exists is not checked here.
    /// </summary>
    public AudioCue Cue(string cue) => new(this, cue ?? throw new ArgumentNullException(nameof(cue)));
    public static AudioLibrary Find(string identity) => ForgeAudio.Assets.Find(identity);
    /// False for null and unknown names.
    public bool Has(string cue) => cue is not null && Cues.ContainsKey(cue);

    /// 2-D play.
    public PlayResult Play(string cue, PlayOptions options = null)
        => Engine.Play(this, cue, EmitterKind.TwoD, default, null, options);
    /// Positioned play.
    public PlayResult Play(string cue, Vector3 position, PlayOptions options = null)
        => Engine.Play(this, cue, EmitterKind.Positioned, position, null, options);
    /// Attached play.
    public PlayResult Play(string cue, Transform follow, PlayOptions options = null)
        => Engine.Play(this, cue, EmitterKind.Attached, default, follow, options);

    public void StopAll(float fadeSeconds = 0f) => Engine.StopLibrary(this, fadeSeconds);
    /// Another thread enqueues the same owner operation. Repeated calls are no-ops.
    public void Dispose()
    {
        if (IsDisposed) return;
        // Before the kit is ready, disposal only marks the library disposed and calls nothing in
        // Engine.
        if (!AudioKit.Ready)
        {
            IsDisposed = true;
            return;
        }
        // Off the main thread the work is handed to Engine.QueueDispose and IsDisposed stays false
        // until the queued main-thread path runs.
        if (Environment.CurrentManagedThreadId != AudioKit.MainThread)
        {
            Engine.QueueDispose(this);
            return;
        }

        // Set before DisposeLibrary, so Sustain and Prewarm already treat the library as disposed
        // during teardown.
        IsDisposed = true;
        Engine.DisposeLibrary(this);
    }

    public AudioSustain Sustain(string cue, Transform owner, PlayOptions options = null,
        Func<bool> keepWhile = null)
    {
        if (owner is null) throw new ArgumentNullException(nameof(owner));
        var sustain = new AudioSustain(this, cue, owner, options, keepWhile);
        // A gone owner or a disposed library yields an inactive sustain that is neither played nor
        // added to Sustains.
        if (NativeObjects.Gone(owner) || IsDisposed)
        {
            sustain.IsActive = false;
            return sustain;
        }
        // Only the handle from the result is kept; the sustain is registered whatever status the
        // play returned.
        sustain.Voice = Play(cue, owner, options).Handle;
        Sustains.Add(sustain);
        return sustain;
    }

    public AudioVoice Voice(Transform anchor) => new(this, anchor ?? throw new ArgumentNullException(nameof(anchor)));

    /// Verifies that every name matches an authored cue. Existence only, not variant or audio decode readiness.
    public void Require(params string[] cues)
    {
        // Checks run in order of load error, load completion, then names, so a failed library
        // reports its error rather than that loading is unfinished.
        if (Error is { } failure)
            throw new InvalidDataException(Identity + " sounds cannot load: " + failure);
        if (!IsLoaded)
            throw new InvalidOperationException(Identity + " sounds have not finished loading.");
        var missing = CueRequirement.Missing(Has, cues);
        if (missing is not null)
            throw new InvalidDataException(Identity + " sounds missing from the audio folder or its cues.forge: " + missing);
    }

    /// <summary>
    /// Returns true once finished or when nothing more can be done (disposed or failed), false
    /// while more calls are needed; each call plays at most one cue.
    /// </summary>
    public bool Prewarm()
    {
        if (IsDisposed || Error.HasValue)
            return true;
        if (!IsLoaded)
            return false;
        _prewarm ??= new PrewarmProgress(Identity, PrewarmProgress.OneShots(Cues.Values.Select(cue => cue.Definition)));

        var current = _prewarm.Current;
        if (current is null)
            return true;
        var result = Play(current, GameContext.Ear, Silent);
        // Accepted or Throttled counts as Started, a Failed result with ListenerUnavailable means
        // wait, and any other outcome is refused.
        var step = result.Accepted || result.Status is PlayStatus.Throttled
            ? PrewarmStep.Started
            : result.Status is PlayStatus.Failed && result.Error.Code is AudioError.ListenerUnavailable
            ? PrewarmStep.Waiting
            : PrewarmStep.Refused;
        // The status name stands in as the message when the error has no Detail.
        var warning = _prewarm.Report(step, result.Error.Detail ?? result.Status.ToString());
        if (warning is not null)
            AudioLog.Report(AudioError.NotReady, warning);
        return _prewarm.Done;
    }

    internal void ResetPrewarm() => _prewarm = null;

    /// Convenience overloads for a scene object that may have disappeared across the public API boundary.

    public PlayResult Play(string cue, GameObject follow, PlayOptions options = null)
        => NativeObjects.Gone(follow) ? Engine.TargetGone(this, cue) : Play(cue, follow.transform, options);
    /// Starts inactive when owner is already gone.
    public AudioSustain Sustain(string cue, GameObject owner, PlayOptions options = null,
        Func<bool> keepWhile = null)
        => NativeObjects.Gone(owner) ? new AudioSustain(this, cue, null, options, keepWhile) { IsActive = false }
          : Sustain(cue, owner.transform, options, keepWhile);

    /// <summary>
    /// Zero gain plus the Prewarm flag keeps warm-up plays at the listener silent.
    /// </summary>
    private static readonly PlayOptions Silent = new() { Gain = 0f, Prewarm = true };
}

/// <summary>
/// A mod's claim on some actions of one weapon at a given priority; Active follows the book entry's
/// Live flag, and Dispose removes the entry from WeaponActions.Book only when one has been
/// assigned.
/// </summary>
public sealed class WeaponActionClaim : IDisposable
{
    internal WeaponActionClaim(string modId, Item weapon, WeaponAction kinds, int priority, IWeaponActionHandler handler)
    {
        ModId = modId;
        Weapon = weapon;
        Kinds = kinds;
        Priority = priority;
        Handler = handler;
    }
    public string ModId { get; }
    public Item Weapon { get; }
    public WeaponAction Kinds { get; }
    public int Priority { get; }
    public bool Active => Entry is { Live: true };
    internal ClaimBook<WeaponActionClaim>.Entry Entry;
    internal bool HandlerFailed;
    internal readonly IWeaponActionHandler Handler;

    public void Dispose()
    {
        if (Entry is not null)
            WeaponActions.Book.Remove(Entry);
    }
}
