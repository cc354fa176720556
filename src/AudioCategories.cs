namespace ForgeAudio;

/// <summary>The categories every mod's sounds share: their names, voice limits, meanings and bits.</summary>
internal static class AudioCategories
{
    /// <summary>
    /// Names, Limits and Meanings are indexed by the category's value and must each hold Count
    /// entries, in the same order.
    /// </summary>
    internal const int Count = 9;
    internal static readonly string[] Names = ["ui", "weapon", "explosion", "debris", "ambience", "voice", "vehicle", "device", "music"];
    internal static readonly int[] Limits = [8, 16, 10, 12, 8, 4, 48, 10, 2];
    /// <summary>What each seat limit buys, in Names' order and next to its counts.</summary>
    internal static readonly string[] Meanings = ["menus, prompts, confirmations and warnings", "gunfire, reloads and weapon handling",
        "blasts and impacts", "falling debris, shrapnel and settling rubble", "beds, hums and room tones",
        "speech and radio voices", "suits, drop pods and other vehicles: steps, servos, engines",
        "machines in the world: beacons, turrets, supply pods, terminals", "music"];
    internal static string Name(AudioCategory category) => Names[(int)category];
    /// <summary>
    /// One bit per category: index 2 (explosion in Names) gives 1 &lt;&lt; 2 = 4. Nine categories
    /// fit easily in an int.
    /// </summary>
    internal static int Bit(AudioCategory category) => 1 << (int)category;
    internal static string Known => string.Join(", ", Names);
    internal static bool TryParse(string name, out AudioCategory category)
    {
        // The match is exact and case-sensitive. A null or unknown name returns false and leaves
        // category at value 0.
        var index = name == null ? -1 : Array.IndexOf(Names, name);
        category = (AudioCategory)(index < 0 ? 0 : index);
        return index >= 0;
    }
}
