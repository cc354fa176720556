using UnityEngine;

namespace ForgeAudio;

/// <summary>One fixed slot for a significant looping cue whose trigger repeats: a weapon owns one for as long as it exists, and plays into it every time it fires.</summary>
/// <remarks>
/// A slot built once and re-played is parented to the thing that makes the sound, so its emitter and its lifetime
/// follow it. Starting a play on the slot stops the one it held before.
/// </remarks>
public sealed class AudioVoice
{
	AudioHandle? _handle;
	AudioLibrary? _playingLibrary;
	string? _cue;

	internal AudioVoice(AudioLibrary library, Transform? anchor)
	{
		_library = library;
		Anchor = anchor;
	}

	/// <summary>The transform the slot moves with.</summary>
	public Transform? Anchor { get; }

	readonly AudioLibrary _library;

	/// <summary>True while the last play still runs or is virtualized waiting to return.</summary>
	public bool Playing => _handle?.State is PlaybackState.Playing or PlaybackState.Virtualized;

	/// <summary>True while the last play runs the named cue of the library the slot was created for.</summary>
	public bool IsPlaying(string cue) => Playing && _cue == cue && ReferenceEquals(_playingLibrary, _library);

	/// <summary>True while the last play runs the cue the reference names in its own library.</summary>
	public bool IsPlaying(AudioCue cue) => Playing && _cue == cue.Name && ReferenceEquals(_playingLibrary, cue.Library);

	/// <summary>Starts the named cue of the slot's library on the slot, cutting off whatever it played before; returns false if the cue could not play (the old play was still cut off).</summary>
	public bool Play(string cue, float gain = 1f) => PlayIn(_library, cue, gain);

	/// <summary>Starts the cue the reference names on the slot, cutting off whatever it played before; returns false if the cue could not play (the old play was still cut off).</summary>
	public bool Play(AudioCue cue, float gain = 1f) => PlayIn(cue.Library, cue.Name, gain);

	bool PlayIn(AudioLibrary library, string cue, float gain)
	{
		// The old play is cut off before the new one starts, so the slot never holds two plays;
		// when the new cue fails, the slot is left quiet.
		Stop(0f);
		_handle = library.Play(cue, Anchor, PlayOptions.OfGain(gain)).Handle;
		// The cue and library are recorded only for a play that started, so IsPlaying never
		// matches a failed attempt.
		_cue = _handle is null ? null : cue;
		_playingLibrary = _handle is null ? null : library;
		return _handle is not null;
	}

	/// <summary>Keeps the named cue sounding at <paramref name="gain"/>: starts it when quiet or playing another cue, re-gains it when playing this one.</summary>
	/// <remarks>
	/// The shape a steady loop needs: called every frame with the current level, it restarts the cue when needed and
	/// otherwise leaves it sounding.
	/// </remarks>
	public void Hold(string cue, float gain)
	{
		// IsPlaying is true only while Playing is, which needs a handle, so the handle here is not
		// null.
		if (IsPlaying(cue)) _handle!.SetGain(gain);
		else Play(cue, gain);
	}

	/// <summary>Keeps the cue the reference names sounding at <paramref name="gain"/>: starts it when quiet or playing another cue, re-gains it when playing this one.</summary>
	public void Hold(AudioCue cue, float gain)
	{
		if (IsPlaying(cue)) _handle!.SetGain(gain);
		else Play(cue, gain);
	}

	/// <summary>Steady gain change on the slot's play, forwarded to its handle; does nothing when the slot is quiet.</summary>
	public void SetGain(float gain)
	{
		if (Playing) _handle!.SetGain(gain);
	}

	/// <summary>Stops the slot's play with a fade; the fade is the handle's own, so a handle stop performs it.</summary>
	public void Stop(float fadeSeconds = 0f)
	{
		_handle?.Stop(fadeSeconds);
		// The fields are cleared at once while any fade goes on in the handle, so a fading slot
		// already reports itself quiet.
		_handle = null;
		_cue = null;
		_playingLibrary = null;
	}
}
