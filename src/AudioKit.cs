using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ForgeAudio
{
    /// <summary>The audio kit a mod uses: load a library, then play what it names.</summary>
    public static class AudioKit
    {
        public const string PluginId = "EvtaNix.ForgeAudio";
        public const string FolderName = "audio";

        /// <summary>
        /// OnMainThread stays false until Ready is set, so calls made before the kit starts are
        /// refused as wrong-thread.
        /// </summary>
        internal static int MainThread;
        internal static bool Ready;
        internal static bool OnMainThread =>
            Ready && Environment.CurrentManagedThreadId == MainThread;

        /// <summary>
        ///   Load the library from a folder; without one, from the "audio" folder beside
        ///   the caller's assembly.
        /// </summary>
        /// <param name="identity">Its identity: letters, digits, '-', '_', '.';
        ///   100 characters at most</param>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AudioLibrary Load(string identity, string folder = null)
        {
            if (folder == null)
            {
                // GetCallingAssembly names the mod only because this method is kept from being
                // inlined. Inlined, it would report the caller's caller.
                string asm = Assembly.GetCallingAssembly().Location;
                // An assembly with no file location, such as one loaded from bytes, gets an empty
                // folder.
                folder = string.IsNullOrEmpty(asm)
                    ? ""
                    : Path.Combine(Path.GetDirectoryName(asm), FolderName);
            }
            // Null files and cues mark this as a folder load.
            return Assets.Load(identity, folder, null, null);
        }

        /// <summary>
        ///   Load a library whose cues document and files the mod provides itself, by name,
        ///   so nothing is read from a folder.
        /// </summary>
        /// <param name="identity">Its identity — as for the folder load</param>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AudioLibrary Load(
            string identity, string cues, IReadOnlyDictionary<string, string> files)
        {
            // files is checked before cues, so when both are null the exception names files. The
            // empty folder goes with supplied files.
            return Assets.Load(identity, "", files
                ?? throw new ArgumentNullException(nameof(files)),
                cues ?? throw new ArgumentNullException(nameof(cues)));
        }

        internal static bool ValidIdentity(string identity)
        {
            // At most 100 characters, starting with a letter or digit: "my.mod-2" passes, while
            // ".mod" and "" fail.
            return identity != null && identity.Length <= 100
                && System.Text.RegularExpressions.Regex.IsMatch(
                    identity, @"^[A-Za-z0-9][A-Za-z0-9_.-]*$");
        }

        static PointSoundPool<CellSoundPlayer> _points;
        /// <summary>
        /// At most this many switched emitters are kept at once; posting a ninth recycles the
        /// oldest.
        /// </summary>
        const int SwitchedCapacity = 8;

        /// <summary>Claim the body sounds of a game object for a handler.</summary>
        /// <param name="kinds">Which clip roles to claim</param>
        public static BodySoundClaim ClaimBodySounds(string modId, GameObject root,
            BodySound kinds, IBodySoundHandler handler, int priority = 0)
        {
            return BodySounds.Claim(modId, root, kinds, handler, priority);
        }

        /// <summary>Claim the actions of one weapon for a handler.</summary>
        public static WeaponActionClaim ClaimWeaponActions(string modId, Item weapon,
            WeaponAction kinds, IWeaponActionHandler handler, int priority = 0)
        {
            return WeaponActions.Claim(modId, weapon, kinds, handler, priority);
        }

        static bool _gameSilent;

        /// <summary>
        /// Silence the game's own audio through its master volume, or give it back by naming
        /// false; the player's master volume value is left as it is and applied again.
        /// Nothing happens when the game's audio settings cannot be reached.
        /// </summary>
        public static void SilenceGame(bool silent)
        {
            // Asking for the current state does nothing, so the volume is only reapplied on a
            // change.
            if (silent == _gameSilent) return;

            var settings = CellSettingsManager.SettingsData;
            var master = settings == null ? null : settings.Audio?.MasterVolume;
            // When the settings can't be reached, the state stays unchanged, so a later call tries
            // again.
            if (master == null) return;

            _gameSilent = silent;
            // Only the applied volume changes. The stored setting keeps the player's value, which
            // is used to unsilence.
            CellSettingsApply.ApplyMasterVolume(silent ? 0f : master.Value);
        }

        public static bool PostGameEvent(uint eventId, Vector3 position)
        {
            if (eventId == 0)
            {
                AudioLog.Report(AudioError.InvalidOptions,
                    "A game sound event needs a non-zero event ID.");
                return false;
            }
            if (!OnMainThread)
            {
                AudioLog.Report(AudioError.WrongThread,
                    "PostGameEvent must be called on the Unity main thread after the kit started.");
                return false;
            }
            try
            {
                // Set so observers skip this post. The finally clears it even when posting throws.
                PostingOwn = true;
                CellSound.Post(eventId, position);
                return true;
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound event " + eventId + " could not be posted: " + e);
                return false;
            }
            finally { PostingOwn = false; }
        }

        public static bool StopGameEvent(uint eventId)
        {
            if (eventId == 0)
            {
                AudioLog.Report(AudioError.InvalidOptions,
                    "A game sound event needs a non-zero event ID.");
                return false;
            }
            if (!OnMainThread)
            {
                AudioLog.Report(AudioError.WrongThread,
                    "StopGameEvent must be called on the Unity main thread after the kit started.");
                return false;
            }
            try
            {
                AkSoundEngine.ExecuteActionOnEvent(eventId, AkActionOnEventType.AkActionOnEventType_Stop);
                return true;
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound event " + eventId + " could not be stopped: " + e);
                return false;
            }
        }

        /// <summary>Watch the game's own sound events; dispose the answer to stop watching.</summary>
        public static IDisposable ObserveGameEvents(Action<uint> observer)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));
            if (!OnMainThread)
            {
                AudioLog.Report(AudioError.WrongThread,
                    "ObserveGameEvents must be called on the Unity main thread after the kit started.");
                // Off the main thread the answer is null, not a watch.
                return null;
            }
            // Copy-on-write: a raise already looping over the old array is unaffected by this add.
            // An observer added twice is called twice, and each watch removes one copy.
            var observers = _gameEventObservers;
            var grown = new Action<uint>[observers.Length + 1];
            Array.Copy(observers, grown, observers.Length);
            grown[observers.Length] = observer;
            _gameEventObservers = grown;
            Plugin.InstallHooks(HookGroup.Reserved);
            return new GameEventWatch(observer);
        }

        internal static void RaiseGameEvent(uint eventId)
        {
            if (PostingOwn) return;
            foreach (var observer in _gameEventObservers)
            {
                // Each observer is guarded, so one failure doesn't stop the rest.
                try { observer(eventId); }
                catch (Exception e)
                {
                    AudioLog.Report(AudioError.CallbackFailed,
                        "A game sound event observer failed: " + e);
                }
            }
        }

        /// <summary>As <see cref="PostGameEvent(uint, Vector3)"/>, by the name of an
        ///   `AK.EVENTS` constant.</summary>
        public static bool PostGameEvent(string eventName, Vector3 position)
        {
            // The thread is checked before the name is resolved, so a wrong-thread call reports
            // WrongThread and leaves the name cache untouched.
            if (!OnMainThread)
            {
                AudioLog.Report(AudioError.WrongThread,
                    "PostGameEvent must be called on the Unity main thread after the kit started.");
                return false;
            }
            return TryGameEventId(eventName, out uint id) && PostGameEvent(id, position);
        }

        /// <summary>Find the ID of the game sound event named by an `AK.EVENTS` constant,
        ///   ignoring case; names resolve once each.</summary>
        public static bool TryGameEventId(string eventName, out uint id)
        {
            id = 0;
            if (string.IsNullOrEmpty(eventName))
            {
                AudioLog.Report(AudioError.InvalidOptions, "A game sound event needs a name.");
                return false;
            }
            // The cache ignores case, as the reflection lookup does, so "Foo" and "foo" share one
            // entry.
            if (GameEventIds.TryGetValue(eventName, out id)) return true;
            try
            {
                const BindingFlags flags =
                    BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public;
                Type events = typeof(AK.EVENTS);
                // A property is tried before a field of the same name.
                object value = events.GetProperty(eventName, flags)?.GetValue(null)
                    ?? events.GetField(eventName, flags)?.GetValue(null);
                if (value == null)
                {
                    AudioLog.Report(AudioError.CueNotFound,
                        "The game has no sound event named '" + eventName + "' (AK.EVENTS).");
                    return false;
                }
                // Throws for a value that isn't numeric or doesn't fit a uint; the exception is
                // caught below and reported.
                id = Convert.ToUInt32(value);
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.CueNotFound,
                    "The game sound event '" + eventName + "' could not be read: " + e);
                return false;
            }
            // Only successes are cached. An unknown name is looked up and reported again on every
            // call.
            GameEventIds[eventName] = id;
            return true;
        }

        /// <summary>
        /// Created on first use.
        /// </summary>
        static PointSoundPool<CellSoundPlayer> Points =>
            _points ?? (_points = new PointSoundPool<CellSoundPlayer>(new GameSoundEmitters()));

        // Observers of the game's own sound events, as a copy-on-write array.
        static Action<uint>[] _gameEventObservers = Array.Empty<Action<uint>>();

        // Emitters posted with a switch, oldest first; at most SwitchedCapacity are kept.
        static readonly Queue<CellSoundPlayer> Switched = new Queue<CellSoundPlayer>();

        sealed class GameEventWatch : IDisposable
        {
            private Action<uint> _observer;
            public GameEventWatch(Action<uint> observer) { _observer = observer; }
            public void Dispose()
            {
                // A second Dispose does nothing.
                if (_observer == null) return;
                // Builds a new array rather than editing the live one. List.Remove drops only the
                // first matching copy.
                var list = new List<Action<uint>>(_gameEventObservers);
                list.Remove(_observer);
                _gameEventObservers = list.ToArray();
                _observer = null;
            }
        }

        internal static void SubscribeGameSounds()
        {
            // Pooled and switched emitters are given back whenever a level ends or a checkpoint
            // reloads.
            ForgeCore.GameEvents.LevelEnded += ClearGameSoundPoints;
            ForgeCore.GameEvents.CheckpointReloaded += ClearGameSoundPoints;
        }

        internal static void UnsubscribeGameSounds()
        {
            ForgeCore.GameEvents.LevelEnded -= ClearGameSoundPoints;
            ForgeCore.GameEvents.CheckpointReloaded -= ClearGameSoundPoints;
        }

        // Set while the kit posts its own game sound events, which the observers don't see.
        internal static bool PostingOwn;

        static readonly Dictionary<string, uint> GameEventIds =
            new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        static bool CanPlayGameEvent(string call, uint eventId)
        {
            // The ID is checked before the thread, so a zero ID reports InvalidOptions even off
            // the main thread.
            if (eventId == 0) AudioLog.Report(AudioError.InvalidOptions,
                "A game sound event needs a non-zero event ID.");
            else if (!OnMainThread) AudioLog.Report(AudioError.WrongThread,
                call + " must be called on the Unity main thread after the kit started.");
            else return true;
            return false;
        }

        // A post that posted nothing names nothing to wait on, stop, or post at again.
        static GameSoundHandle Played(uint eventId, params uint[] ids)
        {
            // All or nothing: ids {12, 0, 40} stop 12 and 40 and return null, so a handle never
            // holds a zero ID.
            if (Array.IndexOf(ids, 0u) >= 0)
            {
                foreach (uint id in ids) if (id != 0) AkSoundEngine.StopPlayingID(id);
                AudioLog.Report(AudioError.VoiceFailed, "Game sound event " + eventId
                    + " posted nothing (the game refused the event).");
                return null;
            }
            return new GameSoundHandle(ids);
        }

        /// <summary>Play the game sound event <paramref name="eventId"/> at a point, on a
        ///   pooled emitter. Must be called on the main thread.</summary>
        public static GameSoundHandle PlayGameEvent(uint eventId, Vector3 position)
        {
            if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
            try
            {
                PostingOwn = true;
                return Played(eventId, Points.Play(eventId,
                    new System.Numerics.Vector3(position.x, position.y, position.z)));
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound event " + eventId + " could not be played: " + e);
                return null;
            }
            finally { PostingOwn = false; }
        }

        /// <summary>Post the game sound event <paramref name="eventId"/> at a point on an
        ///   emitter with a switch set; the last few such emitters are kept.</summary>
        public static bool PostGameEvent(uint eventId, Vector3 position,
            uint switchGroup, uint switchValue)
        {
            if (!CanPlayGameEvent("PostGameEvent", eventId)) return false;
            try
            {
                PostingOwn = true;
                // Evicting before adding keeps the queue at SwitchedCapacity at most.
                if (Switched.Count >= SwitchedCapacity) Switched.Dequeue().Recycle();
                var player = new CellSoundPlayer(position);
                // Queued before the switch and the post, so an emitter whose post throws is still
                // recycled later.
                Switched.Enqueue(player);
                // The switch is set before posting so that the event plays with it.
                player.SetSwitch(switchGroup, switchValue);
                // A zero playing ID means the game refused the event.
                return player.Post(eventId, position) != 0;
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound event " + eventId + " could not be posted with a switch: " + e);
                return false;
            }
            finally { PostingOwn = false; }
        }

        /// <summary>Play the game sound event at a set of points at once, one post per
        ///   point; if any post fails, the others are stopped.</summary>
        public static GameSoundHandle PlayGameEvent(uint eventId,
            IReadOnlyList<Vector3> positions)
        {
            if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
            if (positions == null || positions.Count == 0)
            {
                AudioLog.Report(AudioError.InvalidOptions,
                    "A game sound event played at points needs at least one point.");
                return null;
            }
            // Allocated outside the try so the catch can stop the posts already made. Slots not
            // yet posted stay zero and are skipped.
            var ids = new uint[positions.Count];
            try
            {
                PostingOwn = true;
                // One post per point, in list order.
                for (int i = 0; i < ids.Length; i++)
                    ids[i] = Points.Play(eventId, new System.Numerics.Vector3(
                        positions[i].x, positions[i].y, positions[i].z));
                return Played(eventId, ids);
            }
            catch (Exception e)
            {
                foreach (uint id in ids) if (id != 0) AkSoundEngine.StopPlayingID(id);
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound event " + eventId + " could not be played: " + e);
                return null;
            }
            finally { PostingOwn = false; }
        }

        /// <summary>Play the game sound event <paramref name="eventId"/> globally.</summary>
        public static GameSoundHandle PlayGameEvent(uint eventId)
        {
            if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
            try
            {
                PostingOwn = true;
                return Played(eventId, Points.PlayGlobal(eventId));
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound event " + eventId + " could not be played: " + e);
                return null;
            }
            finally { PostingOwn = false; }
        }

        /// <summary>Play the game sound event <paramref name="eventId"/> on a game object,
        ///   giving it an emitter component when it has none.</summary>
        public static GameSoundHandle PlayGameEvent(uint eventId, GameObject target)
        {
            if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
            if (target == null)
            {
                AudioLog.Report(AudioError.InvalidOptions,
                    "A followed game sound event needs a target object.");
                return null;
            }
            try
            {
                PostingOwn = true;
                // The post needs the object to carry an emitter component; an existing one is
                // reused.
                if (target.GetComponent<AkGameObj>() == null) target.AddComponent<AkGameObj>();
                // A zero from PostEvent is treated by Played as a refusal.
                return Played(eventId, AkSoundEngine.PostEvent(eventId, target));
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound event " + eventId + " could not be played on " + target.name + ": " + e);
                return null;
            }
            finally { PostingOwn = false; }
        }

        /// <summary>As <see cref="PlayGameEvent(uint, Vector3)"/>, named: the `AK.EVENTS`
        ///   constant's name; unknown, it reports <see cref="AudioError.CueNotFound"/>
        ///   and posts nothing.</summary>
        public static GameSoundHandle PlayGameEvent(string eventName, Vector3 position)
        {
            // The thread is checked first, as in the named post. An unknown name has already been
            // reported by TryGameEventId.
            if (!OnMainThread || !TryGameEventId(eventName, out uint id)) return null;
            return PlayGameEvent(id, position);
        }

        /// <summary>Play the game sound event <paramref name="eventName"/> on a game
        ///   object, named.</summary>
        public static GameSoundHandle PlayGameEvent(string eventName, GameObject target)
        {
            if (!OnMainThread || !TryGameEventId(eventName, out uint id)) return null;
            return PlayGameEvent(id, target);
        }

        /// <summary>Post a stop event at every pooled point emitter. Returns what the pool
        ///   answers, or -1 when the stop could not be posted.</summary>
        public static int StopGameEventAtPoints(uint stopEventId)
        {
            // -1 separates a refused or failed stop from whatever the pool answers.
            if (!CanPlayGameEvent("StopGameEventAtPoints", stopEventId)) return -1;
            try
            {
                PostingOwn = true;
                // Flagged as the kit's own post, so the stop event is not shown to observers.
                return Points.Stop(stopEventId);
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "Game sound stop event " + stopEventId + " could not be posted at the points: " + e);
                return -1;
            }
            finally { PostingOwn = false; }
        }

        /// <summary>Give the pooled point emitters and the switched emitters back; this also
        ///   happens at level ends and checkpoint reloads.</summary>
        public static void ClearGameSoundPoints()
        {
            try
            {
                // The null-conditional means clearing never creates the pool.
                _points?.Clear();
                while (Switched.Count > 0) Switched.Dequeue().Recycle();
            }
            catch (Exception e)
            {
                AudioLog.Report(AudioError.VoiceFailed,
                    "The game sound point emitters could not be given back: " + e);
            }
        }

        /// <summary>Reserve a game sound event for a mod's handler.</summary>
        public static uint ReserveGameEvent(string modId, IReservedEventHandler handler)
        {
            return ReservedEvents.Reserve(modId, handler);
        }

        /// <summary>The game's own answer to where a position lies: the world dimension
        ///   at it.</summary>
        public static int DimensionAt(Vector3 position, bool preferLocalPlayer = false)
        {
            return GameContext.DimensionAt(position, preferLocalPlayer);
        }
    }
}
