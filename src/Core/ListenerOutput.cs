using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// Which listener reaches the speakers. The selection scans <see cref="AudioListener"/>s, and its result is cached
/// until the camera changes or the scan ages out.
/// </summary>
internal static class ListenerOutput
{
    /// <summary>A default listener we created, destroyed when it stops being needed; null otherwise.</summary>
    private static AudioListener? _owned;

    /// <summary>The listener we selected; it owns the speakers.</summary>
    private static AudioListener? _selected;

    /// <summary>Whether <see cref="_selected"/> came from a scene scan.</summary>
    private static bool _scanned;

    /// <summary>
    /// The camera <see cref="_selected"/> was found on: the camera changes when the scene does, so the old scene's
    /// listener must not survive into the new one.
    /// </summary>
    private static nint _camera;

    /// <summary>The next time the scene is allowed to be scanned for a listener.</summary>
    private static double _nextScan;

    /// <summary>Whether duplicate listeners have already been reported.</summary>
    private static bool _duplicateReported;

    /// <summary>Whether the selected listener is alive and enabled.</summary>
    internal static bool Present => Active(_selected);

    /// <summary>Whether <paramref name="listener"/> is still a Unity object (not destroyed).</summary>
    private static bool Alive(AudioListener? listener) => !listener.Gone();

    /// <summary>Whether <paramref name="listener"/> is alive and enabled.</summary>
    private static bool Active(AudioListener? listener) => Alive(listener) && listener!.isActiveAndEnabled;

    /// <summary>Whether <paramref name="camera"/> still exists, which is how its scene going away is noticed.</summary>
    internal static bool Active(Camera camera) => !camera.Gone() && camera.isActiveAndEnabled;

    /// <summary>Disables and destroys <see cref="_owned"/>, if there is one.</summary>
    private static void ReleaseOwned()
    {
        // Disabled first because Destroy only takes effect later in the frame; until then the
        // listener would still count as active.
        if (Alive(_owned))
        {
            _owned!.enabled = false;
            UnityEngine.Object.Destroy(_owned);
        }

        _owned = null;
    }

    /// <summary>How long a scene scan is trusted while the selection holds, in seconds.</summary>
    private const double ScanInterval = 1d;

    /// <summary>
    /// Chooses this frame's listener with <see cref="ListenerPolicy.Decide"/>. A new camera or a level transition
    /// drops the selection; the scene is scanned when the selection is lost, and otherwise once per
    /// <see cref="ScanInterval"/>.
    /// </summary>
    internal static void Refresh(Camera camera, double now, bool transitioned)
    {
        // A destroyed camera reads as pointer zero, so losing it counts as a camera change.
        nint pointer = camera.Gone() ? IntPtr.Zero : camera.Pointer;

        if (transitioned || pointer != _camera)
        {
            _selected = null;
            _scanned = false;
            _camera = pointer;
        }

        // The scene is rescanned when the selection is no longer active, or a second after the
        // last scan.
        if (!Active(_selected) || now >= _nextScan)
        {
            _nextScan = now + ScanInterval;
            Cached.Clear();

            foreach (AudioListener listener in UnityEngine.Object.FindObjectsOfType<AudioListener>())
            {
                // Our own listener is left out, so otherActive counts only listeners placed by
                // others.
                if (!Alive(_owned) || listener.Pointer != _owned!.Pointer)
                {
                    Cached.Add(listener);
                }
            }
        }

        AudioListener? other = null;
        int otherActive = 0;

        foreach (AudioListener listener in Cached)
        {
            if (Active(listener))
            {
                // The first active listener found is the one reused.
                other ??= listener;
                otherActive++;
            }
        }

        // Reported once per run; Shutdown resets the flag.
        if (otherActive > 1 && !_duplicateReported)
        {
            _duplicateReported = true;
            AudioLog.Report(AudioError.EnvironmentUnavailable,
                otherActive + " active audio listeners besides ForgeAudio's; Unity plays through only one of them.");
        }

        bool cameraActive = Active(camera);
        // The owned listener counts only if it sits on this camera's game object, compared by
        // native pointer.
        bool ownedOnCamera = cameraActive && Alive(_owned) && _owned!.gameObject.Pointer == camera.gameObject.Pointer;

        switch (ListenerPolicy.Decide(cameraActive, ownedOnCamera, otherActive))
        {
            case ListenerDecision.ReuseExternal:
                // An earlier scanned choice is kept while it stays active, so the selection
                // doesn't flip between duplicates.
                if (!_scanned || !Active(_selected))
                {
                    _selected = other;
                }

                _scanned = true;
                // An outside listener is used, so ours is released to avoid two listeners playing.
                ReleaseOwned();
                break;

            case ListenerDecision.Unavailable:
                _selected = null;
                _scanned = false;
                break;

            case ListenerDecision.CreateOwned:
                // Released first, so a listener left on an earlier camera never lingers beside the
                // new one.
                ReleaseOwned();
                _owned = camera.gameObject.AddComponent<AudioListener>();
                _selected = _owned;
                _scanned = false;
                break;

            case ListenerDecision.KeepOwned:
                _selected = _owned;
                _scanned = false;
                break;
        }
    }

    /// <summary>Releases the owned listener and forgets the selection, at unload.</summary>
    internal static void Shutdown()
    {
        ReleaseOwned();
        _selected = null;
        Cached.Clear();
        _scanned = false;
        _camera = IntPtr.Zero;
        _nextScan = 0d;
        _duplicateReported = false;
    }

    /// <summary>
    /// Between scans this list is only re-filtered by Active, so a listener added since the last
    /// scan is missed until the next one.
    /// </summary>
    private static readonly List<AudioListener> Cached = new();
}
