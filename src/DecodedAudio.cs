namespace ForgeAudio;

/// <summary>
/// Decoded 32-bit float samples with their channel count and the file's own sample rate.
/// </summary>
internal sealed record DecodedAudio(float[] Samples, int Channels, int SampleRate)
{
    /// <summary>
    /// Integer division drops a trailing partial frame: 7 stereo samples give 3 frames.
    /// </summary>
    internal int Frames => Samples.Length / Channels;
}
