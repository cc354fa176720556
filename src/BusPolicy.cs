namespace ForgeAudio;

/// <summary>
/// One member of a bus's contenders, as the policy sees it.
/// </summary>
internal readonly record struct BusMember(int Priority, float Audibility, double Started);

/// <summary>
/// Which sounds lose when a bus is over its seats.
///
/// Priority decides first, audibility decides within a priority, and age decides last.
///
/// A sound never displaces one of higher priority. One of equal priority is displaced only
/// when the arrival is at least half as audible; below that the arrival is refused.
/// </summary>
internal static class BusPolicy
{
    /// <summary>A displaced voice fades across this long. Short enough to read as a swap.</summary>
    internal const float ReplaceFade = 0.06f;

    /// <summary>
    /// How many of <paramref name="holders"/> must leave for an arrival with this profile to
    /// fit, weakest candidates first. Zero means it fits already; -1 means it may not
    /// displace them.
    ///
    /// <paramref name="victims"/> receives the holders' indices, weakest first, and must be
    /// at least as long as <paramref name="holders"/>.
    /// </summary>
    internal static int Evict(
        ReadOnlySpan<BusMember> holders, int seats, int incomingPriority, float incomingAudibility,
        Span<int> victims)
    {
        // The arrival needs one seat of its own: five holders on four seats gives need 2.
        int need = holders.Length - seats + 1;
        // Zero or negative means a free seat already exists, so nothing is evicted.
        if (need <= 0) return 0;

        // Seed with every holder's index; the sort then reorders these, never the holders
        // themselves.
        for (int i = 0; i != holders.Length; i++) victims[i] = i;
        for (int i = 1; i < holders.Length; i++) // insertion sort, weakest first
        {
            int id = victims[i];
            int back = i - 1;
            // Weaker is strict, so equal members keep their original order and the sort stays
            // stable.
            while (back >= 0 && Weaker(holders[id], holders[victims[back]])) { victims[back + 1] = victims[back]; back--; }
            victims[back + 1] = id;
        }

        // Only the first need entries are checked, and one protected holder among them refuses the
        // arrival outright, with no partial eviction.
        for (int i = 0; i != need; i++)
        {
            BusMember victim = holders[victims[i]];
            // Higher priority is never displaced. Equal priority yields only to an arrival
            // at least half as audible.
            if (victim.Priority > incomingPriority ||
                victim.Priority == incomingPriority && incomingAudibility < victim.Audibility * 0.5f) return -1;
        }
        return need;
    }

    internal static bool Weaker(BusMember a, BusMember b)
    {
        if (a.Priority != b.Priority) return a.Priority < b.Priority;
        if (a.Audibility != b.Audibility) return a.Audibility < b.Audibility;
        // Equal priority and audibility: the earlier start is weaker, so the oldest sound goes
        // first.
        return a.Started < b.Started;
    }
}
