using System.Runtime.InteropServices;
using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>Plays a chosen variant of a cue on every player: the sender picks, everyone plays the same one where the game says it happened.</summary>
/// <remarks>
/// A variant pick is random on each player, so without this every player can hear a different dropped-item clang or
/// footstep; sending the picked variant makes the sound identical for everyone, and carrying its place makes it heard
/// where the game says it happened. Each player dispatches its own audio, which is exactly why the message names the
/// thing to play rather than carrying any wwise reference.
/// </remarks>
internal static class SyncPlays
{
	const string LossyName = "play";
	const string ReliableName = "play-reliable";
	const int InboxCapacity = 256;

	static readonly Dictionary<ulong, AudioLibrary> Libraries = new();
	static readonly PlayOptions Default = new();
	static NetChannel? _channel;

	// Optional and graceful: without the channel, plays for every player still sound here and are not sent.
	internal static void Open()
	{
		try
		{
			_channel = Net.Open(Plugin.Id, InboxCapacity);
			_channel.On<SyncedPlay>(LossyName, Receive, NetDelivery.Unreliable);
			_channel.On<SyncedPlay>(ReliableName, Receive, NetDelivery.Reliable);
		}
		catch (Exception e)
		{
			// Open may have succeeded before a listener failed; dropping the channel makes Pump
			// and Send skip it entirely.
			_channel = null;
			Plugin.Error("Plays for every player are off: the kit's network channel could not open: " + e);
		}
	}

	internal static void Pump() => _channel?.Pump();

	// Records a library under its network name: two different libraries under one name would make one player play
	// the wrong sound, so the second one asked for it is reported and left out, while it plays normally for itself.
	internal static void Register(AudioLibrary library)
	{
		if (Libraries.TryGetValue(library.Key, out var other))
		{
			AudioLog.Report(AudioError.DuplicateLibrary,
				library.Identity + " and " + other.Identity + " have the same network name; " + library.Identity +
				"'s plays are not played for other players.");
			return;
		}

		// The first library to register a name keeps it; later ones only play locally.
		Libraries[library.Key] = library;
	}

	// Only a record naming this very library is removed: a stray call must not drop another library's entry.
	internal static void Forget(AudioLibrary library)
	{
		if (Registered(library)) Libraries.Remove(library.Key);
	}

	// Whether this very library is the one recorded under its network name.
	static bool Registered(AudioLibrary library) => Libraries.TryGetValue(library.Key, out var kept) && ReferenceEquals(kept, library);

	internal static PlayResult Play(AudioCue reference, CueHandle cue, SyncPlace place, Vector3 position,
		PlayOptions? options, bool reliable)
	{
		if (cue.Definition.Loop)
		{
			// A loop started for everyone would miss every player that joins while it runs, so it is refused.
			var failure = new AudioFailure(AudioError.InvalidOptions, cue.Library.Identity + "/" + cue.Definition.Name +
				": a loop is not played for every player (a player who joins later would miss it); start it on each player.");
			AudioLog.Report(cue.Library.Identity + "|" + cue.Definition.Name + "|everywhere-loop", failure);
			return new PlayResult(PlayStatus.Failed, null, failure);
		}

		// The variant and the pitch are decided here, once: everyone plays these.
		var request = Engine.Pick(cue, options ?? Default);
		// A world play settles its reverb dimension here, so every player uses the same one; a 2D play leaves it to
		// each player.
		var spatial = place == SyncPlace.World;
		if (spatial && !request.FixedDimension)
		{
			request.Dimension = GameContext.DimensionAt(position, false);
			request.FixedDimension = true;
		}

		// The local play comes first and is sent whatever else it returns, except the refusals
		// below: a voice failing here can still sound on the others.
		var here = Engine.Play(cue, spatial ? EmitterKind.Positioned : EmitterKind.TwoD, position, null, request);
		// A burst held off here, or a play refused for a reason the other players would share, is not sent.
		if (here.Status is PlayStatus.Throttled || here.Status is PlayStatus.Failed && here.Error.Code is
			AudioError.NotReady or AudioError.LibraryDisposed or AudioError.WrongThread or AudioError.InvalidOptions) return here;
		// A library left out under its network name (see Register) plays here alone.
		if (!Registered(reference.Library)) return here;

		// The request is sent as the local play used it, so variant, pitch, gain, start and
		// dimension match on every player.
		Send(SyncCodec.Encode(reference.Library.Key, reference.Key, place, position.x, position.y, position.z,
			request.Gain, request.CueGain, request.Pitch, request.StartSeconds, request.Dimension, request.Variant), reliable, cue);
		return here;
	}

