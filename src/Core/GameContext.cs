using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// The game's level state and its volume, read fresh every frame so every sound's volume is one multiplication:
/// the game's sliders, <see cref="CategoryVolume"/>, the focus rule, and the occlusion raycast.
/// </summary>
internal static class GameContext
{
    internal static bool HasListener;
    internal static bool Reloading;
    internal static bool InLevel;
    internal static Vector3 Ear;
    internal static Vector3 Right;

    /// <summary>
    /// How fast the ear is moving. Differenced only while the ear is actually there and was there last frame.
    /// </summary>
    internal static Vector3 EarVelocity;

    /// <summary>The ear's last position, and the clock it was read at, for <see cref="EarVelocity"/>.</summary>
    private static Vector3 _previousEar;
    private static double _previousEarTime;
    private static bool _hadEar;

    /// <summary>The listener's dimension, since both level hooks and plays need it.</summary>
    internal static int Dimension;

    /// <summary>The current time, read once per frame.</summary>
    internal static double Now;

    /// <summary>The game's own volumes, read four times a second (they rarely move and the read isn't free).</summary>
    internal static float Master, Sfx, Music, Dialogue;
    internal static bool MuteBackground, Focused;

    /// <summary>Whether <see cref="Master"/> et al hold the game's current values; every sound is silent until they do.</summary>
    internal static bool SlidersRead;

    /// <summary>One play's volume: the game's and the kit's sliders through <see cref="CategoryVolume"/>, with the focus rule.</summary>
    internal static float Volume(AudioCategory category)
        => CategoryVolume.Map(category, Master, Sfx, Music, Dialogue, MuteBackground, Focused, KitMaster, KitVolume[(int)category]);

    /// <summary>Whether something solid is between the ear and <paramref name="source"/>, raycast once per play.</summary>
    internal static bool Occluded(Vector3 source, Transform ownTarget)
    {
        Vector3 toSource = source - Ear;
        float distance = toSource.magnitude;

        // A source within 0.15 of the ear is never occluded. This also keeps the division below
        // away from a near-zero distance.
        if (distance <= 0.15f)
        {
            return false;
        }

        // World geometry and explosion blockers block sound; agents and enemies are taken out, so
        // bodies never muffle.
        int mask = (LayerManager.MASK_WORLD | LayerManager.MASK_EXPLOSION_BLOCKERS)
                   & ~(LayerManager.MASK_AGENT | LayerManager.MASK_ENEMY);
        // The ray stops 0.1 short of the source, so the source's own surface isn't counted, and
        // triggers are ignored. Example: a source 5 away is tested over 4.9.
        int hits = Physics.RaycastNonAlloc(Ear, toSource / distance, OcclusionHits,
                                           distance - 0.1f, mask, QueryTriggerInteraction.Ignore);

        for (int i = 0; i < hits; i++)
        {
            Collider? collider = OcclusionHits[i].collider;

            if (collider == null || collider.WasCollected)
            {
                continue;
            }

            Transform hit = collider.transform;

            // Hits on the sound's own target are skipped in either direction: a collider inside
            // the target, or the target inside the collider.
            if (ownTarget != null && !ownTarget.WasCollected && (hit.IsChildOf(ownTarget) || ownTarget.IsChildOf(hit)))
            {
                continue;
            }

            return true;
        }

        // Reached only when every hit was skipped. If all 16 slots were filled, more hits may have
        // been cut off, so this counts as occluded.
        return hits == OcclusionHits.Length;
    }

    /// <summary>
    /// One shared buffer, so a raycast allocates nothing. At most 16 hits are seen per cast.
    /// </summary>
    private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> OcclusionHits = new(16);

    /// <summary>The kit's master and per-category volumes (1.0 until the plugin's settings are bound with them).</summary>
    internal static float KitMaster = 1f;
    /// <summary>
    /// Indexed by (int)AudioCategory. Plugin.ReadVolumes overwrites the 1.0 defaults once the
    /// settings are bound.
    /// </summary>
    internal static readonly float[] KitVolume = Enumerable.Repeat(1f, AudioCategories.Count).ToArray();

    private static bool _hadLevel;
    private static bool _settingsError;
    private static bool _wasReloading;
    private static bool _levelEnded;
    private static bool _checkpointReloaded;
    private static double _nextSliders;
    private static bool _idleSettled;

