using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using static System.StringComparison;

namespace ForgeAudio;

/// <summary>Hostile-asset validation: Ogg page structure, then one Vorbis identification
/// header parse.</summary>
internal static class AssetValidation
{
    // Limits are in encoded bytes and decoded sample bytes.
    internal const int MaxFileBytes = 64 << 20;
    internal const long MaxDecodedBytes = 512L << 20; // per clip

    /// <summary>Upper bound on the retained compressed corpus.</summary>
    internal const long MaxCompressedCache = 256L << 20;

    internal static Result<OggInfo> Ogg(byte[] bytes)
    {
        if (bytes.Length > MaxFileBytes)
            return Result<OggInfo>.Fail(AudioError.AssetLimit, "file exceeds 64 MiB.");
        // The smallest first page is a 27-byte header, a one-entry segment table and the 30-byte
        // Vorbis identification packet: 27 + 1 + 30 = 58. Byte 4 is the stream structure version,
        // which must be 0.
        if (bytes.Length < 58 || bytes[0] != 'O' || bytes[1] != 'g' || bytes[2] != 'g' || bytes[3] != 'S' || bytes[4] != 0 || bytes[26] < 1)
            return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "not an Ogg file (convert it with convert_audio.py).");
        // The first packet starts after the 27-byte header and its segment table, so a one-entry
        // table puts it at 28.
        int first = 27 + bytes[26];
        if (first + 30 > bytes.Length || bytes[first] != 1 || Encoding.ASCII.GetString(bytes, first + 1, 6) != "vorbis")
            return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "Ogg but not Vorbis (Opus is not supported).");
        var channels = bytes[first + 11];
        var rate = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(first + 12));
        // The Vorbis version at first + 7 must be 0, and the framing flag at first + 29 must be
        // set.
        if (channels is < 1 or > 2 || rate is < 8000 or > 192000 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(first + 7)) != 0 || bytes[first + 29] != 1)
            return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "expected mono or stereo Vorbis at 8 to 192 kHz.");
        // Every page must carry the first page's serial number, so a second stream, whether
        // interleaved or chained, is refused.
        var serial = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(14));
        var position = 0;
        uint sequence = 0;
        ulong samples = 0;
        var ended = false;
        while (position < bytes.Length)
        {
            // Sequence numbers must rise by exactly one from 0. Any bytes after the end-of-stream
            // page fail here, because `ended` is already set.
            if (ended || bytes.Length - position < 27 || bytes[position] != 'O' || bytes[position + 1] != 'g' ||
                bytes[position + 2] != 'g' || bytes[position + 3] != 'S' || bytes[position + 4] != 0 ||
                BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(position + 14)) != serial ||
                BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(position + 18)) != sequence++)
                return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "invalid or chained Ogg pages (one Vorbis stream is required).");
            var flags = bytes[position + 5];
            // Flag 2 marks the beginning of the stream. The first page must carry it, alone or
            // with the end flag 4 for a one-page stream, and no later page may.
            if (position == 0 ? flags is not (2 or 6) : (flags & 2) != 0)
                return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "invalid Ogg beginning-of-stream flag.");
            int segments = bytes[position + 26], header = position + 27 + segments;
            if (header > bytes.Length) return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "truncated Ogg segment table.");
            var payload = 0;
            for (var i = 0; i < segments; i++) payload += bytes[position + 27 + i];
            // The first page must hold the whole 30-byte identification packet read above.
            if (payload > bytes.Length - header || position == 0 && payload < 30) return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "truncated Ogg page.");
            var page = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(position + 6));
            // A granule position of all ones means no packet ends on this page, so the page
            // carries no sample count.
            if (page != ulong.MaxValue)
            {
                if (page < samples) return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "non-monotonic Vorbis sample positions.");
                samples = page;
                // The granule position counts frames, and both caps apply. For stereo the decoded
                // cap is 512 MiB / 2 / 4 = 67,108,864 frames, about 1,398 s at 48 kHz. That is
                // well under the one-hour cap of 172,800,000 frames.
                if (samples > (ulong)rate * 3600 || samples > (ulong)(MaxDecodedBytes / channels / sizeof(float)))
                    return Result<OggInfo>.Fail(AudioError.AssetLimit, "longer than one hour or over 512 MiB of decoded audio.");
            }
            ended = (flags & 4) != 0;
            position = header + payload;
        }
        // The last granule position seen is the stream's frame count.
        return ended && samples > 0 ? Result<OggInfo>.Ok(new OggInfo(channels, (int)rate, (long)samples))
            : Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "Ogg stream is truncated (no final page).");
    }
}

