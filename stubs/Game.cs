// Stand-in for GTFO, the game (its Assembly-CSharp and the Wwise integration it plays through): sound emitters and
// the sound engine, the event list, the audio settings, the game state, layers, players, enemies, the feedback
// player of body sounds, items and weapons. Not the game: a sound engine that knows the events of AK.EVENTS, hands
// out playing IDs and records every post that reaches it, and plain objects that the host places.
// A game method that a Harmony patch targets is kept from inlining, so that the patch holds.
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using StandIn;
using UnityEngine;

/// <summary>A Wwise emitter at a point, which the game posts its sounds through.</summary>
public sealed class CellSoundPlayer : Il2CppObjectBase
{
    internal readonly Dictionary<uint, uint> Switches = new();
    private Vector3 _position;
    private bool _recycled;

    public CellSoundPlayer() : this(Vector3.zero) { }

    public CellSoundPlayer(Vector3 position)
    {
        _position = position;
        Interlocked.Increment(ref Host.SoundPlayers);
    }

    /// <summary>Moves the emitter to <paramref name="position"/> and posts the event there; 0 when nothing plays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint Post(uint eventId, Vector3 position)
    {
        _position = position;
        return AkSoundEngine.Post(eventId, Pointer, position, false, Switches);
    }

    /// <summary>Posts the event at the emitter, or everywhere when <paramref name="global"/>; 0 when nothing plays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint Post(uint eventId, bool global)
        => AkSoundEngine.Post(eventId, Pointer, _position, global, Switches);

    public void SetSwitch(uint switchGroup, uint switchValue) => Switches[switchGroup] = switchValue;

    /// <summary>Gives the emitter back to the game's pool: what it plays ends.</summary>
    public void Recycle()
    {
        AkSoundEngine.StopEmitter(Pointer);
        Switches.Clear();
        if (!_recycled) Interlocked.Decrement(ref Host.SoundPlayers);
        _recycled = true;
    }
}

/// <summary>The game's one-call posts, each on a passing emitter of its own.</summary>
public static class CellSound
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ulong Post(uint eventId, Vector3 position)
        => AkSoundEngine.Post(eventId, IntPtr.Zero, position, false, null);

    /// <summary>Posts the event at <paramref name="position"/> once <paramref name="delay"/> seconds have passed
    /// (at the first frame after); the playing ID is handed out now, 0 for an event the engine doesn't know.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostDelayed(uint eventId, Vector3 position, float delay)
    {
        uint playingId = AkSoundEngine.Knows(eventId) ? AkSoundEngine.NextPlayingId() : 0;
        float at = Time.unscaledTime + delay;
        Host.Later(() => Time.unscaledTime >= at, () => AkSoundEngine.Post(eventId, IntPtr.Zero, position, false, null, playingId));
        return playingId;
    }
}

public enum AkActionOnEventType
{
    AkActionOnEventType_Stop,
    AkActionOnEventType_Pause,
    AkActionOnEventType_Resume,
    AkActionOnEventType_Break,
    AkActionOnEventType_ReleaseEnvelope,
}

/// <summary>A game object registered with the sound engine, which events can then be posted on.</summary>
public sealed class AkGameObj : Component
{
}

/// <summary>
/// The sound engine: it knows the events of <see cref="AK.EVENTS"/>; a post of one of them plays until it is stopped,
/// and a STOP_X event stops PLAY_X on its emitter. Every post that reaches it is recorded (<see cref="Host.GameSounds"/>).
/// </summary>
public static class AkSoundEngine
{
    private static readonly object Gate = new();
    private static readonly Dictionary<uint, (uint EventId, nint Emitter)> Playing = new();
    private static Dictionary<uint, uint> _stops; // stop event -> the event it stops
    private static uint _lastPlayingId;

    /// <summary>Posts the event on <paramref name="gameObject"/>, which must carry an <see cref="AkGameObj"/>; 0 when nothing plays.</summary>
    public static uint PostEvent(uint eventId, GameObject gameObject)
    {
        if (gameObject == null || gameObject.GetComponent<AkGameObj>() == null) return 0;
        return Post(eventId, gameObject.Pointer, gameObject.transform.position, false, null);
    }

    /// <summary>Acts on every playing instance of the event; only the stop does anything here.</summary>
    public static void ExecuteActionOnEvent(uint eventId, AkActionOnEventType actionType)
    {
        if (actionType != AkActionOnEventType.AkActionOnEventType_Stop) return;
        lock (Gate)
            foreach (var (id, play) in Playing.ToArray())
                if (play.EventId == eventId) Playing.Remove(id);
    }

