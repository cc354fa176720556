using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ForgeCore;

namespace ForgeAudio;

/// <summary>The plugin: binds the kit's volume settings and starts the audio runtime.</summary>
[BepInPlugin(Id, "Forge Audio", Version)]
[BepInDependency("EvtaNix.ForgeCore", ">=1.0.0")]
internal sealed class Plugin : BasePlugin
{
    internal const string Id = AudioKit.PluginId, Version = "1.0.0";

    private static readonly ModLog Logger = ForgeCore.Log.For(Id);
    internal static ConfigEntry<float>? MasterVolume => _master;
    /// <summary>
    /// Null until Load binds it.
    /// </summary>
    internal static ConfigEntry<float>? CategoryVolume(int category) => Volumes[category];

    /// <summary>The kit's master volume entry.</summary>
    private static ConfigEntry<float>? _master;

    /// <summary>The plugin's config file, through which volume changes are saved.</summary>
    private static ConfigFile? _config;

    /// <summary>Every failure key already reported, so each is logged once instead of once per frame.</summary>
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

    /// <summary>Copies the kit's volumes off their config entries.</summary>
    internal static void ReadVolumes()
    {
        // With no bound entry, the kit's volume stays at 1.
        GameContext.KitMaster = _master?.Value ?? 1f;

        for (int category = 0; category < AudioCategories.Count; category++)
        {
            GameContext.KitVolume[category] = Volumes[category]?.Value ?? 1f;
        }
    }

    private static readonly ConfigEntry<float>[] Volumes = new ConfigEntry<float>[AudioCategories.Count];

    /// <summary>Installs <paramref name="group"/>'s hooks on its first use.</summary>
    internal static void InstallHooks(HookGroup group)
    {
        // Each group is installed once. The Weapon group subscribes WeaponActions before its
        // patches go on.
        if (Groups.Has(group))
        {
            return;
        }

        if (group == HookGroup.Weapon)
        {
            WeaponActions.Subscribe();
        }

        Groups.Ensure(group);
    }

    /// <summary>Sets a kit volume, clamped to 0..1, without saving the file on the change.</summary>
    internal static void SetVolume(ConfigEntry<float>? entry, float value)
    {
        if (entry == null || _config == null)
        {
            return;
        }

        // The flag is restored in finally, so a throwing setter can't leave saving switched off.
        // The file is written by SaveVolumes. Example: 1.4 is stored as 1, -0.2 as 0.
        bool save = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;

        try
        {
            entry.Value = Math.Clamp(value, 0f, 1f);
        }
        finally
        {
            _config.SaveOnConfigSet = save;
        }
    }

    /// <summary>Saves the kit's volumes; a failure is logged.</summary>
    internal static void SaveVolumes()
    {
        try
        {
            _config?.Save();
        }
        catch (Exception e)
        {
            Logger.Error("The kit's volumes could not be saved to EvtaNix.ForgeAudio.cfg: " + e);
        }
    }

    /// <summary>Logs an error under the plugin's name.</summary>
    internal static void Error(string message) => Logger.Error(message);

    /// <summary>Whether <paramref name="key"/> is the first of its kind (see <see cref="Reported"/>).</summary>
    private static bool FirstReport(string key)
    {
        // The lock lets reports arrive from more than one thread.
        lock (Reported)
        {
            return Reported.Add(key);
        }
    }

    public override void Load()
    {
        using StartupTiming timing = new(Id, message => Log.LogInfo(message), "load");

        Settings.Adopt(Id, Config);
        _config = Config;

        Settings.Batch(Id, file =>
        {
            _master = file.Bind("Volume", "Master", 1f, new ConfigDescription(
                "Every sound played through ForgeAudio, by every mod, on top of the game's own volume sliders.",
                new AcceptableValueRange<float>(0f, 1f)));

            for (int category = 0; category < AudioCategories.Count; category++)
            {
                Volumes[category] = file.Bind("Volume", AudioCategories.Names[category], 1f, new ConfigDescription(
                    "Every mod's " + AudioCategories.Meanings[category] + ".",
                    new AcceptableValueRange<float>(0f, 1f)));
            }
        });
        // Read once after binding so GameContext starts from the saved values; every later change
        // re-reads all of them.
        ReadVolumes();
        _master.SettingChanged += (_, _) => ReadVolumes();

        foreach (ConfigEntry<float> volume in Volumes)
        {
            volume.SettingChanged += (_, _) => ReadVolumes();
        }

        GameContext.Subscribe();
        AudioKit.SubscribeGameSounds();
        // The sink is set before the driver starts, so failures from its first frames are logged.
        AudioLog.Sink = Report;

        static void Report(string key, AudioFailure failure)
        {
            // Device changes are not logged; every other failure is logged once per key.
            if (failure.Code != AudioError.DeviceChanged && FirstReport(key))
            {
                Logger.Error(failure.ToString());
            }
        }

        // The thread every mod decides "am I on the main thread?" against.
        AudioKit.MainThread = Environment.CurrentManagedThreadId;

        ClipUpload.Initialize();
        AudioDriver.Start();

        SyncPlays.Open();

        // Ready is set last, so the driver's update does nothing until everything above is in
        // place.
        AudioKit.Ready = true;
        timing.Complete("loaded");
    }

    public override bool Unload()
    {
        // The driver stops first, so no update runs against the subscriptions being removed next.
        AudioDriver.Shutdown();
        GameContext.Unsubscribe();
        AudioKit.UnsubscribeGameSounds();
        AudioKit.Ready = false;
        return true;
    }

    private static readonly LazyGroups<HookGroup> Groups = ForgeCore.Patches
        .Groups<HookGroup>(Id, typeof(Plugin).Assembly,
            type => type.GetCustomAttributes(typeof(LazyHookAttribute), false) is [LazyHookAttribute hook] ? hook.Group : null, (group, type, error) =>
            {
                // A Body or Reserved failure disables that feature, so the game's own sounds stay.
                // Any other group's failure is only logged.
                if (group == HookGroup.Body)
                {
                    BodySounds.Disable("the game's feedback player could not be hooked: " + error);
                }
                else if (group == HookGroup.Reserved)
                {
                    ReservedEvents.Disable("the hook " + type.Name + " could not be put on the game: " + error);
                }
                else
                {
                    Logger.Error("The " + group + " hook " + type.Name + " could not be put on the game: " + error);
                }
            });
}
