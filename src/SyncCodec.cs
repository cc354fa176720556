namespace ForgeAudio;

/// <summary>
/// A fallible operation's outcome. Failure is returned rather than thrown, and call sites
/// must treat it as the common case.
/// </summary>
internal readonly struct Result<T>
{
    private readonly T _value;
    private readonly bool _ok;
    private readonly AudioFailure _error;

    public bool Success => _ok;

    /// <summary>
    /// A default Result has neither success nor a code, so it reports NotReady instead of an empty
    /// failure.
    /// </summary>
    public AudioFailure Error => Success || _error.Code != default(AudioError) ? _error : new AudioFailure(AudioError.NotReady, "Uninitialized result.");

    /// <summary>
    /// Throws if the operation failed. Check <see cref="Success"/> first.
    /// </summary>
    public T Value => Success ? _value : throw new InvalidOperationException(Error.ToString());

    private Result(T value)
    {
        _value = value;
        _ok = true;
        // A success carries the default failure, and Error still returns it.
        _error = default;
    }

    private Result(AudioFailure error)
    {
        _value = default;
        _ok = false;
        _error = error;
    }

    internal static Result<T> Ok(T value) => new(value);

    internal static Result<T> Fail(AudioError code, string detail) => new(new AudioFailure(code, detail));

    internal static Result<T> Fail(AudioFailure failure) => new(failure);
}

/// <summary>
/// Routes audio failures to a replaceable sink.
/// </summary>
internal static class AudioLog
{
    /// <summary>
    /// Where reports go. Defaults to standard error; the key lets a sink collapse repeats.
    /// </summary>
    internal static Action<string, AudioFailure> Sink = static (_, error) =>
        Console.Error.WriteLine("ForgeAudio " + error);

    /// <summary>
    /// Sink is a replaceable static field; every overload ends up calling whatever it holds now.
    /// </summary>
    internal static void Report(string key, AudioFailure error) => Sink(key, error);

    /// <summary>
    /// The caller's key lets a sink treat differently worded reports as one repeat.
    /// </summary>
    internal static void Report(string key, AudioError code, string detail) => Report(key, new AudioFailure(code, detail));

    /// <summary>Keyed by the failure's own rendering, so distinct details are never collapsed.</summary>
    internal static void Report(AudioFailure error) => Sink(error.ToString(), error);

    internal static void Report(AudioError code, string detail) => Report(new AudioFailure(code, detail));
}

/// <summary>Where a synchronized play is heard. The wire form is the raw byte.</summary>
public enum SyncPlace : byte { Local = 0, World = 1 }

/// <summary>
/// What a decoded network message asks this client to play.
/// <see cref="Dimension"/> is -1 whenever <see cref="Place"/> is Local.
/// </summary>
internal readonly record struct SyncRequest(
    ulong Library,
    ulong Cue,
    SyncPlace Place,
    float X,
    float Y,
    float Z,
    float Gain,
    float CueGain,
    float Pitch,
    float StartSeconds,
    int Dimension,
    int Variant);

/// <summary>
/// The wire encoding for a sound played in game for other members, and its validation.
/// </summary>
internal static class SyncCodec
{
    /// <summary>The highest variant the wire carries.</summary>
    internal const int MaxVariant = 254;

    /// <summary>
    /// Packs a play for the wire. A Local play carries no dimension, and the variant is
    /// clamped into range.
    /// </summary>
    internal static SyncedPlay Encode(
        ulong library,
        ulong cue,
        SyncPlace place,
        float x,
        float y,
        float z,
        float gain,
        float cueGain,
        float pitch,
        float startSeconds,
        int dimension,
        int variant) => new()
            {
                Library = library,
                Cue = cue,
                Place = (byte)place,
                X = x,
                Y = y,
                Z = z,
                Gain = gain,
                CueGain = cueGain,
                Pitch = pitch,
                StartSeconds = startSeconds,
                Dimension = place == SyncPlace.Local ? -1 : dimension,
                Variant = (byte)Math.Clamp(variant, 0, MaxVariant),
            };

    /// <summary>
    /// Validates a message off the wire. Each field has a sane range, and a bad message is
    /// refused rather than clamped.
    /// </summary>
    internal static bool TryDecode(in SyncedPlay message, out SyncRequest request, out string reason)
    {
        // Both outs must be set on every path; a refused message leaves request at default.
        request = default;
        reason = "";

        // A byte that is not a known place is refused.
        if (message.Place > (byte)SyncPlace.World)
        {
            reason = "unknown placement " + message.Place;
            return false;
        }
        // The cast happens only after the range check, so place is always a named value.
        var place = (SyncPlace)message.Place;

        // Both hashes are required, because neither alone names a cue.
        if (message.Library == 0 || message.Cue == 0)
        {
            reason = "no library or cue";
            return false;
        }

        // In refuses NaN and infinities as well as values out of range.
        if (!In(message.Gain, 0f, 4f) || !In(message.CueGain, 0f, 4f)
            || !In(message.Pitch, 0.1f, 3f) || !In(message.StartSeconds, 0f, 3600f))
        {
            reason = "gain, cue volume, pitch or start out of range";
            return false;
        }

        // A Local play is checked for neither position nor dimension; the dimension is replaced
        // with -1 below.
        if (place == SyncPlace.World)
        {
            if (!float.IsFinite(message.X) || !float.IsFinite(message.Y) || !float.IsFinite(message.Z)
                || message.Dimension < 0)
            {
                reason = "a world sound needs a finite position and a dimension";
                return false;
            }
        }

        // Encode clamps to MaxVariant, so 255 arrives only from a sender that skipped Encode.
        if (message.Variant > MaxVariant)
        {
            reason = "variant out of range";
            return false;
        }

        // Built only after every check passes, so a partly valid message never leaks out.
        request = new SyncRequest(
            message.Library,
            message.Cue,
            place,
            message.X,
            message.Y,
            message.Z,
            message.Gain,
            message.CueGain,
            message.Pitch,
            message.StartSeconds,
            // A Local play carries no dimension.
            place == SyncPlace.Local ? -1 : message.Dimension,
            message.Variant);
        return true;
    }

    /// <summary>
    /// Both ends are inclusive: a gain of exactly 4 and a pitch of exactly 0.1 are accepted.
    /// </summary>
    private static bool In(float value, float min, float max) => float.IsFinite(value) && value >= min && value <= max;
}
