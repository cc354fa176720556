/*
 * Static descriptors for every key a cue file may hold, grouped into bus, cue, layer and space
 * blocks. Each key is a Field record carrying its name, kind, help text, bounds, default, allowed
 * values, unit and whether it is required. Each block gathers its keys in an All array, and Names
 * reduces such an array to the undotted keys. MaxClips, MaxLayers and CurveGainMax are shared
 * limits that the descriptors reference as bounds.
 */
using System;
using System.Linq;

namespace ForgeAudio;

/// <summary>Everything ForgeAudio can read from cues.forge.</summary>
internal static class CueSchema
{
    /// <summary>
    /// Upper bound of Layer.Clips, so a layer lists between 1 and 32 clips.
    /// </summary>
    internal const int MaxClips = 32;
    /// <summary>
    /// Upper bound of Cue.Layers, so a cue mixes at most 8 layers.
    /// </summary>
    internal const int MaxLayers = 8;

    /// <summary>Curve radii are clamped to this.</summary>
    internal const float CurveMetresMax = 10_000f;

    /// <summary>Curve gains are clamped here: amplitude, not decibels,
    /// so 4x is about +12 dB.</summary>
    internal const float CurveGainMax = 4f;

    /// <summary>The top-level field names; nested (dotted) names are left out.</summary>
    internal static string[] Names(Field[] fields) =>
        fields.Where(field => !field.Name.Contains('.')).Select(field => field.Name).ToArray();

    /// <summary>
    /// Allowed values of Cue.Place; "auto" is its default.
    /// </summary>
    internal static readonly string[] PlaceValues = ["auto", "2d", "world", "follow"];
    /// <summary>
    /// Allowed values of Space.Curve; only the two named shapes are listed, and the point-list form
    /// exists only in that field's summary.
    /// </summary>
    internal static readonly string[] CurveShapes = ["linear", "log"];

    /// <summary>The bus block: a control channel every cue on the bus plays
    /// through — a sub mix point with its own gain, seat limit and reaction.</summary>
    internal static class Bus
    {
        /// <summary>
        /// Required, with its choices taken from AudioCategories.Names.
        /// </summary>
        internal static readonly Field Category = new(
            "category", FieldKind.Choice,
            "The global category the bus belongs to; all mods share each category's voice limit.",
            Values: AudioCategories.Names, Required: true);

        /// <summary>
        /// Bounded by CurveGainMax: 4x amplitude is 20·log10(4) ≈ 12.04 dB, which lines up with
        /// GainDb's 12 dB ceiling.
        /// </summary>
        internal static readonly Field Gain = new(
            "gain", FieldKind.Number,
            "Volume of every cue on the bus, linear. Use either gain or gainDb.",
            Min: 0, Max: CueSchema.CurveGainMax, Default: 1f);

        /// <summary>
        /// No Default is given, so it stays null; -60 dB is an amplitude of 0.001.
        /// </summary>
        internal static readonly Field GainDb = new(
            "gainDb", FieldKind.Number,
            "Volume of every cue on the bus, in decibels. Use either gain or gainDb.",
            Min: -60, Max: 12, Unit: "dB");

        /// <summary>
        /// An Integer field; MinI and MaxI turn these bounds into 1 and 64.
        /// </summary>
        internal static readonly Field Seats = new(
            "seats", FieldKind.Integer,
            "How many sounds of the bus may play at once from one emitter; the weakest are faded out for a stronger newcomer.",
            Min: 1, Max: 64, Default: 0, Unit: "sounds");

        /// <summary>
        /// A Group with no bounds of its own; its keys follow as dotted names.
        /// </summary>
        internal static readonly Field Duck = new(
            "duck", FieldKind.Group,
            "Lowers other categories while a sound of this bus plays.");

        /// <summary>
        /// For this list Min and Max bound how many entries it has, so at least one category and no
        /// more than there are categories.
        /// </summary>
        internal static readonly Field DuckCategories = new(
            "duck.categories", FieldKind.List,
            "The categories to lower.", Min: 1, Max: AudioCategories.Count,
            Values: AudioCategories.Names, Required: true);

