using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeAudio;

/// <summary>
/// One AudioSource owned by this module, kept across scene loads. The game's feedback sources are
/// never adopted; this source's configuration is written before each play.
/// </summary>
internal sealed class NativeVoice
{
    internal readonly GameObject Root;
    internal readonly AudioSource Source;

    /// <summary>Null while the voice is free.</summary>
    internal Playback Owner;

    internal float WrittenVolume;
    internal float WrittenPitch;
    internal float WrittenPan;

    internal bool Alive => Root != null && !Root.WasCollected && Source != null && !Source.WasCollected;

    internal NativeVoice(string name)
    {
        Root = new GameObject(name);
        try
        {
            Object.DontDestroyOnLoad(Root);
            Source = Root.AddComponent(Il2CppType.Of<AudioSource>()).Cast<AudioSource>();
            Source.playOnAwake = false;
            Reset();
        }
        catch
        {
            Object.Destroy(Root);
            throw;
        }
    }

    /// <summary>
    /// Free the voice and return the source to a known silent, unpitched, two-dimensional state.
    /// </summary>
    internal void Reset()
    {
        Owner = null;
        if (!Alive) return;
        Source.Stop();
        Source.clip = null;
        Source.volume = 0f;
        Source.pitch = 1f;
        Source.panStereo = 0f;
        WrittenVolume = 0f;
        WrittenPitch = 1f;
        WrittenPan = 0f;
        Source.spatialBlend = 0f;
        Source.dopplerLevel = 0f;
        Source.loop = false;
    }

    /// <summary>
    /// Diagnostic probe: play the clip muted and report whether the source plays and where its time stands.
    /// </summary>
    internal string Probe(AudioClip clip)
    {
        Source.clip = clip;
        Source.loop = false;
        Source.pitch = 1f;
        Source.volume = 0f; // muted: the probe must never be audible
        Source.panStereo = 0f;
        Source.time = 0f;
        Source.Play();
        var playing = Source.isPlaying;
        var time = Source.time;
        Source.Stop();
        Reset();
        return $"isPlaying={playing}, time={time}";
    }
}
