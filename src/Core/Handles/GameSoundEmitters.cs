using Vector3 = System.Numerics.Vector3;

namespace ForgeAudio;

/// <summary>The game's own <see cref="CellSoundPlayer"/> emitters as the engine's placement backend: position is the emitter's job here, not an argument.</summary>
internal sealed class GameSoundEmitters : IPointSoundBackend<CellSoundPlayer>
{
    /// <summary>
    /// The engine works in System.Numerics vectors; Unity's are made only at this boundary.
    /// </summary>
    private static UnityEngine.Vector3 ToUnity(Vector3 v) => new(v.X, v.Y, v.Z);
    public CellSoundPlayer Create(Vector3 position) => new(ToUnity(position));
    public uint Post(CellSoundPlayer player, uint sound, Vector3 position) => player.Post(sound, ToUnity(position));
    /// <summary>
    /// A global post takes no position, so the emitter's own placement is used.
    /// </summary>
    public uint PostGlobal(CellSoundPlayer player, uint sound) => player.Post(sound, global: true);
    public void Recycle(CellSoundPlayer player) => player.Recycle();
}