        /// <summary>
        /// The default of 6 dB is an amplitude factor of about 0.5.
        /// </summary>
        internal static readonly Field DuckDb = new(
            "duck.db", FieldKind.Number,
            "How far to lower them.", Min: 0.5, Max: 48, Default: 6f, Unit: "dB");

        /// <summary>
        /// Names(All) returns category, gain, gainDb, seats and duck; both dotted duck keys are
        /// dropped.
        /// </summary>
        internal static readonly Field[] All =
        [
            Category, Gain, GainDb, Seats, Duck, DuckCategories, DuckDb,
        ];
    }

    /// <summary>The cue block and its nested objects.</summary>
    internal static class Cue
    {
        /// <summary>
        /// A Name kind with no bounds; the summary requires it to refer to a defined bus.
        /// </summary>
        internal static readonly Field BusName = new(
            "bus", FieldKind.Name,
            "The bus the cue plays on; it must be defined in \"buses\". The bus decides the category.",
            Required: true);

        /// <summary>
        /// Not required; Min and Max count entries, from 1 up to MaxLayers.
        /// </summary>
        internal static readonly Field Layers = new(
            "layers", FieldKind.List,
            "The layers mixed into the cue. Without it the cue plays the .ogg file of the same name.",
            Min: 1, Max: MaxLayers);

        /// <summary>
        /// A Range: Min and Max bound each end of a [min, max] pair as well as a single value.
        /// </summary>
        internal static readonly Field Gain = new(
            "gain", FieldKind.Range,
            "Volume, linear; a [min, max] pair lets each play pick between them. Use either gain or gainDb.",
            Min: 0, Max: CueSchema.CurveGainMax, Default: 1f);

        /// <summary>
        /// Like the bus gainDb, it has no Default and stays null.
        /// </summary>
        internal static readonly Field GainDb = new(
            "gainDb", FieldKind.Range,
            "Volume in decibels; a [min, max] pair lets each play pick between them.",
            Min: -60, Max: 12, Unit: "dB");

        /// <summary>
        /// Playback factor from 0.1 to 3, with 1 as normal speed.
        /// </summary>
        internal static readonly Field Pitch = new(
            "pitch", FieldKind.Range,
            "Playback speed as a factor; a [min, max] pair lets each play pick between them.",
            Min: 0.1, Max: 3, Default: 1f);

        /// <summary>
        /// The one-layer rule in the summary is not encoded in the Field record.
        /// </summary>
        internal static readonly Field Loop = new(
            "loop", FieldKind.Flag,
            "Repeats seamlessly. A loop has exactly one layer with only clips and gain.",
            Default: false);

        /// <summary>
        /// The 200 threshold agrees with VoicePolicy.Group, which places any non-voice sound with
        /// priority &gt;= 200 in VoiceGroup.Warning.
        /// </summary>
        internal static readonly Field Priority = new(
            "priority", FieldKind.Integer,
            "Higher priority wins when voices run out; 200 and up counts as a warning.",
            Min: 0, Max: 255, Default: 100);

        /// <summary>
        /// Up to 256, the same figure as VoicePolicy.LogicalCapacity.
        /// </summary>
        internal static readonly Field MaxVoices = new(
            "maxVoices", FieldKind.Integer,
            "How many plays of the cue may sound at once.",
            Min: 1, Max: 256, Default: 8);

        /// <summary>
        /// Max is fixed at 256; the "at most maxVoices" rule relates two fields, and a Field record
        /// cannot express that.
        /// </summary>
        internal static readonly Field MaxPerEmitter = new(
            "maxPerEmitter", FieldKind.Integer,
            "How many plays of the cue may sound at once from one emitter; at most maxVoices.",
            Min: 1, Max: 256, Default: 8);

        /// <summary>
        /// Seconds from 0 to 60; the default 0 allows back-to-back plays.
        /// </summary>
        internal static readonly Field MinInterval = new(
            "minInterval", FieldKind.Number,
            "The shortest gap between two plays of the cue.",
            Min: 0, Max: 60, Default: 0f, Unit: "s");

