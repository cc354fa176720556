namespace ForgeAudio;

/// <summary>A voice's standing for stealing and survival.</summary>
/// <remarks>
/// A higher priority wins outright. Within a priority, stealing needs a
/// clearly audible newcomer — one that wins by more than the 0.05 band — so
/// the weakest goes; anything inside the band is left quiet, and two
/// near-equal voices do not take turns. <see cref="Started"/> breaks genuine
/// ties, oldest first. <see cref="Group"/> lets reserved ranges protect
/// dialogue and warnings without changing this core.
/// </remarks>
internal readonly record struct VoiceRank(
    int Priority, float Audibility, double Started,
    VoiceGroup Group = VoiceGroup.General);
