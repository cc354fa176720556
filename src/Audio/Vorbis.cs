/*
 * Decodes a whole Ogg Vorbis clip from memory into interleaved float samples with NVorbis,
 * checking channels, sample rate and length against the OggInfo read beforehand. Decode turns
 * decoder exceptions other than InvalidDataException and cancellation into InvalidDataException.
 * DecodeChecked reads in chunks into a buffer sized to the declared length plus a tolerance, then
 * trims it and rejects non-finite samples. BoundedPackets caps how many packets may be pulled and
 * checks cancellation on each, and Packet wraps each packet it hands out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NVorbis;
using NVorbis.Contracts;
using NVorbis.Ogg;
using IPacketProvider = NVorbis.Contracts.IPacketProvider;

namespace ForgeAudio;

internal static class VorbisDecode
{
    /// <summary>
    /// Allowed mismatch, in frames, between declared and decoded length in either direction.
    /// </summary>
    internal const int ToleranceFrames = 16384;
    private const int ChunkFrames = 16384;
    internal static DecodedAudio Decode(byte[] bytes, OggInfo info, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        try
        {
            return DecodeChecked(bytes, info, cancellation);
        }
        catch (Exception error) when (error is not InvalidDataException and not OperationCanceledException)
        {
            throw new InvalidDataException("Vorbis decoder rejected the stream: " + error.GetType().Name + ": " + error.Message, error);
        }
    }

    private static DecodedAudio DecodeChecked(byte[] bytes, OggInfo info, CancellationToken cancellation)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var container = new ContainerReader(stream, closeOnDispose: false);
        IPacketProvider provider = null;
        // Only the first logical stream the container reports is kept; later ones are accepted by
        // the callback but ignored.
        container.NewStreamCallback = candidate =>
        {
            provider ??= candidate;
            return true;
        };

        if (!container.TryInit() || provider is null)
            throw new InvalidDataException("No Vorbis stream in the Ogg container.");
        // The decoder may pull at most bytes.Length + 16 packets, e.g. 1000 for a 984-byte file.
        using var decoder = new StreamDecoder(new BoundedPackets(provider, bytes.Length + 16, cancellation)) { ClipSamples = true };
        if (decoder.Channels != info.Channels || decoder.SampleRate != info.SampleRate)
            throw new InvalidDataException("Vorbis header disagrees with the Ogg identification page.");

        var channels = info.Channels;
        // Declared frames plus tolerance, e.g. 44100 stereo frames gives (44100 + 16384) * 2 =
        // 120968 floats; checked throws OverflowException past int range, which Decode then wraps.
        var limitSamples = checked((int)((info.Frames + ToleranceFrames) * channels));
        var decoded = new float[limitSamples];
        var decodedTotal = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each read asks for at most one chunk and never more than the room left in the
            // buffer.
            var wanted = Math.Min(ChunkFrames * channels, limitSamples - decodedTotal);
            if (wanted == 0)
            {
                var overflow = new float[channels];
                var extra = decoder.Read(overflow, 0, channels);
                if (extra == 0)
                    break;
                throw new InvalidDataException("Vorbis audio runs more than " + ToleranceFrames + " frames past its declared end.");
            }

            var read = decoder.Read(decoded, decodedTotal, wanted);
            if (read == 0)
                break;
            decodedTotal += read;
        }

        var frames = decodedTotal / channels;
        // Declared 100000 frames with 80000 decoded is a gap of 20000, over 16384, so it throws;
        // zero decoded frames always throws.
        if (frames <= 0 || info.Frames - frames > ToleranceFrames)
            throw new InvalidDataException("Vorbis audio ends " + (info.Frames - frames) + " frames before its declared end.");
        // Trims to the decoded length but never past the declared frames, dropping any tolerance
        // tail.
        Array.Resize(ref decoded, (int)Math.Min(frames, info.Frames) * channels);
        for (var i = 0; i < decoded.Length; i++)
            if (!float.IsFinite(decoded[i]))
                throw new InvalidDataException("Vorbis decoder produced non-finite samples.");
        return new DecodedAudio(decoded, channels, info.SampleRate);
    }

    private sealed class BoundedPackets(IPacketProvider inner, int limit, CancellationToken cancellation) : IPacketProvider
    {
        private int _served;
        public bool CanSeek => false;
        public int StreamSerial => inner.StreamSerial;

        public IPacket GetNextPacket()
        {
            cancellation.ThrowIfCancellationRequested();
            // The count rises before the check, so call number limit + 1 throws.
            if (++_served > limit)
                throw new InvalidDataException("Vorbis stream yields more packets than the file can hold.");
            var packet = inner.GetNextPacket();
            return packet is null ? null : new Packet(packet);
        }

        // Peeking never advances the reader, so it is exempt from the decode budget.
        public IPacket PeekNextPacket()
        {
            var packet = inner.PeekNextPacket();
            return packet is null ? null : new Packet(packet);
        }
        public long SeekTo(long granulePos, int preRoll, GetPacketGranuleCount getPacketGranuleCount) => throw new NotSupportedException("Kit decodes whole clips without seeking.");
        public long GetGranuleCount() => inner.GetGranuleCount();
    }

    private sealed class Packet(IPacket inner) : IPacket
    {
        public bool IsResync => inner.IsResync;
        public bool IsShort => inner.IsShort;
        public long? GranulePosition => inner.GranulePosition;
        /// <summary>
        /// Each wrapped packet reports IsEndOfStream as false whatever the inner packet says.
        /// </summary>
        public bool IsEndOfStream => false;
        public int BitsRead => inner.BitsRead;
        public int BitsRemaining => inner.BitsRemaining;
        public int ContainerOverheadBits => inner.ContainerOverheadBits;
        public ulong TryPeekBits(int count, out int bitsRead) => inner.TryPeekBits(count, out bitsRead);
        public void SkipBits(int count) => inner.SkipBits(count);
        public ulong ReadBits(int count) => inner.ReadBits(count);
        public void Done() => inner.Done();
        public void Reset() => inner.Reset();
    }
}