        /// <summary>
        /// A Flag whose Default is the boxed bool true.
        /// </summary>
        internal static readonly Field Environment = new(
            "environment", FieldKind.Flag,
            "Whether room acoustics (occlusion, room tone) apply.", Default: true);

        /// <summary>
        /// The default 0 lies below Min (0.05) and, according to the summary, stands for no cap.
        /// </summary>
        internal static readonly Field MaxSeconds = new(
            "maxSeconds", FieldKind.Number,
            "The longest the cue may last; the mix is cut there and fades out. 0 means no cap.",
            Min: 0.05, Max: 60, Default: 0f, Unit: "s");

        /// <summary>
        /// The summary also describes a { "self", "other" } object, which the Values list cannot
        /// capture.
        /// </summary>
        internal static readonly Field Place = new(
            "place", FieldKind.Choice,
            "Where the sound sits: in the listener's head (2d), at a world point (world) or following an object (follow); auto keeps what the caller supplied. A { \"self\", \"other\" } pair sets the local player's own sounds and everyone else's separately.",
            Default: "auto", Values: PlaceValues);

        /// <summary>
        /// Unlike duck, its keys have no dotted names; they are declared in the Space class.
        /// </summary>
        internal static readonly Field Space = new(
            "space", FieldKind.Group,
            "How the cue is heard in space; see the space settings.");

        /// <summary>
        /// None of these names is dotted, so Names(All) returns all fourteen.
        /// </summary>
        internal static readonly Field[] All =
        [
            BusName, Layers, Gain, GainDb, Pitch, Loop, Priority, MaxVoices,
            MaxPerEmitter, MinInterval, Environment, MaxSeconds, Place, Space,
        ];
    }

    /// <summary>One entry of the layers array.</summary>
    internal static class Layer
    {
        /// <summary>
        /// Required; the clip count runs from 1 to MaxClips (32).
        /// </summary>
        internal static readonly Field Clips = new(
            "clips", FieldKind.List,
            "The .ogg files of the layer; each play picks one.",
            Min: 1, Max: MaxClips, Required: true);

        /// <summary>
        /// 60,000 ms, which is 60 s.
        /// </summary>
        internal static readonly Field OffsetMs = new(
            "offsetMs", FieldKind.Number,
            "Delay before the layer starts.",
            Min: 0, Max: 60_000, Default: 0f, Unit: "ms");

        /// <summary>
        /// A plain Number, unlike the cue's Range gain, so a layer has no per-play gain pair.
        /// </summary>
        internal static readonly Field Gain = new(
            "gain", FieldKind.Number,
            "Layer volume, linear. Use either gain or gainDb.",
            Min: 0, Max: CueSchema.CurveGainMax, Default: 1f);

        internal static readonly Field GainDb = new(
            "gainDb", FieldKind.Number,
            "Layer volume in decibels. Use either gain or gainDb.",
            Min: -60, Max: 12, Unit: "dB");

        /// <summary>
        /// Here Min and Max bound the values in seconds, not the entry count as in clips or layers.
        /// </summary>
        internal static readonly Field Range = new(
            "range", FieldKind.List,
            "[start, end] seconds of the clip to use.", Min: 0, Max: 600, Unit: "s");

        /// <summary>
        /// Up to 10 s, the same cap as fadeOutMs.
        /// </summary>
        internal static readonly Field FadeInMs = new(
            "fadeInMs", FieldKind.Number, "Fade-in length.",
            Min: 0, Max: 10_000, Default: 0f, Unit: "ms");

        internal static readonly Field FadeOutMs = new(
            "fadeOutMs", FieldKind.Number, "Fade-out length.",
            Min: 0, Max: 10_000, Default: 0f, Unit: "ms");

        /// <summary>
        /// A Range like the cue pitch, with the same 0.1 to 3 bounds.
        /// </summary>
        internal static readonly Field Pitch = new(
            "pitch", FieldKind.Range,
            "Layer playback speed as a factor.", Min: 0.1, Max: 3, Default: 1f);

