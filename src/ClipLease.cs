using ForgeCore;
using UnityEngine;

namespace ForgeAudio
{
    /// <summary>A shared clip lease: a loaded clip, its sizes and its reference count.</summary>
    internal sealed class ClipLease
    {
        internal readonly string Key;
        internal readonly AudioClip Clip;
        internal readonly long CompressedBytes;
        internal readonly long DecodedBytes;
        /// <summary>
        /// Starts at zero, because creating a lease counts no holder by itself.
        /// </summary>
        internal int References;

        internal ClipLease(string key, AudioClip clip, long compressed, long decoded)
        {
            Key = key;
            Clip = clip;
            CompressedBytes = compressed;
            DecodedBytes = decoded;
            // Runs once per lease, however many references later share this clip.
            ForgeCore.Assets.Keep(clip);
        }
    }
}
