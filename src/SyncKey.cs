namespace ForgeAudio;

/// <summary>
/// A 64-bit FNV hash of a name, case-insensitive, taken over both bytes of each UTF-16 code
/// unit. Never zero.
/// </summary>
internal static class SyncKey
{
    internal static ulong Of(string name)
    {
        // The FNV 64-bit offset basis.
        ulong hash = 14695981039346656037ul;
        foreach (char character in name)
        {
            // Invariant lowering keeps the hash the same on every machine, whatever its culture.
            char lowered = char.ToLowerInvariant(character);
            // Low byte then high byte, so names outside Latin-1 do not collapse onto each other.
            hash = ForgeCore.Fnv.Mix64(ForgeCore.Fnv.Mix64(hash, (byte)lowered), (byte)(lowered >> 8));
        }
        // Zero means no cue and no library on the wire, so a sound must never hash to it and
        // be dropped as though one had been sent.
        return hash == 0 ? 1 : hash;
    }
}
