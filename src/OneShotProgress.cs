using System;

namespace ForgeAudio;

/// <summary>
/// Tracks whether a one-shot voice is still playing. It completes once its
/// position or its clock-driven phase passes the end, or when it stops playing
/// after its first 100 ms; it is stalled when nothing has advanced for 2 s.
/// </summary>
internal struct OneShotProgress
{
    private double _phase;
    private double _lastDsp;
    private double _lastPosition;
    private double _lastProgress;
    private double _started;

    internal OneShotProgress(double position, double dsp, double now)
    {
        _phase = _lastPosition = position;
        _lastDsp = dsp;
        _lastProgress = _started = now;
    }

    internal OneShotState Update(
        double position, bool playing, double duration, float pitch,
        double dsp, double now)
    {
        // A clock that goes backwards counts as no advance rather than rewinding the phase.
        var advance = Math.Max(0, dsp - _lastDsp);
        _lastDsp = dsp;
        // The phase never falls behind the reported position, and pitch scales clock time: 0.1 s
        // at pitch 2 adds 0.2.
        _phase = Math.Max(position, _phase + advance * pitch);
        // Movement of either the clock or the position resets the stall timer.
        if (advance > 0 || position > _lastPosition)
            _lastProgress = now;
        _lastPosition = position;

        // The clock-driven phase is an estimate, so it needs 0.25 beyond the end. Not playing
        // counts only after 100 ms.
        if (position >= duration || _phase >= duration + 0.25 ||
            (!playing && now - _started >= 0.1))
            return OneShotState.Completed;
        if (now - _lastProgress >= 2)
            return OneShotState.Stalled;
        return OneShotState.Playing;
    }
}
