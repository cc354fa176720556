namespace ForgeAudio;

/// <summary>Why an operation came back empty. Deliberately not a thrown exception.</summary>
public readonly struct AudioFailure
{
    public AudioError Code { get; }
    public string Detail { get; }

    internal AudioFailure(AudioError code, string detail)
    {
        Code = code;
        Detail = detail;
    }

    /// <summary>
    /// This rendering is also the log key in AudioLog.Report, so distinct details stay distinct.
    /// </summary>
    public override string ToString() => $"{Code}: {Detail}";
}
