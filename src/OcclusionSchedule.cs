namespace ForgeAudio;

/// <summary>
/// Which emitters spend this frame's occlusion rays, and how often any one emitter gets them.
///
/// At most <see cref="RaysPerFrame"/> slots are granted per frame, handed out round robin,
/// and a granted slot waits <see cref="Interval"/> before it is due again.
/// </summary>
internal sealed class OcclusionSchedule
{
    internal const int RaysPerFrame = 4;
    internal const double Interval = 0.2;

    private readonly double[] _due = new double[VoicePolicy.Capacity];
    private int _frame = -1;
    private int _cursor; // Round robin, so the first slot does not take every handout
    private int _used;

    /// <summary>Makes the slot due again at once.</summary>
    internal void Reset(int slot) => _due[slot] = 0;

    /// <summary>The slot to measure this frame, or -1 when the frame is spent.</summary>
    internal int Next(int frame, double now, bool[] eligible)
    {
        if (frame != _frame) { _frame = frame; _used = 0; }
        if (_used == RaysPerFrame) return -1;

        for (int scan = 0; scan != _due.Length; scan++)
        {
            int slot = _cursor;
            _cursor = (_cursor + 1) % _due.Length;
            if (!eligible[slot] || now < _due[slot]) continue;
            _due[slot] = now + Interval;
            _used++;
            return slot;
        }
        return -1;
    }
}
