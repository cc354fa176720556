namespace ForgeAudio;

internal static class VoicePolicy
{
    internal const int Capacity = 64;
    internal const int LogicalCapacity = 256;

    /// <summary>
    /// Whether an incoming voice may steal this slot. A voice still inside its
    /// 100 ms protection cannot be taken — stealing it now would cut off a play the
    /// player just heard, and let a brief burst of newcomers stop one in its first
    /// moments. Past that, one with higher priority is taken outright; at equal
    /// priority it must be audibly more present (by the 0.05 band).
    /// </summary>
    internal static bool CanSteal(VoiceRank incoming, VoiceRank current, double now) =>
        now - current.Started >= 0.1 &&
        (incoming.Priority > current.Priority
         || (incoming.Priority == current.Priority
             && incoming.Audibility > current.Audibility + 0.05f));

    /// <summary>
    /// True when <paramref name="a"/> is the weaker claim. Lower priority is weaker;
    /// within a priority, lower audibility, then the older voice.
    /// </summary>
    internal static bool Less(VoiceRank a, VoiceRank b) =>
        a.Priority < b.Priority
        || (a.Priority == b.Priority
            && (a.Audibility < b.Audibility
                || (a.Audibility == b.Audibility && a.Started < b.Started)));

    /// <summary>
    /// Seats withheld for a group unless that group asks for them. Every group
    /// but general sounds has eight; general sounds play within what is left.
    /// </summary>
    internal static int Reserved(VoiceGroup group)
        => group switch { VoiceGroup.General => 0, _ => 8 };

    private static readonly int Groups = Enum.GetValues<VoiceGroup>().Length;

    /// <summary>
    /// The voice to start <paramref name="incoming"/> on, or -1 (null ranks are free
    /// voices). A free voice first, unless every free one is withheld for the other
    /// groups' unused reserved seats; else the weakest voice it may steal.
    /// </summary>
    internal static int Select(VoiceRank?[] ranks, VoiceRank incoming, double now)
    {
        int free = -1, freeCount = 0;
        Span<int> used = stackalloc int[Groups];
        for (var i = 0; i < ranks.Length; i++)
        {
            if (ranks[i] is { } rank) used[(int)rank.Group]++;
            else if (freeCount++ == 0) free = i;
        }

        var withheld = 0;
        for (var group = 0; group < Groups; group++)
            if (group != (int)incoming.Group) withheld += Math.Max(0, Reserved((VoiceGroup)group) - used[group]);
        if (freeCount > withheld) return free;

        var victim = -1;
        for (var i = 0; i < ranks.Length; i++)
            if (ranks[i] is { } rank && CanSteal(incoming, rank, now) && (victim < 0 || Less(rank, ranks[victim]!.Value)))
                victim = i;
        return victim;
    }

    /// <summary>Where a sound belongs, from its category and how it is authored.</summary>
    internal static VoiceGroup Group(AudioCategory category, bool loop, int priority)
        => category switch
        {
            AudioCategory.Voice => VoiceGroup.Dialogue,
            _ when priority >= 200 => VoiceGroup.Warning,
            AudioCategory.Ambience or AudioCategory.Music when loop => VoiceGroup.EnvironmentLoop,
            _ => VoiceGroup.General,
        };
}
