using AK;
using HarmonyLib;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// Reserved events' takers: each hook hands a reserved event to its handler and skips the game's own call.
/// </summary>
[HarmonyPatch, LazyHook(HookGroup.Reserved)]
internal static class ReservedEventHooks
{
    /// <summary>Enemy voices.</summary>
    [HarmonyPatch(typeof(EnemyVoice), nameof(EnemyVoice.PlayVoiceEvent))]
    [HarmonyPrefix]
    private static bool Voice(EnemyVoice __instance, uint __0)
    {
        // A cheap range check first: every other voice event runs the game's method unchanged.
        if (!ReservedEvents.Holds(__0))
        {
            return true;
        }

        // A disabled voice plays nothing, reserved or not.
        if (!__instance.m_enabled)
        {
            // Returning false skips the game's method, so a disabled voice's reserved event is
            // dropped without reaching a handler.
            return false;
        }

        Enemies.EnemyAgent? owner = __instance.m_owner;
        CellSoundPlayer? player = owner != null ? owner.Sound : null;
        // Passes the owner's sound player, or zero when there is none, and marks the play as
        // unpositioned.
        ReservedEvents.Taken(__0, player != null ? player.Pointer : IntPtr.Zero, default, false);
        return false;
    }

    /// <summary>The global overload.</summary>
    [HarmonyPatch(typeof(CellSoundPlayer), nameof(CellSoundPlayer.Post), [typeof(uint), typeof(bool)])]
    [HarmonyPrefix]
    private static bool Global(CellSoundPlayer __instance, uint __0, ref uint __result)
    {
        // Raised for every event before the reserved check, so listeners also see events that end
        // up taken.
        AudioKit.RaiseGameEvent(__0);

        if (!ReservedEvents.Taken(__0, __instance.Pointer, default, false))
        {
            return true;
        }

        // The caller gets 0 as its playing ID, since nothing was posted.
        __result = 0;
        return false;
    }

    /// <summary>The overload that carries a position.</summary>
    [HarmonyPatch(typeof(CellSoundPlayer), nameof(CellSoundPlayer.Post), [typeof(uint), typeof(Vector3)])]
    [HarmonyPrefix]
    private static bool At(CellSoundPlayer __instance, uint __0, Vector3 __1, ref uint __result)
    {
        AudioKit.RaiseGameEvent(__0);

        if (!ReservedEvents.Taken(__0, __instance.Pointer, __1, true))
        {
            return true;
        }

        __result = 0;
        return false;
    }

    /// <summary>Positioned plays through <see cref="CellSound.Post(uint, Vector3)"/>, with no player of their own.</summary>
    [HarmonyPatch(typeof(CellSound), nameof(CellSound.Post), [typeof(uint), typeof(Vector3)])]
    [HarmonyPrefix]
    private static bool StaticAt(uint __0, Vector3 __1, ref ulong __result)
    {
        // No RaiseGameEvent here: this call doesn't tell whose sound it is.
        if (!ReservedEvents.Taken(__0, IntPtr.Zero, __1, true))
        {
            return true;
        }

        // Same as the other hooks, but this method returns a ulong result.
        __result = 0;
        return false;
    }

    /// <summary>Delayed equivalents; a reserved event's delay is ignored along with its sound.</summary>
    [HarmonyPatch(typeof(CellSound), nameof(CellSound.PostDelayed))]
    [HarmonyPrefix]
    private static bool Delayed(uint __0, Vector3 __1, ref uint __result)
    {
        // Delayed plays have no player of their own and always carry a position.
        if (!ReservedEvents.Taken(__0, IntPtr.Zero, __1, true))
        {
            return true;
        }

        __result = 0;
        return false;
    }
}
