namespace ForgeAudio;

/// <summary>
/// How ForgeAudio binds its private 3D listener.
/// </summary>
internal static class ListenerPolicy
{
    /// <summary>
    /// The listener to use. Another audio mod's active listener is reused; without
    /// an active camera none is available; otherwise ours is created on the camera,
    /// or kept when it is already there.
    /// </summary>
    internal static ListenerDecision Decide(
        bool cameraActive, bool ownedOnCamera, int otherActive)
        => otherActive > 0 ? ListenerDecision.ReuseExternal
        : !cameraActive    ? ListenerDecision.Unavailable
        : !ownedOnCamera   ? ListenerDecision.CreateOwned
        :                     ListenerDecision.KeepOwned;
}
