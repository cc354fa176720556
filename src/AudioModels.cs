namespace ForgeAudio;

/// <summary>The content category a cue's bus assigns it.</summary>
internal enum AudioCategory
{
	Ui,
	Weapon,
	Explosion,
	Debris,
	Ambience,
	Voice,
	Vehicle,
	Device,
	Music,
}

/// <summary>What a control applied to a running play does.</summary>
internal enum ControlKind
{
	Stop,
	Gain,
}

/// <summary>The kind of value a settings field holds.</summary>
internal enum FieldKind
{
	Integer,
	Number,
	Range,
	Flag,
	Choice,
	Name,
	List,
	Group,
}

/// <summary>The groups of game hooks the kit installs on demand.</summary>
internal enum HookGroup
{
	/// <summary>
	/// BodySounds.Claim installs this group just before registering the first claim. The
	/// FeedbackPlayer patches carry LazyHook(HookGroup.Body).
	/// </summary>
	Body,
	Weapon,
	Reserved,
}

/// <summary>The voice group a play belongs to.</summary>
internal enum VoiceGroup
{
	General,
	Dialogue,
	Warning,
	EnvironmentLoop,
}

/// <summary>How a play request found its place: the caller's choice, or the kit's pick from what the name means.</summary>
internal enum Place
{
	/// <summary>
	/// The members follow the order of CueSchema.PlaceValues: "auto", "2d", "world", "follow".
	/// </summary>
	Auto,
	TwoD,
	World,
	Follow,
}

/// <summary>What a settled play request binds to. A Positioned play cannot track a moving thing: use the follow
/// overload for that.</summary>
internal enum EmitterKind
{
	TwoD,
	Positioned,
	Attached,
}

/// <summary>The settled facts of one play: gains, pitch, start offset, variant and reverb dimension.</summary>
internal struct PlayRequest
{
	internal float Gain;
	internal float CueGain;
	internal float Pitch;
	internal float StartSeconds;
	internal int Variant;
	internal bool IsSelf;
	internal int Dimension;
	internal bool FixedDimension;
	internal object Emitter;
	internal bool Prewarm;
}

/// <summary>How a play request resolved, for one play request.</summary>
public enum PlayStatus
{
	/// <summary>
	/// Failed is the zero value, so a status that was never assigned reads as a failure.
	/// </summary>
	Failed,
	Started,
	Virtualized,
	DistanceCulled,
	BudgetRejected,
	Throttled,
}

/// <summary>Why a started handle is no longer sounding.</summary>
/// <remarks>
/// Completed: the native play finished on its own. Stolen: another play in the same voice group took the slot;
/// TargetDestroyed: the thing the sound followed ceased to exist; Replaced: the same loop was started again.
/// </remarks>
public enum EndReason
{
	Completed,
	Stopped,
	Stolen,
	TargetDestroyed,
	LevelExit,
	CheckpointReload,
	LibraryDisposed,
	DeviceChanged,
	Failed,
	PluginUnloaded,
	Replaced,
	PushedOut,
}

/// <summary>Whether a started handle is audible now, virtualized, fading out, or gone.</summary>
public enum PlaybackState
{
	Playing,
	Virtualized,
	Fading,
	Ended,
}

/// <summary>The kit's reportable failures, reported by code rather than by message.</summary>
public enum AudioError
{
	/// <summary>
	/// None is zero, so a default AudioError means no failure.
	/// </summary>
	None = 0,
	InvalidSettings,
	InvalidSource,
	PathOutsideRoot,
	UnsupportedCodec,
	DecodeFailed,
	AssetLimit,
	InvalidIdentity,
	DuplicateLibrary,
	NotReady,
	LibraryDisposed,
	CueNotFound,
	WrongThread,
	InvalidOptions,
	ListenerUnavailable,
	TargetDestroyed,
	VoiceLimit,
	EnvironmentUnavailable,
	CallbackFailed,
	DeviceChanged,
	Cancelled,
	VoiceFailed,
}

/// <summary>Which body sounds a body-sound handler covers.</summary>
[Flags]
public enum BodySound
{
	/// <summary>
	/// The values are powers of two so kinds can be combined. BodySounds.Claim refuses zero and any
	/// bit outside Footstep | Movement.
	/// </summary>
	Footstep = 1,
	Movement = 2,
}

/// <summary>What a body-sound handler is told to play, at the body's position, instead of the kit's own sound.</summary>
public interface IBodySoundHandler
{
	/// <summary>Runs when the game would play the part the handler claims, instead of the kit's own sound.</summary>
	/// <remarks>Return true if you played: the kit then plays none of its own.</remarks>
	bool Play(BodySound kind, UnityEngine.Vector3 position);
}

/// <summary>What a reserved-event handler is told to play: the game's own event at its own emitter.</summary>
public interface IReservedEventHandler
{
	/// <param name="positioned">False for a 2D event.</param>
	void Play(uint eventId, IntPtr soundPlayer, UnityEngine.Vector3 position, bool positioned);
}

/// <summary>A seam between the Wwise calls of point-sound playback and what Wwise does with them, so the playback itself can be exercised without a running game.</summary>
internal interface IPointSoundBackend<TPlayer> where TPlayer : class
{
	TPlayer Create(System.Numerics.Vector3 position);

	uint Post(TPlayer player, uint sound, System.Numerics.Vector3 position);

	uint PostGlobal(TPlayer player, uint sound);

	void Recycle(TPlayer player);
}

/// <summary>What a step produced: a play, a wait, or a refusal.</summary>
internal enum PrewarmStep
{
	Started,
	Waiting,
	Refused,
}

/// <summary>What is done at the game's own ear channel: not at all, the game's instance is used, or one of the kit's.</summary>
internal enum ListenerDecision
{
	Unavailable,
	ReuseExternal,
	KeepOwned,
	CreateOwned,
}

/// <summary>Where a played sound stands: sounding, done on its own, or stalled.</summary>
internal enum OneShotState
{
	Playing,
	Completed,
	Stalled,
}