    public static void StopPlayingID(uint playingId)
    {
        lock (Gate) Playing.Remove(playingId);
    }

    /// <summary>The event a playing ID plays; 0 once it stopped, or for an ID that never played.</summary>
    public static uint GetEventIDFromPlayingID(uint playingId)
    {
        lock (Gate) return Playing.TryGetValue(playingId, out var play) ? play.EventId : 0;
    }

    internal static bool Knows(uint eventId) => Stops().ContainsKey(eventId);

    internal static uint NextPlayingId()
    {
        lock (Gate) return ++_lastPlayingId;
    }

    /// <summary>One post reaching the engine, recorded; 0 for an event it doesn't know.</summary>
    internal static uint Post(uint eventId, nint emitter, Vector3 position, bool global, Dictionary<uint, uint> switches,
                              uint playingId = 0)
    {
        bool known = Knows(eventId);
        if (known && playingId == 0) playingId = NextPlayingId();
        if (!known) playingId = 0;
        lock (Gate)
        {
            if (known && Stops()[eventId] is uint stopped and not 0)
            {
                foreach (var (id, play) in Playing.ToArray())
                    if (play.EventId == stopped && play.Emitter == emitter && emitter != IntPtr.Zero) Playing.Remove(id);
            }
            else if (known)
            {
                Playing[playingId] = (eventId, emitter);
            }
        }
        GameSound sound = new(eventId, playingId, emitter, position, global,
                              switches == null ? new Dictionary<uint, uint>() : new Dictionary<uint, uint>(switches));
        lock (Host.Posted) Host.Posted.Add(sound);
        return playingId;
    }

    /// <summary>Ends what an emitter plays.</summary>
    internal static void StopEmitter(nint emitter)
    {
        lock (Gate)
            foreach (var (id, play) in Playing.ToArray())
                if (play.Emitter == emitter) Playing.Remove(id);
    }

    /// <summary>Every known event, with the event each stop event stops (0 for a play event).</summary>
    private static Dictionary<uint, uint> Stops()
    {
        if (_stops != null) return _stops;
        Dictionary<string, uint> byName = typeof(AK.EVENTS).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .ToDictionary(p => p.Name, p => (uint)p.GetValue(null));
        return _stops = byName.ToDictionary(e => e.Value,
            e => e.Key.StartsWith("STOP_") && byName.TryGetValue("PLAY_" + e.Key[5..], out uint play) ? play : 0u);
    }
}

namespace AK
{
    /// <summary>The game's sound events: Wwise's IDs (the FNV-1 hash of the lower-cased name).</summary>
    public static class EVENTS
    {
        public static uint PLAY_FOOTSTEP_WALK => 2256727140u;
        public static uint PLAY_FOOTSTEP_RUN => 1276431738u;
        public static uint PLAY_FOOTSTEP_CROUCH => 3721653117u;
        public static uint PLAY_PLAYER_JUMP => 562256996u;
        public static uint PLAY_PLAYER_LANDING => 725346841u;
        public static uint PLAY_WEAPON_RELOAD => 960794038u;
        public static uint PLAY_WEAPON_DRYFIRE => 3370035248u;
        public static uint PLAY_ENEMY_SCREAM => 786912958u;
        public static uint PLAY_ENEMY_DETECT => 643576792u;
        public static uint PLAY_DOOR_OPEN => 1660008929u;
        public static uint PLAY_ALARM_LOOP => 647291334u;
        public static uint STOP_ALARM_LOOP => 3695403948u;

        /// <summary>Not its hash: an ID inside the first range a reservation looks at (0xF0A00000 + 4096), which it must skip.</summary>
        public static uint PLAY_SECURITY_DOOR_ALARM => 0xF0A004D2u;
    }
}

/// <summary>The game's settings, null until the game has loaded them.</summary>
public static class CellSettingsManager
{
    public static CellSettingsData SettingsData { get; internal set; }
}

public sealed class CellSettingsData : Il2CppObjectBase
{
    public AudioSettingsData Audio { get; internal set; }
}

/// <summary>The game's volume sliders (0..1) and its background rule.</summary>
public sealed class AudioSettingsData : Il2CppObjectBase
{
    public FloatSetting MasterVolume { get; internal set; }
    public FloatSetting SFXVolume { get; internal set; }
    public FloatSetting MusicVolume { get; internal set; }
    public FloatSetting DialogVolume { get; internal set; }
    public BoolSetting MuteInBackground { get; internal set; }
}