/// <summary>Generation-safe claim indexes. Stale handles carry their creation generation,
/// so their entry (if one was later reused) no longer holds that generation and cannot
/// remove or reset the new owner. Pointer buckets return the highest priority, newest claim.</summary>
internal sealed class ClaimBook<T> where T : class
{
    internal sealed class Entry(T owner, int kinds, int priority, long order)
    {
        internal readonly T Owner = owner;
        internal readonly int Kinds = kinds, Priority = priority;
        internal readonly long Order = order;
        internal bool Live;
        internal nint[] Pointers = [];
    }

    private readonly Dictionary<nint, List<Entry>> _byPointer = new();
    private readonly List<Entry> _live = [];
    private long _order;
    internal int Count => _live.Count;

    internal Entry Add(T owner, nint[] pointers, int kinds, int priority)
    {
        // `_order` only grows, so a later claim always has a larger Order and wins ties of equal
        // priority.
        var entry = new Entry(owner, kinds, priority, ++_order){Live = true};
        _live.Add(entry);
        Index(entry, pointers);
        return entry;
    }
    /// <summary>
    /// A removed or cleared entry is not re-indexed, so a stale handle cannot put a dead claim back
    /// into the buckets.
    /// </summary>
    internal void Reset(Entry entry, nint[] pointers) { if (entry.Live) { Unindex(entry); Index(entry, pointers); } }
    internal bool Remove(Entry entry)
    {
        if (!entry.Live) return false;
        entry.Live = false;
        Unindex(entry);
        _live.Remove(entry);
        return true;
    }
    internal void Clear()
    {
        // Entries are marked dead before the lists go, so handles held afterwards fail Remove and
        // Reset.
        foreach (var entry in _live) { entry.Live = false; entry.Pointers = []; }
        _live.Clear(); _byPointer.Clear();
    }
    /// <summary>Owner for a game pointer and one claim kind.</summary>
    internal T Find(nint pointer, int kind)
    {
        if (_live.Count == 0) return null;
        if (pointer == IntPtr.Zero || !_byPointer.TryGetValue(pointer, out var entries)) return null;
        // Entries are stored first by priority then by time.
        for (var i = 0; i < entries.Count; i++) if ((entries[i].Kinds & kind) != 0) return entries[i].Owner;
        return null;
    }

    private void Index(Entry entry, nint[] pointers)
    {
        // The array passed in is kept as the entry's pointer list and is read again by Unindex.
        entry.Pointers = pointers;
        foreach (var pointer in pointers)
        {
            if (pointer == IntPtr.Zero) continue;
            if (!_byPointer.TryGetValue(pointer, out var entries)) _byPointer[pointer] = entries = [];
            // A pointer listed twice in one claim is indexed once.
            if (entries.Contains(entry)) continue;
            // Priority order, with ties going to the newest claim.
            var index = 0;
            // Buckets stay sorted by descending priority, then descending Order. The new entry
            // goes before the first entry that is neither higher in priority nor newer at equal
            // priority.
            for (; index < entries.Count && (entries[index].Priority > entry.Priority ||
                entries[index].Priority == entry.Priority && entries[index].Order > entry.Order); index++) ;
            entries.Insert(index, entry);
        }
    }
    private void Unindex(Entry entry)
    {
        foreach (var pointer in entry.Pointers)
            if (_byPointer.TryGetValue(pointer, out var entries)) { entries.Remove(entry); if (entries.Count == 0) _byPointer.Remove(pointer); }
        entry.Pointers = [];
    }
}

