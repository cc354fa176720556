/*
 * Holds one cue resolved against its library: the definition, bus, mix profiles and a jagged array
 * of clip leases, plus mutable playback state. The constructor derives the variant count and a
 * recording name from the library identity and cue name.
 */
using System.Linq;

namespace ForgeAudio
{
    /// <summary>A cue ready to play: its definition, bus, mix profiles and clips.</summary>
    internal sealed class CueHandle
    {
        internal readonly AudioLibrary Library;
        internal readonly CueDefinition Definition;
        internal readonly BusDefinition Bus;
        internal readonly MixProfile[] Profiles;
        internal readonly ClipLease[][] Clips;
        internal readonly int Variants;
        internal double NextAllowed;
        internal int LastVariant = -1;
        internal readonly int RecordingName;

        internal CueHandle(AudioLibrary library, CueDefinition definition,
            BusDefinition bus, MixProfile[] profiles, ClipLease[][] clips)
        {
            Library = library;
            Definition = definition;
            Bus = bus;
            Profiles = profiles;
            Clips = clips;
            // Variants is the length of the first non-null row, so clips {null, [a, b, c]} gives
            // 3; First throws when every row is null.
            Variants = clips.First(variants => variants != null).Length;
            RecordingName = ForgeCore.RecordingNames.Of(library.Identity + "/" + definition.Name);
        }
    }
}
