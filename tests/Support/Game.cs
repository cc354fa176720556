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
    /// <summary>
    /// Drained by one thread, which serves as the game's main thread.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    internal static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    internal static readonly string Library = Path.Combine(Data, "library");
    internal static BasePlugin Plugin;

    static Game()
    {
        // Nothing here reads this class's statics off the constructor's thread: that would wait for the constructor.
        BlockingCollection<Action> work = Work;
        // Background, so it does not keep the test process alive.
        new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
        // Set before the plug-in loads, so its config file goes to a fresh folder that StartTests
        // reads.
        Paths.ConfigPath = Directory.CreateTempSubdirectory("forge-audio-config").FullName;
        BasePlugin plugin = null;
        Do(() =>
        {
            // Exactly one plug-in type must be in the assembly. nonPublic admits a non-public
            // constructor.
            Type type = typeof(AudioKit).Assembly.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin), false));
            plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true);
            plugin.Load();
        });
        // Stored here rather than inside the lambda, for the reason above.
        Plugin = plugin;
    }

    /// <summary>Runs <paramref name="action"/> on the main thread and waits for it.</summary>
    internal static void Do(Action action)
    {
        // Re-thrown on the caller's thread with its own stack, so an assert inside an action fails
        // the test.
        ExceptionDispatchInfo error = null;
        using ManualResetEventSlim done = new();
        // An action must never call Do itself: this thread would wait on itself.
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
            // Every try steps one frame before reading.
            if (Get(() => { Host.Step(); return done(); })) return true;
            // Lets real time pass, since the plug-in's fades, limits and timeouts run by the
            // clock.
            Thread.Sleep(5);
        }
        return false;
    }

    /// <summary>Steps frames for <paramref name="seconds"/> of real time.</summary>
    internal static void Frames(double seconds) => Until(() => false, seconds);

    /// <summary>Puts the game into a level with its settings loaded and the local player at the origin, facing +z
    /// (so +x is to the right), and steps a frame so that the listener is there.</summary>
    internal static void Level()
    {
        Do(() =>
        {
            Host.LoadGameSettings();
            Host.Focus(true);
            Host.EnterLevel();
            PlayerAgent player = Host.PlaceLocalPlayer(UnityEngine.Vector3.zero);
            player.FPSCamera.transform.position = UnityEngine.Vector3.zero;
            Host.Step();
        });
        Frames(0.05);
    }

    /// <summary>Loads the library in <paramref name="folder"/> (the test library by default) and steps frames until
    /// it is loaded.</summary>
    internal static AudioLibrary Load(string identity, string folder = null)
    {
        AudioLibrary library = Get(() => AudioKit.Load(identity, folder ?? Library));
        // A library that fails to load must still become loaded, with its Error set, or this
        // throws after 20 s.
        if (!Until(() => library.IsLoaded, 20)) throw new TimeoutException(identity + " did not load.");
        return library;
    }

    /// <summary>The plug-in's log lines written while <paramref name="action"/> runs.</summary>
    internal static List<string> Logged(Action action)
    {
        List<string> lines = new();
        // Locked because log events may come from other threads. A line may be null.
        EventHandler<BepInEx.Logging.LogEventArgs> listen = (_, e) => { lock (lines) lines.Add(e.Data?.ToString()); };
        BepInEx.Logging.Logger.LogEvent += listen;
        try { action(); }
        finally { BepInEx.Logging.Logger.LogEvent -= listen; }
        return lines;
    }
}
