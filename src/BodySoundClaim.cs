using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeAudio
{
    /// <summary>A body-sound claim: the handler's voice over one game object's
    ///   role-tagged sounds.</summary>
    public sealed class BodySoundClaim : IDisposable
    {
        internal readonly IBodySoundHandler Handler;
        internal readonly Transform RootTransform;      // the claimed object's transform
        /// <summary>
        /// This stays null until BodySounds.Claim stores what Book.Add returns. Until then the
        /// claim reads as inactive.
        /// </summary>
        internal ClaimBook<BodySoundClaim>.Entry Entry; // this claim's book entry
        /// <summary>
        /// This only limits the failure report to one per claim. The claim stays live and its
        /// handler is still called on later plays.
        /// </summary>
        internal bool HandlerFailed;                    // the handler faulted

        /// <summary>The claiming mod.</summary>
        public string ModId { get; }
        /// <summary>The claimed game object. Callers should test <see cref="Active"/>
        ///   before using it.</summary>
        public GameObject Root { get; }
        /// <summary>The claimed clip roles.</summary>
        public BodySound Kinds { get; }
        /// <summary>The priority.</summary>
        public int Priority { get; }
        /// <summary>Whether the claim is still live.</summary>
        public bool Active => Entry != null && Entry.Live;

        internal BodySoundClaim(string modId, GameObject root, BodySound kinds,
            int priority, IBodySoundHandler handler)
        {
            ModId = modId; Root = root; Kinds = kinds; Priority = priority;
            Handler = handler;
            RootTransform = root.transform;
        }

        /// <summary>Recollect the claim's tree now; a claim whose object is gone
        ///   ends instead.</summary>
        public void Refresh()
        {
            if (!Active) return;
            // A live claim whose object is gone ends itself. Otherwise the collected transforms
            // are replaced, which picks up children added since the claim was made.
            if (ForgeCore.NativeObjects.Gone(Root)) { Dispose(); return; }
            BodySounds.Book.Reset(Entry, BodySounds.Collect(Root));
        }

        /// <summary>End the claim.</summary>
        public void Dispose()
        {
            if (Entry != null) BodySounds.Book.Remove(Entry);
        }
    }
}
