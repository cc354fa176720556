using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeAudio;

internal static partial class ClipUpload
{
    /// <summary>Set when PCM upload was found unavailable at startup; null otherwise.</summary>
    internal static AudioFailure? Failure;

    internal static void Initialize()
    {
        // Cleared first, so a repeated Initialize reflects only this check.
        Failure = null;
        try
        {
            var clipType = Il2CppClassPointerStore<AudioClip>.NativeClassPtr;
            // These are checked at startup, so a missing native method is reported here rather
            // than on the first upload. The numbers are IL2CPP parameter counts.
            RequireNativeMethod(clipType, nameof(AudioClip.Create), 7);
            RequireNativeMethod(clipType, "Construct_Internal", 0);
            RequireNativeMethod(clipType, nameof(AudioClip.CreateUserSound), 5);
            // SetData is an internal call, so it is resolved by its icall name instead of being
            // looked up as a method.
            if (IL2CPP.il2cpp_resolve_icall(
                    "UnityEngine.AudioClip::SetData") == System.IntPtr.Zero)
            {
                throw new System.MissingMethodException("Native UnityEngine.AudioClip::SetData icall is unavailable.");
            }
        }
        catch (System.Exception exception)
        {
            Failure = new AudioFailure(AudioError.EnvironmentUnavailable, "PCM upload unavailable at startup: " + exception);
            AudioLog.Report(Failure.Value);
        }
    }

    /// <summary>Throws when IL2CPP has no method of this name and parameter count on the class.</summary>
    internal static void RequireNativeMethod(System.IntPtr klass, string name, int parameters)
    {
        if (IL2CPP.il2cpp_class_get_method_from_name(klass, name, parameters) == System.IntPtr.Zero)
            throw new System.MissingMethodException($"Native method {name} with {parameters} parameters is unavailable.");
    }

    /// <summary>Copy the decoded samples into a native array and upload them into the clip.</summary>
    internal static void SetData(AudioClip clip, DecodedAudio audio)
    {
        // Copies the managed samples into an IL2CPP array. The upload then writes from the clip's
        // start, at offset 0.
        var pcm = new Il2CppStructArray<float>(audio.Samples);
        if (!AudioClip.SetData(clip, pcm, audio.Frames, 0))
            throw new System.InvalidOperationException("Unity refused decoded PCM.");
        GC.KeepAlive(pcm); // SetData consumed the data; this only fixes its lifetime across the call
    }
}

/// <summary>
/// Where a sound is heard from: a position, a transform that may disappear, or the shared 2D key.
/// </summary>
internal sealed class Emitter
{
    /// <summary>One instance for every 2D sound.</summary>
    internal static readonly object TwoDKey = new TwoD();

    internal readonly EmitterKind Kind;
    internal readonly object Key;

    /// <summary>The position the sound was placed at.</summary>
    internal readonly Vector3 Position;

    internal readonly Transform Target;
    internal int Dimension;
    internal readonly bool FixedDimension;

    internal Emitter(EmitterKind kind, object key, Vector3 position, Transform target, int dimension, bool fixedDimension)
    {
        Kind = kind;
        Key = key;
        Position = position;
        Target = target;
        Dimension = dimension;
        FixedDimension = fixedDimension;
    }

    private sealed class TwoD
    {
        public override string ToString() => "2D (shared by every 2D sound)";
    }
}