	static void Send(SyncedPlay message, bool reliable, CueHandle cue)
	{
		// No channel or no session: nobody to hear it.
		if (_channel is null || Session.HostLookup == 0 || Session.LocalLookup == 0) return;

		try
		{
			_channel.Broadcast(reliable ? ReliableName : LossyName, message);
		}
		catch (Exception e)
		{
			// Local play already happened; the other players just miss this one sound.
			AudioLog.Report("everywhere-send",
				new AudioFailure(AudioError.VoiceFailed, cue.Library.Identity + "/" + cue.Definition.Name +
					": the play could not be sent to the other players: " + e));
		}
	}

	static void Receive(ulong sender, SyncedPlay message)
	{
		// Plays arriving before the kit is ready are dropped without a report.
		if (!AudioKit.Ready) return;

		if (!SyncCodec.TryDecode(message, out var request, out var problem))
		{
			// A message that cannot be read is rejected whole.
			Net.Drop("audio-play-unreadable");
			AudioLog.Report("everywhere-bad|" + sender.ToString(),
				new AudioFailure(AudioError.InvalidOptions, "A play from player " + sender + " was dropped: " + problem + "."));
			return;
		}

		// This copy of the mod does not have that library: the player is told rather than left in silence.
		if (!Libraries.TryGetValue(request.Library, out var library) || library.IsDisposed)
		{
			AudioLog.Report("everywhere-no-library|" + request.Library.ToString(),
				new AudioFailure(AudioError.CueNotFound, "A play from player " + sender + " names a sound library (network id " +
					request.Library.ToString("x") + ") this player does not have; the two copies of the mod differ."));
			return;
		}

		// A library still loading here skips the play silently.
		if (!library.IsLoaded) return;

		if (!library.CueKeys.TryGetValue(request.Cue, out var cue))
		{
			// A cue that one copy has and the other does not is a difference in the cue lists, not a transient miss.
			AudioLog.Report("everywhere-no-cue|" + library.Identity + "|" + request.Cue.ToString(),
				new AudioFailure(AudioError.CueNotFound, library.Identity + ": a play from player " + sender + " names a cue (network id " +
					request.Cue.ToString("x") + ") this player's library does not have or could not load; the two copies of the mod differ."));
			return;
		}

		// A cue that cannot play everywhere never arrives, and a variant outside the cue's pool is a shape from a
		// different copy of the cue: either way the two copies of the mod disagree, and the message is ignored.
		if (cue.Definition.Loop || request.Variant >= cue.Variants)
		{
			Net.Drop("audio-play-mismatch");
			AudioLog.Report("everywhere-shape|" + library.Identity + "|" + cue.Definition.Name,
				new AudioFailure(AudioError.InvalidOptions, library.Identity + "/" + cue.Definition.Name + ": a play from player " + sender +
					" does not fit this player's cue (a loop, or variant " + request.Variant + " of " + cue.Variants + "); the two copies of the mod differ."));
			return;
		}

		var play = new PlayRequest
		{
			Gain = request.Gain, CueGain = request.CueGain, Pitch = request.Pitch, StartSeconds = request.StartSeconds,
			Variant = request.Variant, IsSelf = false, Dimension = request.Dimension,
			FixedDimension = request.Place == SyncPlace.World,
		};
		var spatial = request.Place == SyncPlace.World;
		Engine.Play(cue, spatial ? EmitterKind.Positioned : EmitterKind.TwoD,
			spatial ? new Vector3(request.X, request.Y, request.Z) : default, null, play);
	}
}

/// <summary>One play sent to every player: the cue by its library and its cue name, the chosen variant, and every fact the play depends on: the place, the jitter, the gain, the cue's gain, and the dimension.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SyncedPlay
{
	internal ulong Library;
	internal ulong Cue;
	internal float X, Y, Z;
	internal float Gain;
	internal float CueGain;
	internal float Pitch;
	internal float StartSeconds;
	internal int Dimension;
	internal byte Variant;
	internal byte Place;
}
