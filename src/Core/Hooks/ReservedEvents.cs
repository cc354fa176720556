using System.Reflection;
using AK;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// Mod-reserved game event IDs: a range of 4096 IDs, searched from <c>0xF0A00000</c> upward, proven clear of every ID
/// the game's event list declares. A play of one of them is handed to the handler of the mod that reserved it.
/// </summary>
internal static class ReservedEvents
{
    /// <summary>
    /// Handlers, Failed and Owners all have this many slots; a slot is id - _first.
    /// </summary>
    private const uint Capacity = 4096;
    private const uint FirstCandidate = 0xF0A00000;

    private static uint _first;
    private static uint _count;
    private static bool _disabled;

    private static readonly IReservedEventHandler[] Handlers = new IReservedEventHandler[Capacity];
    private static readonly bool[] Failed = new bool[Capacity];
    private static readonly string[] Owners = new string[Capacity];

    internal static uint Reserve(string modId, IReservedEventHandler handler)
    {
        string? invalid = null;

        if (!AudioKit.ValidIdentity(modId))
        {
            invalid = "invalid mod ID";
        }
        else if (handler == null)
        {
            invalid = "no handler";
        }

        if (invalid != null)
        {
            AudioLog.Report(AudioError.InvalidOptions, (modId ?? "?") + ": game event reservation refused (" + invalid + ").");
            return 0;
        }

        // Checked before allocation and patching: the ID space is process-wide.
        if (!AudioKit.OnMainThread)
        {
            AudioLog.Report(AudioError.WrongThread, modId + ": game events must be reserved on the Unity main thread.");
            return 0;
        }

        // The search runs once. If FreeRange fails, it disables reservations and _first stays 0.
        if (_first == 0 && !_disabled)
        {
            _first = FreeRange();
        }

        if (!_disabled)
        {
            // Hooks are installed only on the first reservation attempt; later calls return early.
            // If installation fails, Plugin's error handler calls Disable, hence the check right
            // after.
            Plugin.InstallHooks(HookGroup.Reserved);
        }

        if (_disabled)
        {
            return 0;
        }

        if (_count == Capacity)
        {
            AudioLog.Report(AudioError.InvalidOptions, modId + ": all " + Capacity + " reserved game events are taken.");
            return 0;
        }

        Handlers[_count] = handler;
        Owners[_count] = modId;
        // IDs are handed out in order: the first reservation gets _first, the next _first + 1, and
        // so on.
        return _first + _count++;
    }

    /// <summary>The first capacity-aligned range holding no declared ID, else 0.</summary>
    private static uint FreeRange()
    {
        try
        {
            PropertyInfo[] properties = typeof(EVENTS).GetProperties(BindingFlags.Public | BindingFlags.Static);

            // 0xF0A00000 is a multiple of 4096, so every candidate range is aligned. The bound
            // keeps start + Capacity from overflowing.
            for (uint start = FirstCandidate; start < uint.MaxValue - Capacity; start += Capacity)
            {
                bool clear = true;

                foreach (PropertyInfo property in properties)
                {
                    if (property.PropertyType == typeof(uint) && property.GetValue(null) is uint value
                        && value - start < Capacity)
                    {
                        clear = false;
                        break;
                    }
                }

                if (clear)
                {
                    return start;
                }
            }

            Disable("no free range of event IDs");
        }
        catch (Exception e)
        {
            Disable("the game's event list cannot be read: " + e);
        }

        return 0;
    }

    /// <summary>Gives up cleanly, once: the sounds keep the game's own events and the reservation reports failure from then on.</summary>
    internal static void Disable(string reason)
    {
        if (_disabled)
        {
            return;
        }

        _disabled = true;
        AudioLog.Report(AudioError.EnvironmentUnavailable, "Game events cannot be reserved (" + reason + "); the game's sounds stay.");
    }

    /// <summary>Whether <paramref name="id"/> was reserved, so the hooks need not read every event the game plays.</summary>
    internal static bool Holds(uint id) => id - _first < _count;

    /// <summary>Hands a reserved event to its handler and returns true; false for any other event, which the game plays as usual.</summary>
    internal static bool Taken(uint id, nint soundPlayer, Vector3 position, bool positioned)
    {
        uint slot = id - _first;

        if (slot >= _count)
        {
            return false;
        }

        try
        {
            // The handler runs inside the game's call, on its thread.
            Handlers[slot].Play(id, soundPlayer, position, positioned);
        }
        catch (Exception e)
        {
            // A failing handler is reported once; the event is still taken and the hook stays intact.
            if (!Failed[slot])
            {
                AudioLog.Report(AudioError.CallbackFailed,
                    Owners[slot] + ": reserved game event handler failed (" + e + ").");
            }

            // Per slot, so one mod's failing handler doesn't silence another's report.
            Failed[slot] = true;
        }

        return true;
    }
}
