using Feedback;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeAudio;

internal static partial class BodySounds
{
    internal static readonly ClaimBook<BodySoundClaim> Book = new();

    /// <summary>
    /// This is the mask Claim accepts. A new BodySound member must be added here, or claims naming
    /// it are refused.
    /// </summary>
    private const BodySound AllKinds = BodySound.Footstep | BodySound.Movement;

    /// <summary>
    /// -1 until the offset is known, <see cref="int.MinValue"/> once the primitive has failed in a
    /// way that makes bookkeeping meaningless (the offset cannot be read). Once disabled, every
    /// claim is refused; the game's sounds stay untouched.
    /// </summary>
    private static int _rootOffset = -1;

    /// <summary>
    /// Returns null, after reporting why, on bad options, off the main thread, or when the root
    /// field cannot be resolved. Ready runs before installing the hooks, so a disabled kit installs
    /// nothing.
    /// </summary>
    internal static BodySoundClaim Claim(string modId, GameObject root, BodySound kinds,
        IBodySoundHandler handler, int priority)
    {
        string problem = null;
        if (!AudioKit.ValidIdentity(modId)) problem = "invalid mod ID";
        else if (root == null || root.WasCollected) problem = "no root";
        else if (kinds == 0 || (kinds & ~AllKinds) != 0) problem = $"invalid kinds {(int)kinds}";
        else if (handler == null) problem = "no handler";

        if (problem != null)
        {
            AudioLog.Report(AudioError.InvalidOptions, $"{modId ?? "?"}: body sound claim refused ({problem}).");
            return null;
        }

        if (!AudioKit.OnMainThread)
        {
            AudioLog.Report(AudioError.WrongThread, $"{modId}: body sounds must be claimed on the Unity main thread.");
            return null;
        }

        if (!Ready()) return null;

        Plugin.InstallHooks(HookGroup.Body);
        if (!Ready()) return null; // the offset proved unreadable only at the patch install, just now

        var claim = new BodySoundClaim(modId, root, kinds, priority, handler);
        // The claim is built first so its Entry can be set from the book's record. The kinds go in
        // as an int mask.
        claim.Entry = Book.Add(claim, Collect(root), (int)kinds, priority);
        return claim;
    }

    /// <summary>
    /// The root's transform and every transform below it. Inactive descendants count: late
    /// inventory, suit and gear pieces are often switched on after the body is built, and their
    /// looping material must fall silent with everything else.
    /// </summary>
    internal static nint[] Collect(GameObject root)
    {
        // includeInactive is true. The pointers are a snapshot: children added later are covered
        // only after Refresh.
        var transforms = root.GetComponentsInChildren<Transform>(true);
        var pointers = new nint[transforms.Length];
        for (var i = 0; i < transforms.Length; i++) pointers[i] = transforms[i].Pointer;
        return pointers;
    }

    internal static void Clear() => Book.Clear();

    /// <summary>
    /// Resolve the offset of the field that backs <c>FeedbackPlayer.m_root</c>, which the patches
    /// depend on. Unresolvable means <see cref="int.MinValue"/>, which disables body sound claims
    /// rather than crashing the game.
    /// </summary>
    private static bool Ready()
    {
        // A value of -1 means the lookup is retried on each call. int.MinValue is never cleared
        // here, so a disabled kit stays disabled.
        if (_rootOffset >= 0) return true;
        if (_rootOffset == int.MinValue) return false;

        try
        {
            var field = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<FeedbackPlayer>.NativeClassPtr, "m_root");
            // A missing field is thrown so it takes the same disabling path as a failed lookup.
            if (field == System.IntPtr.Zero) throw new System.InvalidOperationException("FeedbackPlayer has no m_root field");
            _rootOffset = (int)IL2CPP.il2cpp_field_get_offset(field);
            return true;
        }
        catch (System.Exception exception)
        {
            Disable("the feedback player's root cannot be read: " + exception);
            return false;
        }
    }

    internal static void Disable(string reason)
    {
        // Repeated calls return here, so the report is written only once.
        if (_rootOffset == int.MinValue) return;
        _rootOffset = int.MinValue;
        AudioLog.Report(AudioError.EnvironmentUnavailable,
            $"Body sounds cannot be replaced ({reason}); body sound claims are refused and the game's sounds stay.");
    }
}

/// <summary>
/// The positioned Play that also takes a transform. A claimed footstep skips the game's sound.
/// </summary>
[HarmonyPatch(typeof(FeedbackPlayer), nameof(FeedbackPlayer.Play),
    new System.Type[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(int) })]
[LazyHook(HookGroup.Body)]
internal static class BodySoundAttached
{
    [HarmonyPrefix]
    private static bool Prefix(FeedbackPlayer __instance, Vector3 __0)
    {
        // A Harmony prefix that returns false skips the original method, so the game's sound plays
        // only when no handler took it. __0 is the play position.
        return !BodySounds.Taken(__instance, BodySound.Footstep, __0, true);
    }
}

/// <summary>The positioned Play without a transform. A claimed footstep skips the game's sound.</summary>
[HarmonyPatch(typeof(FeedbackPlayer), nameof(FeedbackPlayer.Play),
    new System.Type[] { typeof(Vector3), typeof(Quaternion), typeof(int) })]
[LazyHook(HookGroup.Body)]
internal static class BodySoundAt
{
    [HarmonyPrefix]
    private static bool Prefix(FeedbackPlayer __instance, Vector3 __0)
    {
        return !BodySounds.Taken(__instance, BodySound.Footstep, __0, true);
    }
}

/// <summary>
/// Playback bound to the player's own transform. A claimed movement sound skips the game's sound.
/// </summary>
[HarmonyPatch(typeof(FeedbackPlayer), nameof(FeedbackPlayer.Play), new System.Type[] { typeof(int) })]
[LazyHook(HookGroup.Body)]
internal static class BodySoundRooted
{
    [HarmonyPrefix]
    private static bool Prefix(FeedbackPlayer __instance)
    {
        // This play is not positioned, so Taken replaces the default position with the root's
        // position.
        return !BodySounds.Taken(__instance, BodySound.Movement, default, false);
    }
}

internal static partial class BodySounds
{
    /// <summary>
    /// Whether a live claim covers the player's root for <paramref name="kind"/> and its handler played, so the
    /// game's sound is skipped. The handler gets <paramref name="position"/>, or the root's position when the play
    /// is not positioned. A throwing handler is reported once per claim, and the game's sound plays.
    /// </summary>
    internal static bool Taken(FeedbackPlayer player, BodySound kind, Vector3 position, bool positioned)
    {
        // A value below zero covers both unknown and disabled. With no claims, the native read is
        // skipped.
        if (_rootOffset < 0 || Book.Count == 0) return false;

        // m_root is read straight from the player's native memory at the resolved offset.
        var rootPointer = System.Runtime.InteropServices.Marshal.ReadIntPtr(player.Pointer + _rootOffset);
        var claim = Book.Find(rootPointer, (int)kind);
        if (claim == null) return false;

        try
        {
            if (!positioned) position = Il2CppInterop.Runtime.Runtime.Il2CppObjectPool.Get<Transform>(rootPointer).position;
            // A handler that returns false leaves the game's sound playing.
            return claim.Handler.Play(kind, position);
        }
        catch (System.Exception exception)
        {
            // Reported once: a handler that throws would otherwise repeat its message on every step.
            if (!claim.HandlerFailed)
            {
                AudioLog.Report(AudioError.CallbackFailed, $"{claim.ModId}: body sound handler failed ({exception}).");
            }

            claim.HandlerFailed = true;
            return false;
        }
    }
}