/// <summary>A fully rendered cue: interleaved samples, exactly as one will be played.</summary>
internal sealed record MixedAudio(float[] Samples, int Channels, int SampleRate)
{
    internal int Frames => Samples.Length / Channels;
    internal double Seconds => (double)Frames / SampleRate;
}

/// <summary>One stretch of distances over which a cue's mix does not change, with the mask
/// of layers that sound there. A layer sounds in [DistanceMin, DistanceMax), so a distance
/// exactly on a boundary belongs to the farther range.</summary>
internal readonly record struct MixProfile(float Min, float Max, int Mask)
{
    internal bool Silent => Mask == 0;
}

/// <summary>Offline rendering of a cue: each layer's clip pitched and gained to the cue,
/// placed at its offset and summed, with the sum clamped to [-1, 1].</summary>
internal static class CueMix
{
    internal const double MaxMixSeconds = 60; // absolute safety bound on rendered length

    /// <summary>The cue's mix, cut at every distance where its layers' ranges start or end.</summary>
    internal static MixProfile[] Profiles(CueDefinition cue)
    {
        // Zero is always a cut, so the first profile starts at 0 even when no layer does. An
        // unbounded DistanceMax adds no cut.
        var boundaries = new SortedSet<float> { 0 };
        foreach (var layer in cue.Layers)
        {
            if (layer.DistanceMin > 0) boundaries.Add(layer.DistanceMin);
            if (float.IsFinite(layer.DistanceMax)) boundaries.Add(layer.DistanceMax);
        }
        var cuts = boundaries.ToArray();
        var profiles = new List<MixProfile>();
        for (var i = 0; i < cuts.Length; i++)
        {
            var mask = 0;
            for (var l = 0; l < cue.Layers.Length; l++)
                if (cue.Layers[l].DistanceMin <= cuts[i] && cuts[i] < cue.Layers[l].DistanceMax) mask |= 1 << l;
            var end = i + 1 < cuts.Length ? cuts[i + 1] : float.PositiveInfinity;
            // Neighbouring stretches with the same mask merge. For example, layers A in [0, 10)
            // and B in [5, ∞) give profiles [0, 5) with mask 1, [5, 10) with mask 3 and [10, ∞)
            // with mask 2.
            if (profiles.Count > 0 && profiles[^1].Mask == mask) profiles[^1] = profiles[^1] with { Max = end };
            else profiles.Add(new MixProfile(cuts[i], end, mask));
        }
        return [.. profiles];
    }

    /// <summary>The mix in force at a distance. The last profile extends to infinity, so this
    /// always answers; a distance before the first profile answers with it.</summary>
    internal static int ProfileAt(MixProfile[] profiles, float distance)
    {
        for (var i = 0; i < profiles.Length; i++)
            if (distance < profiles[i].Max) return i;
        return profiles.Length - 1;
    }

    /// <summary>
    /// Layers with fewer clips wrap round by `variant % Clips.Length` in Render.
    /// </summary>
    internal static int Variants(CueDefinition cue) => cue.Layers.Max(layer => layer.Clips.Length);

    /// <summary>Pitch of one layer of one variant: its fixed pitch, or a stable value between
    /// its bounds (no randomness).</summary>
    internal static float LayerPitch(CueDefinition cue, LayerDefinition layer, int variant, int layerIndex) =>
        layer.PitchMin == layer.PitchMax ? layer.PitchMin :
        layer.PitchMin + (layer.PitchMax - layer.PitchMin) * Unit(cue.Name, variant, layerIndex);

    /// <summary>Deterministic value in [0,1): FNV-1a 32, then xorshift-multiply finalisation.
    /// The seed is the cue name, the variant and the layer, so the same cue always has the
    /// same variations.</summary>
    private static float Unit(string name, int variant, int layer)
    {
        uint hash = 2166136261;
        for (var i = 0; i < name.Length; i++) hash = (hash ^ name[i]) * 16777619;
        hash = (hash ^ (uint)variant) * 16777619;
        hash = (hash ^ (uint)layer) * 16777619;
        hash ^= hash >> 15; hash *= 2246822519; hash ^= hash >> 13;
        // The low 24 bits over 2^24 fit a float's mantissa exactly, so the result stays below 1.
        return (hash & 0xFFFFFF) / (float)0x1000000;
    }

