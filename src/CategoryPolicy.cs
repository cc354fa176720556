namespace ForgeAudio;

/// <summary>
/// How a category's playing list treats an arrival that does not fit.
/// </summary>
internal enum CategoryAdmission { Room, PushOut, Refuse }

/// <summary>
/// A category has a limit. When it is full, the weakest member yields its handle if the
/// arrival outweighs it, and the arrival is refused when it does not.
///
/// Priority leads, audibility follows.
/// </summary>
internal static class CategoryPolicy
{
    internal static CategoryAdmission Admit(
        ReadOnlySpan<BusMember> holders, int limit, int incomingPriority, float incomingAudibility,
        out int victim)
    {
        victim = -1;
        // Below the limit nothing is displaced and victim stays -1.
        if (holders.Length < limit) return CategoryAdmission.Room;

        int weakest = 0;
        // Ties are broken by BusPolicy.Weaker, so among equals the earliest started is chosen.
        for (int k = 1; k < holders.Length; k++) if (BusPolicy.Weaker(holders[k], holders[weakest])) weakest = k;
        BusMember member = holders[weakest];
        // Unlike BusPolicy, an equal priority arrival must be strictly louder; a tie is refused.
        if (incomingPriority > member.Priority ||
            incomingPriority == member.Priority && incomingAudibility > member.Audibility)
        {
            victim = weakest;
            return CategoryAdmission.PushOut;
        }
        return CategoryAdmission.Refuse;
    }
}
