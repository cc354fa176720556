/*
 * Plays point sounds by reusing an emitter ("player") within 1 m of the requested position, or
 * else by asking the backend for a new one. Once 32 players exist, the least recently used one is
 * recycled first. A separate global player is created on first use by PlayGlobal and does not
 * count toward the capacity. Stop posts a sound id to every player, and Clear recycles them all,
 * gathering any failures into one exception.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ForgeAudio;

/// <summary>
/// A reusable-emitter pool with all engine calls hidden behind one
/// backend, keeping the reuse and eviction ordering testable without a host.
/// </summary>
internal sealed class PointSoundPool<TPlayer> where TPlayer : class
{
    /// <summary>
    /// When the pool is full, a play at a new position evicts the entry with the smallest Used
    /// stamp.
    /// </summary>
    internal const int Capacity = 32;
    /// <summary>
    /// Compared as a squared distance, so anything within 1 unit counts as the same spot.
    /// </summary>
    internal const float ReuseRadius = 1f;

    private readonly IPointSoundBackend<TPlayer> _backend;
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Created lazily at the default (zero) position; it is never part of _entries.
    /// </summary>
    private TPlayer _global;
    /// <summary>
    /// Incremented once per Play to give each entry a recency stamp for eviction.
    /// </summary>
    private long _clock;
    internal PointSoundPool(IPointSoundBackend<TPlayer> backend)
        => _backend = backend ?? throw new ArgumentNullException(nameof(backend));
    internal int Count => _entries.Count;

    internal uint Play(uint sound, Vector3 position)
    {
        var entry = Nearest(position);
        if (entry is null)
        {
            if (_entries.Count >= Capacity)
            {
                // A linear scan for the smallest Used; on a tie the earlier entry in the list is
                // evicted.
                Entry oldest = _entries[0];
                foreach (Entry candidate in _entries)
                    if (candidate.Used < oldest.Used)
                        oldest = candidate;
                _backend.Recycle(oldest.Player);
                _entries.Remove(oldest);
            }

            entry = new Entry { Player = _backend.Create(position), Position = position };
            _entries.Add(entry);
        }
        else
        {
            // A reused player moves to the new position, so later lookups measure from the new
            // point.
            entry.Position = position;
        }

        entry.Used = ++_clock;
        return _backend.Post(entry.Player, sound, position);
    }
    internal uint PlayGlobal(uint sound) => _backend.PostGlobal(_global ??= _backend.Create(default), sound);

    /// <summary>
    /// Posts the same id to each pooled player and to the global one, then returns how many players
    /// were posted to.
    /// </summary>
    internal int Stop(uint sound)
    {
        foreach (Entry entry in _entries)
            _backend.Post(entry.Player, sound, entry.Position);
        if (_global is not null)
            _backend.PostGlobal(_global, sound);
        return _entries.Count + (_global is null ? 0 : 1);
    }

    internal void Clear()
    {
        List<Exception>? failures = null;
        // Iterates over a copy because entries are removed during the loop; an entry whose recycle
        // throws stays in the pool.
        foreach (Entry entry in _entries.ToArray())
        {
            try
            {
                _backend.Recycle(entry.Player);
                _entries.Remove(entry);
            }
            catch (Exception exception)
            {
                (failures ??= new()).Add(exception);
            }
        }
        if (_global is not null)
        {
            try
            {
                _backend.Recycle(_global);
                // Cleared only after a successful recycle, so a failed global player is kept for a
                // later attempt.
                _global = null!;
            }
            catch (Exception exception)
            {
                (failures ??= new()).Add(exception);
            }
        }
        if (failures is not null)
            throw new AggregateException("point-sound-cleanup-failed", failures);
    }

    private Entry? Nearest(Vector3 position)
    {
        Entry? nearest = null;
        // Starts at the radius squared and uses <=, so among equal distances the entry found later
        // wins.
        var bestDistance = ReuseRadius * ReuseRadius;
        foreach (Entry entry in _entries)
        {
            var distance = Vector3.DistanceSquared(entry.Position, position);
            if (distance <= bestDistance)
            {
                nearest = entry;
                bestDistance = distance;
            }
        }
        return nearest;
    }

    private sealed class Entry
    {
        internal TPlayer Player = null!;
        internal Vector3 Position;
        internal long Used;
    }
}
