namespace ForgeAudio;

/// <summary>A game sound: its playing IDs. The game fires a whole event as one play, however many actions it names.</summary>
public sealed class GameSoundHandle
{
    private readonly uint[] _ids;
    private bool _stopped;

    internal GameSoundHandle(uint[] ids) => _ids = ids;

    /// <summary>Whether any of it still plays.</summary>
    public bool IsPlaying
    {
        get
        {
            if (_stopped)
            {
                return false;
            }

            foreach (uint id in _ids)
            {
                // An ID whose event ID reads 0 no longer plays. One live ID makes the whole handle
                // count as playing.
                if (AkSoundEngine.GetEventIDFromPlayingID(id) != 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Stops all of it, at each event's own fade-out.</summary>
    public void Stop()
    {
        if (_stopped)
        {
            return;
        }

        // Set before stopping, so IsPlaying is false at once while the fade runs and a second Stop
        // does nothing.
        _stopped = true;

        foreach (uint id in _ids)
        {
            AkSoundEngine.StopPlayingID(id);
        }
    }
}
