using System;

namespace ForgeAudio;

/// <summary>The volume of a voice once its category and the master fader are
/// applied — the category's fader, the master, and the focus mute.</summary>
internal static class CategoryVolume
{
    /// <param name="master">The master fader, 0–1.</param>
    /// <param name="sfx">The sound-effects fader, 0–1.</param>
    /// <param name="music">The music fader, 0–1.</param>
    /// <param name="dialogue">The dialogue fader, 0–1.</param>
    /// <param name="muteBackground">Mute while the game is not focused.</param>
    /// <param name="focused">Whether the game has focus.</param>
    /// <param name="kitMaster">A mod's own master fader, 0–1; 1 when the mod has none.</param>
    /// <param name="kitCategory">A mod's fader for this category, 0–1; 1 when it has none.</param>
    internal static float Map(
        AudioCategory category,
        float master,
        float sfx,
        float music,
        float dialogue,
        bool muteBackground,
        bool focused,
        float kitMaster = 1f,
        float kitCategory = 1f)
    {
        // The focus mute is checked before any fader, so an unfocused game is silent whatever the
        // faders hold, even when they are not finite.
        if (muteBackground && !focused)
            return 0f;

        // Every category other than Music and Voice follows the sound-effects fader.
        var handled = category switch
        {
            AudioCategory.Music => music,
            AudioCategory.Voice => dialogue,
            _ => sfx,
        };
        // Each factor is clamped on its own, so master 0.8 with sfx 0.5 gives 0.4.
        return Unit(master) * Unit(handled) * Unit(kitMaster) * Unit(kitCategory);
    }

    /// <summary>Clamps a fader into 0–1; a value that is not finite is silent.</summary>
    private static float Unit(float percent)
    {
        // Math.Clamp would pass NaN through, and positive infinity would clamp to full volume, so
        // both are silenced here.
        return float.IsFinite(percent) ? Math.Clamp(percent, 0f, 1f) : 0f;
    }
}