    /// <summary>Renders variant `variant` of a cue: layers placed at their offsets, summed,
    /// faded at the cue's length limit and clamped. `profile` is the mix to render (see
    /// Profiles); null means nothing in it sounds.</summary>
    internal static MixedAudio Render(CueDefinition cue, MixProfile profile, int variant, Func<string, DecodedAudio> source)
    {
        if (profile.Silent) return null;
        // The whole mix runs at the rate of the first layer's first clip; RenderLayer resamples
        // the other clips to it.
        var rate = source(cue.Layers[0].Clips[0]).SampleRate;
        // The mix is stereo if any clip of the cue is, even a clip in a layer this profile leaves
        // out.
        var channels = cue.Clips.Any(file => source(file).Channels > 1) ? 2 : 1;
        var layers = new List<(int Offset, float[] Samples)>();
        long length = 0;
        // The tail decision needs the length the mix would reach past the limit, which each
        // layer reports without rendering past it.
        var limit = cue.MaxSeconds > 0 ? (long)Math.Round(cue.MaxSeconds * rate) : (long)(MaxMixSeconds * rate) + 1;
        var exceeded = false;
        for (var i = 0; i < cue.Layers.Length; i++)
        {
            if ((profile.Mask & 1 << i) == 0) continue;
            var layer = cue.Layers[i];
            var offset = (int)Math.Round(layer.OffsetMs * rate / 1000d);
            var samples = RenderLayer(cue, layer, i, variant, source(layer.Clips[variant % layer.Clips.Length]),
                rate, channels, Math.Max(0, limit - offset), out var full);
            layers.Add((offset, samples));
            length = Math.Max(length, offset + full);
            exceeded |= offset + full > limit;
        }
        if (cue.MaxSeconds > 0) length = Math.Min(length, limit);
        if (length <= 0 || length > MaxMixSeconds * rate)
            throw new InvalidDataException($"the mix is empty or longer than {MaxMixSeconds} seconds.");
        var mix = new float[length * channels];
        foreach (var (offset, samples) in layers)
        {
            // A layer starting at or after the end of the mix gives a count of zero or less and
            // adds nothing.
            var count = (int)Math.Min(samples.Length, (length - offset) * channels);
            for (var i = 0; i < count; i++) mix[offset * channels + i] += samples[i];
        }
        // The cue asked for something shorter and the mix still sounds at its limit: fade it
        // to zero over the last stretch, reaching zero exactly on the last frame.
        if (cue.MaxSeconds > 0 && exceeded)
        {
            // At 48 kHz, a 0.5 s cap gives a 0.06 s fade of 2,880 frames. A 2 s cap gives 0.24 s,
            // clamped to 0.15 s, which is 7,200 frames.
            var fade = (int)Math.Min(length / 2,
                Math.Round(Math.Clamp(cue.MaxSeconds * CapFadeRatio, CapFadeMin, CapFadeMax) * rate));
            for (var i = 0; i < fade; i++)
            {
                var envelope = (float)(fade - 1 - i) / Math.Max(1, fade - 1);
                for (var c = 0; c < channels; c++) mix[(length - fade + i) * channels + c] *= envelope;
            }
        }
        // Overlapping layers may exceed unity: clip by design rather than refusing.
        for (var i = 0; i < mix.Length; i++) mix[i] = Math.Clamp(mix[i], -1, 1);
        return new MixedAudio(mix, channels, rate);
    }

    /// <summary>Length of the tail fade of a capped cue: a share of its limit, bounded in seconds.</summary>
    internal const float CapFadeRatio = 0.12f, CapFadeMin = 0.04f, CapFadeMax = 0.15f;

