namespace ForgeAudio;

/// <summary>
/// One volume a settings screen can show: its id and how to read and write it.
/// </summary>
/// <param name="Id">The control's id.</param>
/// <param name="Get">Reads the current value.</param>
/// <param name="Set">Writes a new value.</param>
public sealed record VolumeControl(string Id, Func<float> Get, Action<float> Set)
{
    /// <summary>The language key a row for this is named by: "volume.&lt;Id&gt;".</summary>
    public string TextKey => AudioVolumes.KeyPrefix + Id;
}