public sealed class FloatSetting : Il2CppObjectBase
{
    public float Value { get; set; }
}

public sealed class BoolSetting : Il2CppObjectBase
{
    public bool Value { get; set; }
}

/// <summary>Applies settings to the running game.</summary>
public static class CellSettingsApply
{
    /// <summary>Sets the master volume the game's own audio runs at (<see cref="Host.GameMasterVolume"/>).</summary>
    public static void ApplyMasterVolume(float volume) => Host.GameMasterVolume = volume;
}

public enum eGameStateName
{
    NoLobby,
    Lobby,
    Generating,
    ReadyToStopElevatorRide,
    StopElevatorRide,
    ReadyToStartLevel,
    InLevel,
    ExpeditionFail,
    ExpeditionSuccess,
    AfterLevel,
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; internal set; } = eGameStateName.NoLobby;
}

/// <summary>The game's physics layers, and the masks of them that its queries use.</summary>
public static class LayerManager
{
    public static int LAYER_DEFAULT => 0;
    public static int LAYER_PLAYER => 8;
    public static int LAYER_DYNAMIC => 9;
    public static int LAYER_ENEMY => 13;
    public static int LAYER_EXPLOSION_BLOCKER => 19;

    public static int MASK_WORLD => 1 << LAYER_DEFAULT | 1 << LAYER_DYNAMIC;
    public static int MASK_EXPLOSION_BLOCKERS => MASK_WORLD | 1 << LAYER_EXPLOSION_BLOCKER;
    public static int MASK_AGENT => 1 << LAYER_PLAYER;
    public static int MASK_ENEMY => 1 << LAYER_ENEMY;
}

public enum eDimensionIndex
{
    Reality,
    Dimension_1, Dimension_2, Dimension_3, Dimension_4, Dimension_5,
    Dimension_6, Dimension_7, Dimension_8, Dimension_9, Dimension_10,
}

/// <summary>A player in the level; the eyes are 1.6 m above the feet (the transform).</summary>
public sealed class PlayerAgent : Behaviour
{
    internal static readonly Vector3 EyeHeight = new(0, 1.6f, 0);

    public bool Alive { get; set; } = true;

    /// <summary>The local player's first-person camera; null on the others.</summary>
    public FPSCamera FPSCamera { get; internal set; }

    public eDimensionIndex DimensionIndex { get; set; }

    public Vector3 EyePosition => transform.position + EyeHeight;
}

/// <summary>The local player's first-person camera, the one the game renders the world with.</summary>
public sealed class FPSCamera : Behaviour
{
    public Camera m_camera { get; internal set; }
}

/// <summary>A piece of the level: an axis-aligned box in one dimension.</summary>
public sealed class AIG_CourseNode : Il2CppObjectBase
{
    internal AIG_CourseNode(Vector3 min, Vector3 max, eDimensionIndex dimension)
    {
        Min = min;
        Max = max;
        DimensionIndex = dimension;
    }

    public Vector3 Min { get; }
    public Vector3 Max { get; }
    public eDimensionIndex DimensionIndex { get; }

    /// <summary>How far <paramref name="position"/> is from the box; 0 inside.</summary>
    internal float Distance(Vector3 position)
    {
        Vector3 outside = new(Math.Max(0, Math.Max(Min.x - position.x, position.x - Max.x)),
                              Math.Max(0, Math.Max(Min.y - position.y, position.y - Max.y)),
                              Math.Max(0, Math.Max(Min.z - position.z, position.z - Max.z)));
        return outside.magnitude;
    }
}

/// <summary>An enemy's voice: it posts its events through its owner's emitter, at the owner, while enabled.</summary>
public sealed class EnemyVoice : Behaviour
{
    public bool m_enabled { get; set; } = true;

    public Enemies.EnemyAgent m_owner { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayVoiceEvent(uint eventId)
    {
        if (m_enabled && m_owner != null) m_owner.Sound.Post(eventId, m_owner.transform.position);
    }
}

namespace Enemies
{
    public sealed class EnemyAgent : Behaviour
    {
        public CellSoundPlayer Sound { get; } = new();
    }
}

namespace Feedback
{
    /// <summary>
    /// Plays a body's feedback (footsteps, movement); the int names the sound event it posts. Its root lives in a native
    /// field, as in the game, so that it can be read through IL2CPP's field offset.
    /// </summary>
    public sealed class FeedbackPlayer : Il2CppObjectBase
    {
        private readonly CellSoundPlayer _sound = new();
        private Transform _root;

