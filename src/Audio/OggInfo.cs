namespace ForgeAudio;

/// The channel count, sample rate and length of an .ogg file.
internal readonly record struct OggInfo(int Channels, int SampleRate, long Frames)
{
	/// The file's size once decoded to 32-bit float samples.
	internal long DecodedBytes => Frames * Channels * sizeof(float);
}
