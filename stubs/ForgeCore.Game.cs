// Stand-in for ForgeCore (EvtaNix.ForgeCore), its game-facing parts, which can't be had: a small working replacement
// written from ForgeAudio's calls. The level's end and checkpoint reloads as events, the course node (and dimension)
// at a position, the players and the world camera, the checkpoint state, and hooks around the game's weapon methods,
// applied with Lib.Harmony when first subscribed.
using System.Reflection;
using Gear;
using HarmonyLib;
using StandIn;
using UnityEngine;

namespace ForgeCore
{
    /// <summary>The game's level events.</summary>
    public static class GameEvents
    {
        /// <summary>The level ended (left, won or lost).</summary>
        public static event Action LevelEnded;

        /// <summary>The level went back to its checkpoint.</summary>
        public static event Action CheckpointReloaded;

        internal static void RaiseLevelEnded() => Raise(LevelEnded, nameof(LevelEnded));

        internal static void RaiseCheckpointReloaded() => Raise(CheckpointReloaded, nameof(CheckpointReloaded));

        /// <summary>Calls each subscriber; one that throws is logged and the others still run.</summary>
        private static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try { handler(); }
                catch (Exception e) { Log.For("EvtaNix.ForgeCore").Error($"A {name} handler failed: {e}"); }
            }
        }
    }

    /// <summary>The level's course nodes.</summary>
    public static class Level
    {
        /// <summary>
        /// The course node at <paramref name="position"/>, or the nearest one within <paramref name="radius"/>, and its
        /// dimension; false when there is none, with <paramref name="dimension"/> set to <paramref name="fallbackDimension"/>.
        /// </summary>
        public static bool CourseNodeAt(Vector3 position, float radius, out AIG_CourseNode node, out int dimension,
                                        int fallbackDimension)
        {
            node = null;
            float best = radius;
            foreach (AIG_CourseNode candidate in Host.CourseNodes)
            {
                float distance = candidate.Distance(position);
                if (distance > best || node != null && distance == best) continue;
                node = candidate;
                best = distance;
            }
            dimension = node != null ? (int)node.DimensionIndex : fallbackDimension;
            return node != null;
        }
    }

    /// <summary>The players in the level.</summary>
    public static class Players
    {
        /// <summary>The local player's agent, null when there is none (or it is gone).</summary>
        public static PlayerAgent Local => Host.LocalPlayer == null ? null : Host.LocalPlayer;

        /// <summary>The camera the game renders the world with: the local player's first-person one; null without one.</summary>
        public static Camera WorldCamera()
        {
            FPSCamera fps = Local?.FPSCamera;
            return fps == null || fps.m_camera == null ? null : fps.m_camera;
        }

        /// <summary>Calls <paramref name="visit"/> for every player in the level whose agent is there, the local one included.</summary>
        public static void Each(Action<PlayerInfo> visit)
        {
            foreach (PlayerAgent agent in Host.Players.ToArray())
                if (agent != null) visit(new PlayerInfo(agent));
        }
    }

    /// <summary>A player in the level.</summary>
    public readonly struct PlayerInfo(PlayerAgent agent)
    {
        public PlayerAgent Agent { get; } = agent;
    }

    /// <summary>The level's checkpoint.</summary>
    public static class Checkpoint
    {
        /// <summary>Whether the level is going back to its checkpoint right now.</summary>
        public static bool Recalling { get; internal set; }
    }

    /// <summary>Hooks around the game's weapon methods.</summary>
    public static class GameHooks
    {
        /// <summary>The reload key pulled: <see cref="ItemEquippable.TryTriggerReloadAnimationSequence"/>.</summary>
        public static readonly GameHook<ItemEquippable> ReloadTriggered =
            new(typeof(ItemEquippable), nameof(ItemEquippable.TryTriggerReloadAnimationSequence));

        /// <summary>A reload finished: <see cref="ItemEquippable.OnReloadDone"/>.</summary>
        public static readonly GameHook<ItemEquippable> ReloadDone =
            new(typeof(ItemEquippable), nameof(ItemEquippable.OnReloadDone));

        /// <summary>An automatic gun dry-fired: <see cref="BWA_Auto.OnDryFire"/>.</summary>
        public static readonly GameHook<BWA_Auto> AutoDryFired = new(typeof(BWA_Auto), nameof(BWA_Auto.OnDryFire));

        /// <summary>A semi-automatic gun dry-fired: <see cref="BWA_Semi.OnDryFire"/>.</summary>
        public static readonly GameHook<BWA_Semi> SemiDryFired = new(typeof(BWA_Semi), nameof(BWA_Semi.OnDryFire));
    }

    /// <summary>
    /// A hook around one game method, put on it with Harmony at the first subscription. Each callback gets the
    /// method's instance, and whether the game's method ran (a prefix, this hook's or another mod's, may skip it).
    /// A callback that throws is logged; the game's method is not disturbed.
    /// </summary>
    public sealed class GameHook<T> : GameHook where T : class
    {
        private (Func<T, bool> Before, Action<T, bool, bool> After, Func<T, bool> Skip)[] _arounds = [];
        private Action<T, bool>[] _afters = [];

        internal GameHook(Type type, string method) : base(AccessTools.DeclaredMethod(type, method)) { }

        /// <summary>
        /// Calls <paramref name="before"/> ahead of the method and hands its answer to <paramref name="after"/> behind it,
        /// with whether the method ran; <paramref name="skip"/> (may be null) skips the method when it answers true.
        /// </summary>
        public void Around(Func<T, bool> before, Action<T, bool, bool> after, Func<T, bool> skip)
        {
            ArgumentNullException.ThrowIfNull(before);
            ArgumentNullException.ThrowIfNull(after);
            lock (Gate) _arounds = [.. _arounds, (before, after, skip)];
            Apply();
        }

        /// <summary>Calls <paramref name="after"/> behind the method, with whether it ran.</summary>
        public void After(Action<T, bool> after)
        {
            ArgumentNullException.ThrowIfNull(after);
            lock (Gate) _afters = [.. _afters, after];
            Apply();
        }

        internal override bool Prefix(object instance, out bool[] states)
        {
            var arounds = _arounds;
            states = new bool[arounds.Length];
            bool run = true;
            if (instance is not T item) return true;
            for (int i = 0; i < arounds.Length; i++)
            {
                states[i] = Call(() => arounds[i].Before(item));
                if (arounds[i].Skip != null && Call(() => arounds[i].Skip(item))) run = false;
            }
            return run;
        }

        internal override void Postfix(object instance, bool[] states, bool ran)
        {
            if (instance is not T item) return;
            var arounds = _arounds;
            for (int i = 0; i < arounds.Length && i < states.Length; i++)
                Call(() => { arounds[i].After(item, states[i], ran); return false; });
            foreach (Action<T, bool> after in _afters)
                Call(() => { after(item, ran); return false; });
        }
    }

    /// <summary>What every <see cref="GameHook{T}"/> shares: the Harmony patch and the look-up from method to hook.</summary>
    public abstract class GameHook
    {
        private static readonly Harmony Harmony = new("EvtaNix.ForgeCore.GameHooks");
        private static readonly Dictionary<IntPtr, GameHook> ByMethod = new();
        private protected static readonly object Gate = new();
        private readonly MethodInfo _target;
        private bool _applied;

        private protected GameHook(MethodInfo target) => _target = target;

        internal abstract bool Prefix(object instance, out bool[] states);

        internal abstract void Postfix(object instance, bool[] states, bool ran);

        /// <summary>Puts the hook on the game's method, once; a failure is logged.</summary>
        private protected void Apply()
        {
            lock (Gate)
            {
                if (_applied) return;
                _applied = true;
                try
                {
                    ByMethod[_target.MethodHandle.Value] = this;
                    Harmony.Patch(_target, prefix: new HarmonyMethod(typeof(GameHook), nameof(HookPrefix)),
                                  postfix: new HarmonyMethod(typeof(GameHook), nameof(HookPostfix)));
                }
                catch (Exception e)
                {
                    Log.For("EvtaNix.ForgeCore").Error($"The hook on {_target?.DeclaringType?.Name}.{_target?.Name} could not be put on the game: {e}");
                }
            }
        }

        private protected static bool Call(Func<bool> callback)
        {
            try { return callback(); }
            catch (Exception e)
            {
                Log.For("EvtaNix.ForgeCore").Error("A game hook callback failed: " + e);
                return false;
            }
        }

        private static GameHook Of(MethodBase method)
        {
            lock (Gate) return ByMethod.TryGetValue(method.MethodHandle.Value, out GameHook hook) ? hook : null;
        }

        private static bool HookPrefix(object __instance, MethodBase __originalMethod, out bool[] __state)
        {
            __state = [];
            GameHook hook = Of(__originalMethod);
            return hook == null || hook.Prefix(__instance, out __state);
        }

        private static void HookPostfix(object __instance, MethodBase __originalMethod, bool[] __state, bool __runOriginal)
            => Of(__originalMethod)?.Postfix(__instance, __state ?? [], __runOriginal);
    }
}
