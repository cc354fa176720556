namespace ForgeAudio;

/// <summary>
/// Publishes a play's end at most once.
/// </summary>
internal sealed class EndGate
{
    internal bool Ended { get; private set; }

    /// <summary>True for the one call that has the announcement to make.</summary>
    internal bool End()
    {
        // Every call after the first returns false, so the end is announced once.
        if (Ended) return false;
        Ended = true;
        return true;
    }
}

/// <summary>
/// How far a backend has got with prewarming its one-shots, and which cue it is on.
/// Loops are not in the plan.
/// </summary>
internal sealed class PrewarmProgress
{
    /// <summary>
    /// How many refused answers one cue may get before the plan gives up.
    /// </summary>
    internal const int MaxRefused = 600;

    private readonly string _identity;
    private readonly string[] _cues;
    private int _next;
    private int _refused;

    internal PrewarmProgress(string identity, string[] cues)
    {
        _identity = identity;
        _cues = cues;
        // An empty plan is finished from the start, so Current never indexes an empty array.
        Done = cues.Length == 0;
    }

    /// <summary>The one-shots of these cues, in the order given.</summary>
    internal static string[] OneShots(IEnumerable<CueDefinition> cues)
    {
        List<string> names = new List<string>();
        // Loops are skipped; the remaining cues keep the order given.
        foreach (CueDefinition cue in cues) if (!cue.Loop) names.Add(cue.Name);
        return names.ToArray();
    }

    /// <summary>True once every one-shot has been handled or the backend has given up on them.</summary>
    internal bool Done { get; private set; }

    /// <summary>The cue still owing the session an answer, or null once the plan is finished.</summary>
    internal string Current => Done ? null : _cues[_next];

    /// <summary>
    /// Records the backend's answer for the current cue. Waiting changes nothing; Refused
    /// counts toward <see cref="MaxRefused"/> and, once that is reached, ends the plan and
    /// returns a message naming the cue; any other answer moves on to the next cue.
    /// </summary>
    internal string Report(PrewarmStep step, string detail = "")
    {
        // Once finished, further answers are ignored.
        if (Done) return null;
        // Waiting neither counts as a refusal nor resets the count.
        if (step == PrewarmStep.Waiting) return null;

        if (step == PrewarmStep.Refused)
        {
            // Pre-increment: refusals 1 through 599 keep waiting, and the 600th ends the plan.
            if (++_refused < MaxRefused) return null;

            // Give up on the rest of the plan and say which cue stopped it.
            Done = true;
            return $"{_identity} sounds could not be prewarmed: {_cues[_next]} was refused {_refused} times ({detail}).";
        }

        // The refusal count is per cue, so one cue's refusals never carry over to the next.
        _refused = 0;
        // Finishing after the last cue keeps Current from reading past the array.
        if (++_next >= _cues.Length) Done = true;
        return null;
    }
}