    /// <summary>Subscribes to the game's level-end and checkpoint-reload events.</summary>
    internal static void Subscribe()
    {
        GameEvents.LevelEnded += OnLevelEnded;
        GameEvents.CheckpointReloaded += OnCheckpointReloaded;
    }

    /// <summary>Unsubscribes from game events. Call during plugin unload.</summary>
    internal static void Unsubscribe()
    {
        GameEvents.LevelEnded -= OnLevelEnded;
        GameEvents.CheckpointReloaded -= OnCheckpointReloaded;
    }

    /// <summary>
    /// The events only raise flags. Refresh consumes them in the driver's frame order.
    /// </summary>
    private static void OnLevelEnded() => _levelEnded = true;

    private static void OnCheckpointReloaded() => _checkpointReloaded = true;

    /// <summary>Reads the game's volume sliders; a failure mutes the kit.</summary>
    private static void ReadSliders()
    {
        try
        {
            var settings = CellSettingsManager.SettingsData?.Audio;

            if (settings?.MasterVolume == null || settings.SFXVolume == null ||
                settings.MusicVolume == null || settings.DialogVolume == null ||
                settings.MuteInBackground == null)
            {
                throw new InvalidOperationException("Game audio settings are not loaded.");
            }

            Master = settings.MasterVolume.Value;
            Sfx = settings.SFXVolume.Value;
            Music = settings.MusicVolume.Value;
            Dialogue = settings.DialogVolume.Value;
            MuteBackground = settings.MuteInBackground.Value;

            // Checked after assigning, but the catch zeroes all four, so bad values never survive.
            if (!float.IsFinite(Master) || !float.IsFinite(Sfx) || !float.IsFinite(Music) || !float.IsFinite(Dialogue))
            {
                throw new InvalidOperationException("Game audio settings are non-finite.");
            }

            _settingsError = false;
            SlidersRead = true;
        }
        catch (Exception e)
        {
            // SlidersRead false with zeroed sliders is what mutes the kit until a read succeeds.
            SlidersRead = false;
            Master = Sfx = Music = Dialogue = 0f;

            // Reported on the first failure of a run only. A success clears the flag, so a later
            // failure reports again.
            if (!_settingsError)
            {
                AudioLog.Report(AudioError.EnvironmentUnavailable, "Game volume unreadable; kit muted: " + e);
            }

            _settingsError = true;
        }
    }

    /// <summary>Refreshes the frame's time, settings, level state and listener, and fences a level's end clean.</summary>
    internal static void Refresh()
    {
        Now = AudioClock.Now;
        Focused = Application.isFocused;

        // Every 0.25 s, four reads a second. _nextSliders starts at 0, so the first frame reads.
        if (Now >= _nextSliders)
        {
            _nextSliders = Now + 0.25;
            ReadSliders();
        }

        InLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel;
        Reloading = InLevel && Checkpoint.Recalling;

        // Each flag is taken and cleared together, so an event is acted on exactly once.
        bool levelEnded = _levelEnded;
        _levelEnded = false;
        bool checkpointReloaded = _checkpointReloaded;
        _checkpointReloaded = false;

        // Close the level: end its sounds, re-arm every library's prewarm for the next visit, and forget its body and weapon sounds.
        if (_hadLevel && (!InLevel || levelEnded))
        {
            Engine.Clear(EndReason.LevelExit);

            foreach (AudioLibrary library in Assets.Loaded)
            {
                library.ResetPrewarm();
            }

            BodySounds.Clear();
            WeaponActions.Clear();
        }

        // The event and the rising edge of Recalling both end the records. If both come in one
        // frame, the records are cleared only once.
        if (checkpointReloaded || (Reloading && !_wasReloading))
        {
            Engine.Clear(EndReason.CheckpointReload);
        }

        // Once per level transition. Settling back to idle counts as one too: that's what drops HasListener on the quit-to-title frame.
        bool transitioned = _hadLevel != InLevel || levelEnded;

        // Updated only after transitioned is computed from the old values.
        _wasReloading = Reloading;
        _hadLevel = InLevel;

        // Idle (main menu / loading) lets the listener go absent once, and then nothing more: no camera read, no dimension read.
        if (!InLevel && !transitioned && _idleSettled)
        {
            HasListener = false;
            _hadEar = false;
            EarVelocity = Vector3.zero;
            return;
        }

        // Set only after one full idle frame has run. The first idle frame still refreshes the
        // listener with transitioned and drops HasListener.
        _idleSettled = !InLevel;

        PlayerAgent? player = Players.Local;
        Camera camera = Players.WorldCamera();

        ListenerOutput.Refresh(camera, Now, transitioned);
        // No listener outside a level or during a checkpoint reload, even when a camera and
        // listener exist.
        HasListener = ListenerOutput.Present && ListenerOutput.Active(camera) && InLevel && !Reloading;

        if (!HasListener)
        {
            _hadEar = false;
            EarVelocity = Vector3.zero;
        }

        if (HasListener)
        {
            Transform ear = camera.transform;
            Ear = ear.position;
            Right = ear.right;

            // Velocity needs a previous ear and a gap between 1 ms and 0.5 s; otherwise it is
            // zero. Example: moving 0.1 over 0.02 s gives 5 per second.
            double elapsed = Now - _previousEarTime;
            EarVelocity = _hadEar && elapsed > 0.001 && elapsed < 0.5 ? (Ear - _previousEar) / (float)elapsed : Vector3.zero;
            _previousEar = Ear;
            _previousEarTime = Now;
            _hadEar = true;
            ReadDimension(player, camera);
        }
    }

