using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeAudio.Tests;

/// <summary>
/// The game's main thread with the plug-in loaded on it, as the example host loads it: every test makes its
/// calls here, since the plug-in's state is static and one loaded plug-in serves them all.
/// </summary>
internal static class Game
{
    private static readonly BlockingCollection<Action> Work = new();

    internal static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    internal static readonly string Library = Path.Combine(Data, "library");
    internal static BasePlugin Plugin;

    static Game()
    {
        new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
        Paths.ConfigPath = Directory.CreateTempSubdirectory("forge-audio-config").FullName;
        Do(() =>
        {
            Type type = typeof(AudioKit).Assembly.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin), false));
            Plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true);
            Plugin.Load();
        });
    }

    /// <summary>Runs <paramref name="action"/> on the main thread and waits for it.</summary>
    internal static void Do(Action action)
    {
        ExceptionDispatchInfo error = null;
        using ManualResetEventSlim done = new();
        Work.Add(() =>
        {
            try { action(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    internal static T Get<T>(Func<T> read)
    {
        T value = default;
        Do(() => value = read());
        return value;
    }

    /// <summary>Steps frames until <paramref name="done"/> reads true, for at most <paramref name="seconds"/>.</summary>
    internal static bool Until(Func<bool> done, double seconds = 5)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (Get(() => { Host.Step(); return done(); })) return true;
            Thread.Sleep(5);
        }
        return false;
    }

    /// <summary>Steps frames for <paramref name="seconds"/> of real time.</summary>
    internal static void Frames(double seconds) => Until(() => false, seconds);
}