        [NativeField(16)]
        public Transform m_root
        {
            get => _root;
            set { _root = value; WriteField(16, value); }
        }

        /// <summary>Plays at a point, attached to <paramref name="parent"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(Vector3 position, Quaternion rotation, Transform parent, int feedback)
            => _sound.Post((uint)feedback, position);

        /// <summary>Plays at a point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(Vector3 position, Quaternion rotation, int feedback)
            => _sound.Post((uint)feedback, position);

        /// <summary>Plays on the root, where the body is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(int feedback)
            => _sound.Post((uint)feedback, _root != null ? _root.position : Vector3.zero);
    }
}

/// <summary>Something a player holds.</summary>
public class Item : Behaviour
{
}

/// <summary>A held item that can be wielded; a weapon reloads.</summary>
public class ItemEquippable : Item
{
    public CellSoundPlayer Sound { get; } = new();

    public bool IsReloading { get; private set; }

    /// <summary>The reload key: starts a reload unless one is going on, and answers whether it started.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTriggerReloadAnimationSequence()
    {
        if (IsReloading) return false;
        IsReloading = true;
        Sound.Post(AK.EVENTS.PLAY_WEAPON_RELOAD, transform.position);
        return true;
    }

    /// <summary>The reload's end, which the game calls when its animation is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReloadDone() => IsReloading = false;
}

namespace Gear
{
    public class BulletWeapon : ItemEquippable
    {
    }

    /// <summary>How a gun fires; its weapon is <see cref="m_weapon"/>.</summary>
    public abstract class BulletWeaponArchetype : Il2CppObjectBase
    {
        public BulletWeapon m_weapon { get; set; }

        /// <summary>The click of a pull with nothing to fire.</summary>
        protected void DryFire() => m_weapon?.Sound.Post(AK.EVENTS.PLAY_WEAPON_DRYFIRE, m_weapon.transform.position);
    }

    /// <summary>Full-automatic fire.</summary>
    public sealed class BWA_Auto : BulletWeaponArchetype
    {
        /// <summary>The trigger held on an empty clip.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDryFire() => DryFire();
    }

    /// <summary>Semi-automatic fire.</summary>
    public sealed class BWA_Semi : BulletWeaponArchetype
    {
        /// <summary>The trigger pulled on an empty clip.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDryFire() => DryFire();
    }
}

namespace StandIn
{
    /// <summary>One post that reached the game's sound engine: its playing ID is 0 when the engine didn't know the event.</summary>
    public sealed record GameSound(uint EventId, uint PlayingId, nint Emitter, Vector3 Position, bool Global,
                                   IReadOnlyDictionary<uint, uint> Switches);

    // What the game's host does: levels, checkpoints, settings, players and the level's pieces.
    public static partial class Host
    {
        internal static readonly List<GameSound> Posted = new();
        internal static int SoundPlayers;
        internal static PlayerAgent LocalPlayer;
        internal static readonly List<PlayerAgent> Players = new();
        internal static readonly List<AIG_CourseNode> CourseNodes = new();
        private static readonly List<(Func<bool> Due, Action Run)> Pending = new();
        private static bool _pendingHooked;
        private static int _recallFrames;
        private static bool _recallScheduled;

        /// <summary>Every post that reached the game's sound engine, oldest first: the game's own sounds and those
        /// posted through it. A sound a patch skipped is not here.</summary>
        public static IReadOnlyList<GameSound> GameSounds
        {
            get { lock (Posted) return Posted.ToArray(); }
        }

        /// <summary>How many of the game's emitters (CellSoundPlayer) exist and are not recycled.</summary>
        public static int SoundPlayersInUse => Volatile.Read(ref SoundPlayers);

        /// <summary>The master volume the game's own audio runs at (CellSettingsApply.ApplyMasterVolume).</summary>
        public static float GameMasterVolume { get; internal set; } = 1f;

