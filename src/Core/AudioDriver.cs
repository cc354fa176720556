using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>Drives the kit once per frame, and unwinds it at quit or unload.</summary>
internal static class AudioDriver
{
    /// <summary>What Unity calls when the output device changes.</summary>
    private static AudioSettings.AudioConfigurationChangeHandler? _deviceCallback;

    /// <summary>Subscribes the device callback and the per-frame update.</summary>
    internal static void Start()
    {
        // Kept in a field so Shutdown can remove this same delegate. The callback only raises a
        // flag for the engine to act on.
        _deviceCallback = new Action<bool>(_ => Engine.DeviceChanged = true);
        AudioSettings.OnAudioConfigurationChanged += _deviceCallback;

        Frame.OnUpdate(Plugin.Id, Update);
        Frame.OnQuit(Plugin.Id, Shutdown);
    }

    private static void Update()
    {
        // Ready is set last in Plugin.Load and cleared in Shutdown, so no step runs before setup
        // or after teardown.
        if (!AudioKit.Ready)
        {
            return;
        }

        // Context goes first because later steps read its Now, InLevel and Reloading. Each step
        // has its own try, so one failing step doesn't skip the rest of the frame.
        try { GameContext.Refresh(); }
        catch (Exception e) { StepFailed("context", e); }

        try { Assets.Tick(); }
        catch (Exception e) { StepFailed("assets", e); }

        try { SyncPlays.Pump(); }
        catch (Exception e) { StepFailed("synced-plays", e); }

        // The records; a failure here ends every one of them
        try { Engine.Tick(); }
        catch (Exception e) { StepFailed("engine", e); Engine.Clear(EndReason.Failed); }

        // Repeating sounds: replayed at 4 Hz
        try { Sustains.Tick(); }
        catch (Exception e) { StepFailed("sustains", e); }

        try { AudioVolumes.Tick(); }
        catch (Exception e) { StepFailed("volumes", e); }
    }

    /// <summary>Reports a per-frame step failing, so that a bug in one step doesn't vanish into Unity's update loop.</summary>
    private static void StepFailed(string name, Exception e)
        => AudioLog.Report("driver-update-" + name, AudioError.EnvironmentUnavailable,
            "Audio driver update (" + name + ") failed: " + e);

    /// <summary>Unsubscribes and clears everything, at quit or as the plugin unloads.</summary>
    internal static void Shutdown()
    {
        // Shutdown is reached both from OnQuit and from Plugin.Unload. Once the field is null, a
        // second call skips the unsubscribe.
        if (_deviceCallback != null)
        {
            AudioSettings.OnAudioConfigurationChanged -= _deviceCallback;
        }

        _deviceCallback = null;

        Engine.Clear(EndReason.PluginUnloaded);
        Sustains.Clear();
        BodySounds.Clear();
        WeaponActions.Clear();
        Assets.Clear();
        ListenerOutput.Shutdown();
        GameContext.HasListener = false;
        // With Ready false, a frame that still arrives returns before any step.
        AudioKit.Ready = false;
    }
}