    /// <summary>The ear's dimension: the agent camera's is that player's own; a spectated player's camera is read against every player's position.</summary>
    private static void ReadDimension(PlayerAgent? player, Camera camera)
    {
        bool own = false;

        if (player != null && !player.WasCollected && player.Alive)
        {
            FPSCamera fps = player.FPSCamera;
            Camera? agentCamera = fps != null && !fps.WasCollected ? fps.m_camera : null;
            // Compared by native pointer: own is true only for the very camera object the ear was
            // read from.
            own = agentCamera != null && agentCamera.Pointer == camera.Pointer;
        }

        if (own)
        {
            // own is only true when player was non-null, hence the !.
            Dimension = (int)player!.DimensionIndex;
            return;
        }

        // The spectator path costs a scan of players or the level, so it runs at most four times a
        // second. Dimension holds between reads.
        if (Now >= _nextDimension)
        {
            _nextDimension = Now + 0.25;
            Dimension = Followed(Ear) ?? DimensionAt(Ear);
        }
    }

    /// <summary>
    /// The dimension of the player whose eyes the ear is sitting at, or <see langword="null"/> while there is none.
    /// </summary>
    private static int? Followed(Vector3 ear)
    {
        // Inputs and output go through static fields, so FollowCheck can be one cached delegate
        // with no closure allocated per call.
        _followedEar = ear;
        _followedDimension = -1;
        Players.Each(FollowCheck);
        return _followedDimension >= 0 ? _followedDimension : null;
    }

    private static Vector3 _followedEar;
    private static int _followedDimension;
    private static double _nextDimension;

    private static readonly Action<PlayerInfo> FollowCheck = info =>
    {
        // The first player found wins; later ones are ignored.
        if (_followedDimension >= 0)
        {
            return;
        }

        // A squared distance under 4 means eyes within 2 units of the ear.
        if ((info.Agent.EyePosition - _followedEar).sqrMagnitude < 4f)
        {
            _followedDimension = (int)info.Agent.DimensionIndex;
        }
    };

    /// <summary>The dimension at <paramref name="position"/>; <paramref name="preferLocalPlayer"/> falls back to the local player's dimension rather than the ear's.</summary>
    internal static int DimensionAt(Vector3 position, bool preferLocalPlayer = false)
    {
        // Outside a level there are no course nodes to ask, so the cached dimension stands.
        if (!InLevel)
        {
            return Dimension;
        }

        int local = Dimension;

        if (preferLocalPlayer)
        {
            PlayerAgent? player = Players.Local;

            if (player is not null && !player.WasCollected)
            {
                local = (int)player.DimensionIndex;
            }
        }

        // When no course node is found, the answer is the local dimension chosen above.
        return ForgeCore.Level.CourseNodeAt(position, 1f, out _, out int dimension, local) ? dimension : local;
    }
}