        /// <summary>The game loads its settings: the volume sliders (0..1) and whether it mutes in the background.</summary>
        public static void LoadGameSettings(float master = 1f, float sfx = 1f, float music = 1f, float dialog = 1f,
                                            bool muteInBackground = false)
        {
            CellSettingsManager.SettingsData = new CellSettingsData
            {
                Audio = new AudioSettingsData
                {
                    MasterVolume = new FloatSetting { Value = master },
                    SFXVolume = new FloatSetting { Value = sfx },
                    MusicVolume = new FloatSetting { Value = music },
                    DialogVolume = new FloatSetting { Value = dialog },
                    MuteInBackground = new BoolSetting { Value = muteInBackground },
                },
            };
            CellSettingsApply.ApplyMasterVolume(master);
        }

        /// <summary>The level is built and play starts.</summary>
        public static void EnterLevel()
        {
            ForgeCore.Checkpoint.Recalling = false;
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
        }

        /// <summary>The level ends and the players leave it for the lobby: its players and course nodes are gone.</summary>
        public static void EndLevel()
        {
            ForgeCore.GameEvents.RaiseLevelEnded();
            ForgeCore.Checkpoint.Recalling = false;
            _recallFrames = 0;
            GameStateManager.CurrentStateName = eGameStateName.Lobby;
            foreach (PlayerAgent player in Players)
                if (player != null) UnityEngine.Object.Destroy(player.gameObject);
            Players.Clear();
            LocalPlayer = null;
            CourseNodes.Clear();
        }

        /// <summary>The level goes back to its checkpoint: CheckpointReloaded is raised now, and the recall goes on
        /// (Checkpoint.Recalling) for the next two frames.</summary>
        public static void ReloadCheckpoint()
        {
            ForgeCore.Checkpoint.Recalling = true;
            _recallFrames = 2;
            ForgeCore.GameEvents.RaiseCheckpointReloaded();
            if (_recallScheduled) return;
            _recallScheduled = true;
            Later(() => --_recallFrames <= 0, () =>
            {
                _recallScheduled = false;
                ForgeCore.Checkpoint.Recalling = false;
            });
        }

        /// <summary>Places the local player's feet at <paramref name="position"/>, in <paramref name="dimension"/>, alive:
        /// made on the first call (a PlayerAgent with an FPSCamera whose camera sits at the eyes, carrying nothing else),
        /// moved on later ones.</summary>
        public static PlayerAgent PlaceLocalPlayer(Vector3 position, int dimension = 0)
        {
            if (LocalPlayer == null)
            {
                LocalPlayer = PlacePlayer(position, dimension);
                LocalPlayer.gameObject.name = LocalPlayer.name = "LocalPlayer";
                GameObject eyes = new("FPSCamera");
                eyes.transform.SetParent(LocalPlayer.transform);
                eyes.transform.localPosition = PlayerAgent.EyeHeight;
                LocalPlayer.FPSCamera = eyes.AddComponent<FPSCamera>();
                LocalPlayer.FPSCamera.m_camera = eyes.AddComponent<Camera>();
            }
            LocalPlayer.transform.position = position;
            LocalPlayer.DimensionIndex = (eDimensionIndex)dimension;
            LocalPlayer.Alive = true;
            return LocalPlayer;
        }

        /// <summary>Places another player's feet at <paramref name="position"/>, in <paramref name="dimension"/>.</summary>
        public static PlayerAgent PlacePlayer(Vector3 position, int dimension = 0)
        {
            Players.RemoveAll(p => p == null);
            GameObject body = new("PlayerAgent") { layer = LayerManager.LAYER_PLAYER };
            body.transform.position = position;
            PlayerAgent player = body.AddComponent<PlayerAgent>();
            player.DimensionIndex = (eDimensionIndex)dimension;
            Players.Add(player);
            return player;
        }

        /// <summary>Places a course node: the box from <paramref name="min"/> to <paramref name="max"/>, in <paramref name="dimension"/>.</summary>
        public static AIG_CourseNode PlaceCourseNode(Vector3 min, Vector3 max, int dimension)
        {
            AIG_CourseNode node = new(min, max, (eDimensionIndex)dimension);
            CourseNodes.Add(node);
            return node;
        }

        /// <summary>Runs <paramref name="run"/> at the first frame at which <paramref name="due"/> answers true.</summary>
        internal static void Later(Func<bool> due, Action run)
        {
            if (!_pendingHooked)
            {
                Update += RunPending;
                _pendingHooked = true;
            }
            Pending.Add((due, run));
        }

        private static void RunPending()
        {
            for (int i = 0; i < Pending.Count; i++)
            {
                if (!Pending[i].Due()) continue;
                Action run = Pending[i].Run;
                Pending.RemoveAt(i--);
                run();
            }
        }
    }
}
