namespace ForgeAudio;

/// <summary>
/// How a random container picks: never the same member twice in a row, with no retry loop.
/// Every member other than the previous one is equally likely.
/// </summary>
internal static class VariantPick
{
    internal static int Next(int count, ref int last, Random random)
    {
        // With fewer than two members there is no choice, and last resets to 0.
        if (count < 2) { last = 0; return 0; }

        int pick = random.Next(count - 1); // Drawn over the members that are not the last one
        // Shifting past last skips it: with 4 members and last 1, draws 0, 1, 2 map to 0, 2, 3.
        if (pick >= last) pick++;
        return last = pick;
    }
}
