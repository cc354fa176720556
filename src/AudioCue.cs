using UnityEngine;

namespace ForgeAudio;

/// <summary>A lightweight reference to a cue in a sound library.</summary>
public sealed class AudioCue
{
	internal AudioCue(AudioLibrary library, string name)
	{
		Library = library;
		Name = name;
		// Computed once here, since the name never changes.
		Key = SyncKey.Of(name);
	}

	/// <summary>The library that owns the cue.</summary>
	public AudioLibrary Library { get; }

	/// <summary>The cue name inside its library.</summary>
	public string Name { get; }

	internal readonly ulong Key;

	/// <summary>True while the library is alive, loaded, and may be played. The cue itself is verified on the first play.</summary>
	public bool IsReady => !Library.IsDisposed && (cue is not null || Library.Has(Name));

	/// <summary>Plays a 2D (screen) cue.</summary>
	public PlayResult Play(PlayOptions? options = null) =>
		Resolve(out var cue) is { } missing ? missing : Engine.Play(cue, EmitterKind.TwoD, default, null, options);

	/// <summary>Plays a cue at a fixed world position.</summary>
	public PlayResult Play(Vector3 position, PlayOptions? options = null) =>
		Resolve(out var cue) is { } missing ? missing : Engine.Play(cue, EmitterKind.Positioned, position, null, options);

	/// <summary>Plays a cue attached to a transform.</summary>
	public PlayResult Play(Transform follow, PlayOptions? options = null) =>
		Resolve(out var cue) is { } missing ? missing : Engine.Play(cue, EmitterKind.Attached, default, follow, options);

	/// <summary>Plays the cue for every player: the variant is picked here, and every player places it exactly as for a play at <paramref name="position"/>.</summary>
	/// <remarks>Every copy of the mod must contain the cue: a player without it draws a warning and skips that play.</remarks>
	public PlayResult PlayEverywhere(Vector3 position, PlayOptions? options = null, bool reliable = false) =>
		Resolve(out var cue) is { } missing ? missing : SyncPlays.Play(this, cue, SyncPlace.World, position, options, reliable);

	/// <summary>Plays the cue for every player as a 2D one: each player hears it with no world position.</summary>
	public PlayResult PlayEverywhere(PlayOptions? options = null, bool reliable = false) =>
		Resolve(out var cue) is { } missing ? missing : SyncPlays.Play(this, cue, SyncPlace.Local, default, options, reliable);

	/// <summary>
	/// Returns null and sets the handle when the cue can play; otherwise returns the failure result
	/// for the caller to hand back.
	/// </summary>
	internal PlayResult? Resolve(out CueHandle? cue)
	{
		cue = null;
		// The refusal check runs on every call, before the cache is used, so a cached cue still
		// stops playing once its library is refused.
		if (Engine.Refuse(Library, Name) is { } refusal) return refusal;
		// A found handle is cached for later plays. A miss leaves the field null, so the next call
		// looks again.
		if (this.cue is null && !Library.Cues.TryGetValue(Name, out this.cue))
		{
			return Engine.Missing(Library, Name);
		}

		cue = this.cue;
		return null;
	}

	CueHandle? cue;
}
