/*
 * Exercises the kit's pure decision functions on plain values, with no game thread or frames. It
 * covers three areas: seat choice in a 64-seat voice table, where groups reserve free seats and a
 * weaker voice can be stolen; eviction on a bus and admission to a category; and when a one-shot
 * counts as finished. Each assertion feeds hand-built rankings or clock readings and checks the
 * index or state that comes back.
 */
using Xunit;

namespace ForgeAudio.Tests;

public class PolicyTests
{
    [Fact]
    public void VoicePolicyTakesAFreeVoiceOutsideTheReservesElseStealsTheWeakest()
    {
        // Every entry starts null, which the first call treats as a free seat.
        VoiceRank?[] ranks = new VoiceRank?[64];
        // On an empty table an ordinary request gets the lowest seat, 0.
        Assert.Equal(0, VoicePolicy.Select(ranks, new(100, 1, 10), 10));
        // Seats 0 to 39 are now busy at 0.5, leaving 24 free seats at 40 to 63.
        for (int i = 0; i < 40; i++) ranks[i] = new(100, 0.5f, 0);
        // 24 free voices are all held for dialogue, warnings and environment loops, which may take them.
        Assert.Equal(40, VoicePolicy.Select(ranks, new(100, 0.5f, 10, VoiceGroup.Dialogue), 10));
        // An ordinary arrival at 0.54 gets -1: it may not take the reserved free seats, and 0.54
        // is not enough to steal any of the 0.5 voices.
        Assert.Equal(-1, VoicePolicy.Select(ranks, new(100, 0.54f, 10), 10));
        ranks[5] = new(100, 0.3f, 0);
        // Seat 6 is weaker than seat 5 but began only 0.05 before the current time of 10, and the
        // next call still picks seat 5.
        ranks[6] = new(100, 0.1f, 9.95);
        Assert.Equal(5, VoicePolicy.Select(ranks, new(100, 0.6f, 10), 10));
        // Seat 8 has a first value of 50 against everyone else's 100, so it ranks below all the
        // others whatever its level.
        ranks[8] = new(50, 1f, 0);
        Assert.Equal(8, VoicePolicy.Select(ranks, new(100, 0.6f, 10), 10));
        // Even an arrival at 60 and 0.01 may take seat 8, because the first value outranks the
        // second.
        Assert.Equal(8, VoicePolicy.Select(ranks, new(60, 0.01f, 10), 10));
        // Seats in use count against a group's reserve.
        for (int i = 40; i < 48; i++) ranks[i] = new(100, 1, 0, VoiceGroup.EnvironmentLoop);
        // With eight environment-loop seats in use against that group's reserve, freeing seat 39
        // lets an ordinary arrival have it.
        ranks[39] = null;
        Assert.Equal(39, VoicePolicy.Select(ranks, new(100, 0.5f, 10), 10));

        // Group picks a voice group from the category, a flag and a number: the voice category
        // gives dialogue, the flag set gives warning or environment loop depending on the number,
        // and ambience without the flag gives general.
        Assert.Equal(VoiceGroup.Dialogue, VoicePolicy.Group(AudioCategory.Voice, false, 250));
        Assert.Equal(VoiceGroup.Warning, VoicePolicy.Group(AudioCategory.Ambience, true, 200));
        Assert.Equal(VoiceGroup.EnvironmentLoop, VoicePolicy.Group(AudioCategory.Music, true, 100));
        Assert.Equal(VoiceGroup.General, VoicePolicy.Group(AudioCategory.Ambience, false, 100));
    }

    [Fact]
    public void BusAndCategoryPoliciesYieldOnlyToAStrongerArrival()
    {
        // Eviction writes the chosen indices into this buffer and returns how many it filled.
        int[] victims = new int[4];
        BusMember[] holders = { new(100, 0.8f, 1), new(100, 0.4f, 2), new(100, 0.4f, 0) };
        // Two slots are needed at full strength, and both 0.4 holders go; the tie is broken with
        // index 2 first.
        Assert.Equal(2, BusPolicy.Evict(holders, 2, 100, 1, victims));
        Assert.Equal((2, 1), (victims[0], victims[1]));
        // Freeing three slots for an arrival at 0.19 is refused, while 0.2 gets one victim; the
        // test puts the dividing line between those two values.
        Assert.Equal(-1, BusPolicy.Evict(holders, 3, 100, 0.19f, victims));
        Assert.Equal(1, BusPolicy.Evict(holders, 3, 100, 0.2f, victims));
        // A holder whose first value is higher than the arrival's is never evicted, whatever its
        // level.
        Assert.Equal(-1, BusPolicy.Evict(new BusMember[] { new(150, 0.1f, 0) }, 1, 100, 1, victims));

        holders = new BusMember[] { new(100, 0.5f, 0), new(150, 0.1f, 2), new(100, 0.3f, 1) };
        // The arrival at 0.4 pushes out index 2 at 0.3 rather than index 1, whose level is lower
        // but whose first value of 150 ranks it higher.
        Assert.Equal((CategoryAdmission.PushOut, 2), (CategoryPolicy.Admit(holders, 3, 100, 0.4f, out int victim), victim));
        // An arrival equal to the weakest holder's 0.3 is refused and reports -1.
        Assert.Equal((CategoryAdmission.Refuse, -1), (CategoryPolicy.Admit(holders, 3, 100, 0.3f, out victim), victim));
        // A first value of 120 beats the weakest holder's 100 even at 0.01.
        Assert.Equal((CategoryAdmission.PushOut, 2), (CategoryPolicy.Admit(holders, 3, 120, 0.01f, out victim), victim));
    }

    [Fact]
    public void OneShotCompletesByTheClockOrWhenStoppedAfter100msAndStallsWhenNothingMoves()
    {
        // A stuck position completes by the clock's phase, at the voice's pitch.
        OneShotProgress p = new(0, 100, 50);
        Assert.Equal(OneShotState.Playing, p.Update(0, true, 1, 1, 100.7, 50.7));
        p = new(0, 100, 50);
        // The inputs match the previous call except for the doubled fourth argument, which turns
        // Playing into Completed.
        Assert.Equal(OneShotState.Completed, p.Update(0, true, 1, 2, 100.7, 50.7));
        p = new(0, 100, 50);
        // With the flag false, 0.05 after the start is still Playing, and 0.2 after it is
        // Completed.
        Assert.Equal(OneShotState.Playing, p.Update(0, false, 1, 1, 100, 50.05));
        Assert.Equal(OneShotState.Completed, p.Update(0, false, 1, 1, 100, 50.2));
        p = new(0.2, 100, 50);
        // A position stuck at 0.2 stays Playing at 1.9 after the start and is Stalled at 2.1.
        Assert.Equal(OneShotState.Playing, p.Update(0.2, true, 1, 1, 100, 51.9));
        Assert.Equal(OneShotState.Stalled, p.Update(0.2, true, 1, 1, 100, 52.1));
    }
}