    /// <summary>One layer at the mix rate: its range resampled by linear interpolation by its
    /// pitch, two cascaded one-pole low-passes (cutoff `LowpassHz`, 0 = off), then its gain
    /// and fades applied over its full length, so fades never depend on where the mix
    /// happened to end. `full` is the uncut length the layer itself needs.</summary>
    private static float[] RenderLayer(CueDefinition cue, LayerDefinition layer, int index, int variant,
        DecodedAudio clip, int rate, int channels, long room, out long full)
    {
        var clipFrames = clip.Frames;
        // An empty range, or one starting past the clip, is refused.
        var first = Math.Min(clipFrames, (int)Math.Round(layer.RangeStart * clip.SampleRate));
        var end = layer.RangeEnd < 0 ? clipFrames : Math.Min(clipFrames, (int)Math.Round(layer.RangeEnd * clip.SampleRate));
        if (first >= end) throw new InvalidDataException(
            $"layer range is outside the clip ({((double)clipFrames / clip.SampleRate).ToString("F3", CultureInfo.InvariantCulture)} s long).");
        // At rate R each output frame advances pitch * clipRate / R source frames.
        var step = (double)clip.SampleRate / rate * LayerPitch(cue, layer, variant, index);
        // The last output frame reads position first + (length - 1) × step, which never passes end
        // - 1. A 100-frame range at step 2 gives floor(99 / 2) + 1 = 50 frames, and the last one
        // reads frame 98.
        var length = (long)Math.Floor((end - first - 1) / step) + 1;
        full = length;
        var frames = (int)Math.Min(length, room);
        // Frames past `room` are cut by the mix anyway, so only `frames` are rendered.
        var samples = new float[frames * channels];
        for (var frame = 0; frame < frames; frame++)
        {
            var wanted = first + frame * step;
            var whole = (int)wanted;
            var t = (float)(wanted - whole);
            var next = Math.Min(whole + 1, end - 1); // the last frame is not followed by another
            for (var c = 0; c < channels; c++)
            {
                // A mono clip feeds every output channel. A stereo clip always meets a stereo mix,
                // since any stereo clip makes the mix stereo.
                var source = clip.Channels == 1 ? 0 : c;
                var a = clip.Samples[whole * clip.Channels + source];
                var b = clip.Samples[next * clip.Channels + source];
                samples[frame * channels + c] = a + (b - a) * t;
            }
        }
        if (layer.LowpassHz > 0)
        {
            // Each stage computes y = x(1 - p) + y·p, with p = exp(-2π·fc / rate). State starts at
            // zero, so the filtered onset rises from silence.
            var pole = (float)Math.Exp(-2 * Math.PI * layer.LowpassHz / rate);
            for (var c = 0; c < channels; c++)
            {
                // Two one-pole stages per channel; the second runs on the first's output.
                var firstStage = 0f; var second = 0f;
                for (var i = 0; i < frames; i++)
                {
                    firstStage = samples[i * channels + c] * (1 - pole) + firstStage * pole;
                    second = firstStage * (1 - pole) + second * pole;
                    samples[i * channels + c] = second;
                }
            }
        }
        // Both fades are measured on the uncut length, so a layer cut short by `room` keeps the
        // fade shape of its full run.
        var fadeIn = (int)Math.Min(length, (long)Math.Round(layer.FadeInMs * rate / 1000d));
        var fadeOut = (int)Math.Min(length, (long)Math.Round(layer.FadeOutMs * rate / 1000d));
        for (var frame = 0; frame < frames; frame++)
        {
            var gain = layer.Gain;
            if (frame < fadeIn) gain *= (float)frame / Math.Max(1, fadeIn);
            var fromEnd = length - 1 - frame;
            // Under a fade-out the layer's last frame (fromEnd 0) is silent, as frame 0 is under a
            // fade-in. Where the fades overlap, their gains multiply.
            if (fromEnd < fadeOut) gain *= (float)fromEnd / Math.Max(1, fadeOut);
            if (gain != 1) for (var c = 0; c < channels; c++) samples[frame * channels + c] *= gain;
        }
        return samples;
    }

    /// <summary>Admits a decoded cost only while the retained mixes stay under the cap. A
    /// mix counts as its float samples twice over, for the one same-length copy made from it.</summary>
    internal static bool Fits(long used, MixedAudio mix, long limit) => used + 2L * mix.Samples.Length * sizeof(float) <= limit;

    internal static float Loudness(CueDefinition cue, float busGain, float distance) =>
        cue.Gain * busGain * cue.Space.Attenuation(distance);
}
