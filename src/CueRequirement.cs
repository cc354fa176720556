namespace ForgeAudio;

/// <summary>
/// Which cues a request cannot be served without: the missing names joined with commas,
/// or null when none are missing.
/// </summary>
internal static class CueRequirement
{
    internal static string Missing(Func<string, bool> has, IEnumerable<string> cues)
    {
        // Created only when a cue is missing, so the all-present case allocates nothing.
        List<string> missing = null;
        foreach (string name in cues)
            if (!has(name)) (missing ??= new List<string>()).Add(name);
        return missing is null ? null : string.Join(", ", missing);
    }
}