        /// <summary>
        /// A Group whose dotted children are distance.min and distance.max.
        /// </summary>
        internal static readonly Field Distance = new(
            "distance", FieldKind.Group,
            "The listener distances inside which the layer plays, so a far layer can replace the near one.");

        internal static readonly Field DistanceMin = new(
            "distance.min", FieldKind.Number, "Nearest distance.",
            Min: 0, Max: 100_000, Default: 0f, Unit: "m");

        /// <summary>
        /// No Default, so it stays null, which the summary treats as unbounded.
        /// </summary>
        internal static readonly Field DistanceMax = new(
            "distance.max", FieldKind.Number, "Farthest distance; unbounded when omitted.",
            Min: 0, Max: 100_000, Unit: "m");

        /// <summary>
        /// The default 0 lies below Min (50 Hz) and means no filter.
        /// </summary>
        internal static readonly Field LowpassHz = new(
            "lowpassHz", FieldKind.Number,
            "Low-pass cutoff; 0 leaves the layer unfiltered.",
            Min: 50, Max: 20_000, Default: 0f, Unit: "Hz");

        /// <summary>
        /// Names(All) leaves out distance.min and distance.max.
        /// </summary>
        internal static readonly Field[] All =
        [
            Clips, OffsetMs, Gain, GainDb, Range, FadeInMs, FadeOutMs, Pitch,
            Distance, DistanceMin, DistanceMax, LowpassHz,
        ];
    }

    /// <summary>The cue's optional space block — where the sound sits between
    /// hearing it everywhere and only at its point.</summary>
    internal static class Space
    {
        /// <summary>
        /// Min is 0.01 m rather than 0.
        /// </summary>
        internal static readonly Field Near = new(
            "near", FieldKind.Number,
            "Distance up to which the sound is at full volume.",
            Min: 0.01, Max: 10_000, Default: 2f, Unit: "m");

        /// <summary>
        /// The rule "greater than near" relates two fields and is not held by this record.
        /// </summary>
        internal static readonly Field Far = new(
            "far", FieldKind.Number,
            "Distance beyond which the sound is silent (when cull is on); greater than near.",
            Min: 0.01, Max: 10_000, Default: 30f, Unit: "m");

        /// <summary>
        /// Declared as a Choice over CurveShapes; the summary also allows 2 to 32 points with
        /// increasing metres.
        /// </summary>
        internal static readonly Field Curve = new(
            "curve", FieldKind.Choice,
            "Loudness by distance: \"linear\", \"log\", or 2 to 32 [metres, gain] points with increasing metres.",
            Values: CurveShapes, Default: "linear");

        /// <summary>
        /// A 0 to 1 mix between flat and fully positioned sound.
        /// </summary>
        internal static readonly Field Blend = new(
            "blend", FieldKind.Number,
            "0 hears the sound flat (no distance loss, no panning), 1 fully positioned.",
            Min: 0, Max: 1, Default: 1f);

        /// <summary>
        /// In degrees, from 0 to 180.
        /// </summary>
        internal static readonly Field Spread = new(
            "spread", FieldKind.Number,
            "How much the sound widens, which reduces panning.",
            Min: 0, Max: 180, Default: 0f, Unit: "degrees");

        /// <summary>
        /// A factor from 0 to 5, with 0 leaving the pitch unshifted.
        /// </summary>
        internal static readonly Field Doppler = new(
            "doppler", FieldKind.Number,
            "How strongly relative motion shifts the pitch.",
            Min: 0, Max: 5, Default: 0f);

        internal static readonly Field Cull = new(
            "cull", FieldKind.Flag,
            "Beyond far the sound is silent and takes no voice.", Default: true);

        /// <summary>
        /// Space has no dotted keys, so Names returns all seven.
        /// </summary>
        internal static readonly Field[] All = [Near, Far, Curve, Blend, Spread, Doppler, Cull];
    }
}
