/*
 * Starts a level on the shared main thread and steps 0.3 s of frames, then checks that the plug-in
 * is ready on that thread, that its config file holds a Volume section with Master and every
 * category at 1, that no driver-update lines were logged, and that a listener exists.
 */
using BepInEx;
using StandIn;
using Xunit;

namespace ForgeAudio.Tests;

public class StartTests
{
    [Fact]
    public void LoadedPluginIsReadyWithItsVolumesInTheConfigFileAndStepsFrames()
    {
        Game.Level();
        List<string> log = Game.Logged(() => Game.Frames(0.3));

        Assert.True(Game.Get(() => AudioKit.Ready && AudioKit.OnMainThread));
        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, AudioKit.PluginId + ".cfg"));
        Assert.Contains("[Volume]", config);
        foreach (string key in new[] { "Master" }.Concat(AudioCategories.Names))
            Assert.Contains(key + " = 1", config);
        Assert.DoesNotContain(log, line => line.Contains("Audio driver update"));
        Assert.True(Game.Get(() => GameContext.HasListener));
    }
}
