using BepInEx.Configuration;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// Runtime access to the users' volume settings. The values are the same config entries the
/// options menu edits, so changing one here moves its slider and the other way round.
/// </summary>
/// <remarks>
/// <para>
/// The getters and setters work all the time AudioKit is loaded. A value written while the game
/// has no audio backend sits in the options and becomes the output's level when the engine comes
/// up, because every playback multiplies in the category and master volume as it runs.
/// </para>
/// <para>
/// A value outside 0 to 1 is clamped, not refused. The clamped value becomes the setting.
/// </para>
/// </remarks>
public static class AudioVolumes
{
    /// <summary>How long a run of changes waits before reaching the user's config file.</summary>
    private const float SaveDelay = 0.5f;

    /// <summary>
    /// The first half of a key this module writes into other mods' sections of the options menu.
    /// Add a category's name to it for that category's row: <c>volume.music</c>.
    /// </summary>
    public const string KeyPrefix = "volume.";

    /// <summary>The menu's section heading. A mod composing its own options page reuses it as its own.</summary>
    public const string HeadingKey = "volume.heading";

    /// <summary>
    /// A negative value means no save is pending. Tick tests for it before comparing times.
    /// </summary>
    private static float _saveAt = -1f;

    /// <summary>
    /// The controls the options menu affects, each as a getter and a setter.
    /// </summary>
    /// <remarks>
    /// The module's own menu and a mod composing its own options page draw both from this, so the
    /// two can never drift apart.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyList<VolumeControl> Controls { get; } = BuildControls();

    /// <summary>The master volume, 0 to 1.</summary>
    public static float Master
    {
        // Reads as 1 while the master entry is unbound, the same fallback Get uses for categories.
        get => Plugin.MasterVolume?.Value ?? 1f;
        set => Write(Plugin.MasterVolume, value);
    }

    /// <summary>The category's volume, 0 to 1.</summary>
    /// <exception cref="System.ArgumentException">There is no category of that name.</exception>
    public static float Get(string category) => Entry(category)?.Value ?? 1f;

    /// <summary>
    /// Set the category's volume, clamped to 0 to 1.
    /// </summary>
    /// <exception cref="System.ArgumentException">There is no category of that name.</exception>
    public static void Set(string category, float value) => Write(Entry(category), value);

    /// <summary>Put the master volume and every category back to 1 and save at once.</summary>
    public static void ResetAll()
    {
        Plugin.SetVolume(Plugin.MasterVolume, 1f);
        for (var i = 0; i < AudioCategories.Names.Length; i++) Plugin.SetVolume(Plugin.CategoryVolume(i), 1f);
        // Cleared because the save happens right here. Otherwise Tick would write the same values
        // again once an earlier deadline passed.
        _saveAt = -1f;
        Plugin.SaveVolumes();
    }

    /// <summary>
    /// Change the setting and schedule a save once the changes have settled.
    /// </summary>
    private static void Write(ConfigEntry<float>? entry, float value)
    {
        Plugin.SetVolume(entry, value);
        // Each write pushes the deadline back, so a slider drag saves once after the last change.
        // For example, writes at 10.0, 10.2 and 10.4 save at 10.9.
        _saveAt = UnityEngine.Time.unscaledTime + SaveDelay;
    }

    /// <summary>
    /// Must run every frame, or the deferred save never happens.
    /// </summary>
    internal static void Tick()
    {
        // Unscaled time keeps the save moving while the game is paused or time scale is 0.
        if (_saveAt < 0 || UnityEngine.Time.unscaledTime < _saveAt) return;
        _saveAt = -1f;
        Plugin.SaveVolumes();
    }

    private static ConfigEntry<float> Entry(string category)
    {
        // The position in Names is the index CategoryVolume takes, so the two must list categories
        // in the same order.
        var index = System.Array.IndexOf(AudioCategories.Names, category);
        if (index < 0) throw new System.ArgumentException(
            $"Unknown category '{category}'; the categories are {AudioCategories.Known}.", nameof(category));
        return Plugin.CategoryVolume(index);
    }

    private static VolumeControl[] BuildControls()
    {
        // Slot 0 is master and the categories follow in Names order.
        var controls = new VolumeControl[1 + AudioCategories.Names.Length];
        controls[0] = new VolumeControl("master", () => Master, value => Master = value);
        for (var i = 0; i < AudioCategories.Names.Length; i++)
        {
            // A fresh local per pass gives each lambda its own category instead of one shared loop
            // variable.
            var name = AudioCategories.Names[i];
            controls[i + 1] = new VolumeControl(name, () => Get(name), value => Set(name, value));
        }

        return controls;
    }
}
