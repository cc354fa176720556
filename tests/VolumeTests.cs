/*
 * Checks the kit's volumes against the BepInEx config file and the game's own audio sliders.
 * Changes go through AudioVolumes on the main thread, and Saved reads the file back from disk to
 * test the clamping, the delayed write after a run of changes, the immediate write by ResetAll,
 * and edits made to the file directly. Other tests play three 2D loops from a temporary library
 * and wait through Heard until each source's volume matches the product of the game sliders, the
 * focus rule and the kit volumes. Every test ends with ResetAll or a settings reload so that the
 * shared static state returns to its defaults.
 */
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using StandIn;
using UnityEngine;
using Xunit;

namespace ForgeAudio.Tests;

public class VolumeTests
{
    /// <summary>
    /// The file name is fixed here rather than derived from AudioKit.PluginId.
    /// </summary>
    private static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, "EvtaNix.ForgeAudio.cfg");

    [Fact]
    public void VolumesAreClampedAndARunOfChangesReachesTheFileHalfASecondAfterItsLast()
    {
        try
        {
            // Music is set twice in a row, and the 1.7 clamps to 1.
            Game.Do(() => { AudioVolumes.Master = 0.4f; AudioVolumes.Set("music", 0.2f); AudioVolumes.Set("music", 1.7f); });
            Assert.Equal((0.4f, 1f), Game.Get(() => (AudioVolumes.Master, AudioVolumes.Get("music"))));
            Game.Frames(0.3);
            Stopwatch last = null;
            // A -2 clamps to 0; the stopwatch starts at this last change of the run.
            Game.Do(() => { AudioVolumes.Set("ui", -2f); last = Stopwatch.StartNew(); });
            Assert.Equal(0f, Game.Get(() => AudioVolumes.Get("ui")));
            // 0.3 s into the run nothing has been written yet, so Master still reads 1 on disk.
            Assert.Equal("1", Game.Get(() => Saved("Master")));

            Assert.True(Game.Until(() => Saved("ui") == "0"));
            // The write came at least 0.49 s after the last change, with a small margin below the
            // half second.
            Assert.True(last.Elapsed.TotalSeconds >= 0.49, "saved " + last.Elapsed.TotalSeconds + " s after the last change");
            // The earlier changes of the run arrive in the same write.
            Assert.Equal(("0.4", "1"), Game.Get(() => (Saved("Master"), Saved("music"))));
        }
        finally
        {
            // ResetAll runs in finally because the volumes are static and every later test would
            // inherit them.
            Game.Do(AudioVolumes.ResetAll);
        }
    }

    [Fact]
    public void ResetAllPutsEveryVolumeBackToOneAndSavesAtOnce()
    {
        try
        {
            Game.Do(() => { AudioVolumes.Master = 0.3f; AudioVolumes.Set("weapon", 0.6f); });
            // Waiting for the weapon write first means the device change leaves exactly one save
            // pending.
            Assert.True(Game.Until(() => Saved("weapon") == "0.6"));
            Game.Do(() => AudioVolumes.Set("device", 0.2f));

            var (saved, master, weapon, device) = Game.Get(() =>
            {
                // ResetAll writes synchronously, so the file reads 1 for all three keys within the
                // same main-thread step.
                AudioVolumes.ResetAll();
                return (Saved("Master") + Saved("weapon") + Saved("device"), AudioVolumes.Master,
                        AudioVolumes.Get("weapon"), GameContext.KitVolume[(int)AudioCategory.Device]);
            });
            Assert.Equal("111", saved);
            Assert.Equal((1f, 1f, 1f), (master, weapon, device));
            // The save pending from before the reset is gone: nothing is written later.
            DateTime written = File.GetLastWriteTimeUtc(ConfigFile);
            // 0.7 s is past the half-second delay, so a surviving pending save would have changed
            // the timestamp.
            Game.Frames(0.7);
            Assert.Equal(written, File.GetLastWriteTimeUtc(ConfigFile));
        }
        finally
        {
            Game.Do(AudioVolumes.ResetAll);
        }
    }

    [Fact]
    public void ControlsListMasterAndEveryCategoryEachOnItsOwnEntryAndUnknownCategoriesThrow()
    {
        try
        {
            string[] ids = new[] { "master" }.Concat(AudioCategories.Names).ToArray();
            // Controls lists master first, then the categories in the order of
            // AudioCategories.Names.
            Assert.Equal(ids, AudioVolumes.Controls.Select(c => c.Id));
            Assert.All(AudioVolumes.Controls, c => Assert.Equal(AudioVolumes.KeyPrefix + c.Id, c.TextKey));

            Game.Do(() =>
            {
                // Each control gets its own value, 0.05 × (index + 1), so a control wired to the
                // wrong entry would show up.
                for (int i = 0; i < ids.Length; i++) AudioVolumes.Controls[i].Set(0.05f * (i + 1));
            });
            for (int i = 0; i < ids.Length; i++)
            {
                int n = i;
                float expected = 0.05f * (n + 1);
                var (control, entry) = Game.Get(() => (AudioVolumes.Controls[n].Get(),
                    n == 0 ? Plugin.MasterVolume.Value : Plugin.CategoryVolume(n - 1).Value));
                Assert.Equal((expected, expected), (control, entry));
            }
            // vehicle is at index 7 of ids, so its value is 0.05 × 8 = 0.4, written in invariant
            // format.
            Assert.True(Game.Until(() => Saved("vehicle") == (0.05f * 8).ToString(System.Globalization.CultureInfo.InvariantCulture)));

            // Category names are case-sensitive: "Music" is unknown even though "music" exists.
            foreach (Action call in new Action[] { () => AudioVolumes.Get("Music"), () => AudioVolumes.Set("sfx", 0.5f) })
            {
                var e = Assert.Throws<ArgumentException>(() => Game.Do(call));
                Assert.Equal("category", e.ParamName);
                // The exception message lists every valid category name.
                Assert.All(AudioCategories.Names, name => Assert.Contains(name, e.Message));
            }
        }
        finally
        {
            Game.Do(AudioVolumes.ResetAll);
        }
    }

    [Fact]
    public void AnEditOfTheFilesEntryReachesTheKitsVolumes()
    {
        try
        {
            // The leading newline in the search text matches only whole lines that start with the
            // key.
            Game.Do(() => File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile)
                .Replace("\nMaster = 1", "\nMaster = 0.6").Replace("\nmusic = 1", "\nmusic = 0.3")));

            // The edited file is picked up on later frames, without any call through AudioVolumes.
            Assert.True(Game.Until(() => GameContext.KitMaster == 0.6f && GameContext.KitVolume[(int)AudioCategory.Music] == 0.3f));
            Assert.Equal((0.6f, 0.3f, 1f), Game.Get(() => (AudioVolumes.Master, AudioVolumes.Get("music"), AudioVolumes.Get("voice"))));
        }
        finally
        {
            Game.Do(AudioVolumes.ResetAll);
        }
    }

    [Fact]
    public void SilenceGameAppliesZeroAndGivesBackThePlayersMasterAndDoesNothingWithoutSettings()
    {
        try
        {
            Game.Do(() => Host.LoadGameSettings(master: 0.7f));
            var (silenced, kept) = Game.Get(() =>
            {
                // Silencing sets the game's applied master to 0 and leaves the player's stored 0.7
                // untouched.
                AudioKit.SilenceGame(true);
                return (Host.GameMasterVolume, CellSettingsManager.SettingsData.Audio.MasterVolume.Value);
            });
            Assert.Equal((0f, 0.7f), (silenced, kept));
            Assert.Equal(0.7f, Game.Get(() => { AudioKit.SilenceGame(false); return Host.GameMasterVolume; }));

            // Without the game's settings nothing is applied, and nothing is remembered as silenced.
            Assert.Equal(0.7f, Game.Get(() =>
            {
                // The settings property is cleared by reflection so that SilenceGame finds no
                // settings.
                SetSettings(null);
                AudioKit.SilenceGame(true);
                return Host.GameMasterVolume;
            }));
            Assert.Equal(0f, Game.Get(() =>
            {
                Host.LoadGameSettings(master: 0.7f);
                AudioKit.SilenceGame(true);
                return Host.GameMasterVolume;
            }));
        }
        finally
        {
            Game.Do(() => { AudioKit.SilenceGame(false); Host.LoadGameSettings(); });
        }
    }

    [Fact]
    public void PlayingVoicesFollowTheGameSlidersTheFocusRuleAndTheKitVolumes()
    {
        Game.Level();
        string folder = Loops();
        AudioLibrary library = Game.Load("VolumeTests.Sliders", folder);
        try
        {
            // Plays fx, tune and talk, one loop in each of the ui, music and voice categories.
            AudioSource[] voices = Game.Get(() => new[] { "fx", "tune", "talk" }.Select(cue => Source(library.Play(cue))).ToArray());
            Assert.True(Heard(voices, 1, 1, 1));

            Game.Do(() => Host.LoadGameSettings(master: 0.5f, sfx: 0.8f, music: 0.4f, dialog: 0.6f));
            // The expected values are master 0.5 times the slider for each category: ui follows
            // sfx (0.8 → 0.4), music is 0.4 → 0.2, and voice uses dialog 0.6 → 0.3.
            Assert.True(Heard(voices, 0.4f, 0.2f, 0.3f));

            Game.Do(() => { AudioVolumes.Master = 0.5f; AudioVolumes.Set("music", 0.5f); });
            // Kit master 0.5 halves all three, and kit music 0.5 halves tune again: 0.2 × 0.5 ×
            // 0.5 = 0.05.
            Assert.True(Heard(voices, 0.2f, 0.05f, 0.15f));

            Game.Do(() => Host.Focus(false));
            Game.Frames(0.4);
            // Losing focus changes nothing while mute-in-background is off.
            Assert.True(Heard(voices, 0.2f, 0.05f, 0.15f));
            Game.Do(() => Host.LoadGameSettings(master: 0.5f, sfx: 0.8f, music: 0.4f, dialog: 0.6f, muteInBackground: true));
            Assert.True(Heard(voices, 0, 0, 0));
            Game.Do(() => Host.Focus(true));
            Assert.True(Heard(voices, 0.2f, 0.05f, 0.15f));
        }
        finally
        {
            Game.Do(() => { AudioVolumes.ResetAll(); Host.Focus(true); Host.LoadGameSettings(); library.StopAll(); library.Dispose(); });
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void UnreadableGameSettingsMuteTheKitAndAreReportedOnce()
    {
        Game.Level();
        string folder = Loops();
        AudioLibrary library = Game.Load("VolumeTests.Unreadable", folder);
        Action<string, AudioFailure> sink = null;
        int reports = 0;
        try
        {
            AudioSource voice = Game.Get(() => Source(library.Play("fx")));
            Assert.True(Heard(new[] { voice }, 1));

            List<string> log = Game.Logged(() =>
            {
                Game.Do(() =>
                {
                    // The original sink is kept so reports can be forwarded to it and it can be
                    // restored in finally.
                    sink = AudioLog.Sink;
                    AudioLog.Sink = (key, failure) => { if (key.Contains("Game volume unreadable")) reports++; sink(key, failure); };
                    // A NaN in the sfx slider makes the game's volume unreadable.
                    CellSettingsManager.SettingsData.Audio.SFXVolume.Value = float.NaN;
                });
                Assert.True(Heard(new[] { voice }, 0));
                // Another 0.8 s of frames shows that the report is not repeated.
                Game.Frames(0.8);
            });
            Assert.Equal(1, reports);
            Assert.Single(log, line => line.Contains("Game volume unreadable; kit muted"));
            Assert.False(Game.Get(() => GameContext.SlidersRead));

            // Reloading valid settings brings the voice back to full volume.
            Game.Do(() => Host.LoadGameSettings());
            Assert.True(Heard(new[] { voice }, 1));
        }
        finally
        {
            Game.Do(() => { if (sink != null) AudioLog.Sink = sink; Host.LoadGameSettings(); library.StopAll(); library.Dispose(); });
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void CategoryVolumeRoutesEachCategoryToItsSliderClampsAndMutesInTheBackground()
    {
        // Map picks the slider by category: music takes the third slider (0.2), voice the fourth
        // (0.7), device the sfx slider (0.9).
        Assert.Equal(0.5f * 0.2f, CategoryVolume.Map(AudioCategory.Music, 0.5f, 0.9f, 0.2f, 0.7f, false, true));
        Assert.Equal(0.5f * 0.7f, CategoryVolume.Map(AudioCategory.Voice, 0.5f, 0.9f, 0.2f, 0.7f, false, true));
        Assert.Equal(0.5f * 0.9f, CategoryVolume.Map(AudioCategory.Device, 0.5f, 0.9f, 0.2f, 0.7f, false, true));
        // For ui, the two trailing factors multiply in as well: 0.9 × 0.5 × 0.4 = 0.18, compared
        // to five places.
        Assert.Equal(0.9f * 0.5f * 0.4f, CategoryVolume.Map(AudioCategory.Ui, 1, 0.9f, 1, 1, true, true, 0.5f, 0.4f), 5);

        // The sixth argument true with the seventh false gives 0, while both false keep 1.
        Assert.Equal(0f, CategoryVolume.Map(AudioCategory.Ui, 1, 1, 1, 1, true, false));
        Assert.Equal(1f, CategoryVolume.Map(AudioCategory.Ui, 1, 1, 1, 1, false, false));
        // A product above 1 (3 × 2 × 5) clamps to 1; a negative, NaN or infinite input gives 0.
        Assert.Equal(1f, CategoryVolume.Map(AudioCategory.Ui, 3, 1, 1, 1, false, true, 2, 5));
        Assert.Equal(0f, CategoryVolume.Map(AudioCategory.Ui, 1, -0.5f, 1, 1, false, true));
        Assert.Equal(0f, CategoryVolume.Map(AudioCategory.Music, 1, 1, float.NaN, 1, false, true));
        Assert.Equal(0f, CategoryVolume.Map(AudioCategory.Ui, 1, 1, 1, 1, false, true, float.PositiveInfinity));
    }

    /// <summary>The value of <paramref name="key"/> in the config file as it is on disk.</summary>
    private static string Saved(string key)
        => File.ReadLines(ConfigFile).Single(line => line.StartsWith(key + " = ", StringComparison.Ordinal))[(key.Length + 3)..];

    /// <summary>
    /// The settings property is set through reflection, including to null.
    /// </summary>
    private static void SetSettings(CellSettingsData data)
        => typeof(CellSettingsManager).GetProperty(nameof(CellSettingsManager.SettingsData), BindingFlags.Public | BindingFlags.Static)
            .SetValue(null, data);

    /// <summary>A library of three 2D loops (from hum.ogg), one each in the ui, music and voice categories.</summary>
    private static string Loops()
    {
        string folder = Directory.CreateTempSubdirectory("volume-loops").FullName;
        foreach (string cue in new[] { "fx", "tune", "talk" })
            File.Copy(Path.Combine(Game.Library, "hum.ogg"), Path.Combine(folder, cue + ".ogg"));
        // Every bus is tied to one category, so each loop tracks exactly one slider.
        File.WriteAllText(Path.Combine(folder, "cues.forge"), """
            {
              "buses": { "ui": { "category": "ui" }, "music": { "category": "music" }, "voice": { "category": "voice" } },
              "cues": {
                "fx": { "bus": "ui", "loop": true },
                "tune": { "bus": "music", "loop": true },
                "talk": { "bus": "voice", "loop": true }
              }
            }
            """);
        return folder;
    }

    /// <summary>The playing source that carries <paramref name="result"/>'s voice.</summary>
    private static AudioSource Source(PlayResult result)
    {
        Assert.NotNull(result.Handle);
        Playback playback = result.Handle.Playback;
        // Reads the engine's private static voice table through reflection.
        var voices = (NativeVoice[])typeof(Engine).GetField("Voices", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Empty seats are null, hence the null-conditional check.
        return voices.Single(v => v?.Owner == playback).Source;
    }

    /// <summary>Steps frames until every voice plays at its expected volume.</summary>
    private static bool Heard(AudioSource[] voices, params float[] volumes)
        => Game.Until(() => voices.Zip(volumes).All(v => v.First.isPlaying && Math.Abs(v.First.volume - v.Second) < 1e-4f));
}
