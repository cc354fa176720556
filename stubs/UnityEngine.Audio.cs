// Stand-in for Unity's audio module (UnityEngine.AudioModule): listeners, sources, clips and the DSP clock.
// Nothing is heard: a clip keeps its samples, and a played source keeps a position that advances with the DSP clock
// (real time) times its pitch; a one-shot stops at its clip's end, a loop wraps.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>The ear of the scene; it sits on a camera.</summary>
    public sealed class AudioListener : Behaviour
    {
    }

    /// <summary>Audio samples, kept in memory: frames of interleaved channels at a frequency.</summary>
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        public delegate void PCMSetPositionCallback(int position);

        private float[] _data = Array.Empty<float>();

        private AudioClip() { }

        /// <summary>Frames.</summary>
        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        /// <summary>Seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);

        /// <summary>A silent clip; a non-streamed one is filled once by <paramref name="pcmreadercallback"/>, if given.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
                                       PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            AudioClip clip = CreateUserSound(name, lengthSamples, channels, frequency, stream);
            if (!stream && pcmreadercallback != null)
            {
                pcmsetpositioncallback?.Invoke(0);
                pcmreadercallback(clip._data);
            }
            return clip;
        }

        public static AudioClip CreateUserSound(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = Construct_Internal();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip._data = new float[(long)lengthSamples * channels];
            return clip;
        }

        private static AudioClip Construct_Internal() => new();

        /// <summary>Unity's icall: copies <paramref name="numsampleframes"/> frames of <paramref name="data"/> into the clip at frame <paramref name="samplesOffset"/>.</summary>
        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int numsampleframes, int samplesOffset)
        {
            if (clip == null || data == null || numsampleframes < 0 || samplesOffset < 0) return false;
            long count = (long)numsampleframes * clip.channels;
            if (data.Length < count || samplesOffset + (long)numsampleframes > clip.samples) return false;
            Array.Copy(data.Items, 0, clip._data, (long)samplesOffset * clip.channels, count);
            return true;
        }

        /// <summary>Fills <paramref name="data"/> with the interleaved samples from frame <paramref name="offsetSamples"/> on, wrapping at the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (this == null || data == null || offsetSamples < 0 || _data.Length == 0) return false;
            long at = (long)offsetSamples * channels % _data.Length;
            for (int i = 0; i < data.Length; i++, at = (at + 1) % _data.Length) data[i] = _data[at];
            return true;
        }
    }

    /// <summary>A voice: plays its clip from a position that advances with the DSP clock times its pitch.</summary>
    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private bool _loop, _playing;
        private float _pitch = 1f, _volume = 1f, _pan;
        private double _position, _anchor;

        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (ReferenceEquals(value, _clip)) return;
                Stop();
                _clip = value;
            }
        }

        public bool loop { get => _loop; set { Advance(); _loop = value; } }

        public float pitch { get => _pitch; set { Advance(); _pitch = Mathf.Clamp(value, -3f, 3f); } }

        public float volume { get => _volume; set => _volume = Mathf.Clamp(value, 0f, 1f); }

        public float panStereo { get => _pan; set => _pan = Mathf.Clamp(value, -1f, 1f); }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        /// <summary>The playing position in seconds; set, it moves the position (clamped to the clip).</summary>
        public float time
        {
            get { Advance(); return (float)_position; }
            set
            {
                Advance();
                _position = _clip == null ? 0 : Math.Clamp(value, 0f, _clip.length);
                _anchor = AudioSettings.dspTime;
            }
        }

        public bool isPlaying { get { Advance(); return _playing; } }

        /// <summary>Starts from the current position; with no clip nothing plays.</summary>
        public void Play()
        {
            Advance();
            if (WasCollected || _clip == null) return;
            _playing = true;
            _anchor = AudioSettings.dspTime;
        }

        /// <summary>Stops and rewinds.</summary>
        public void Stop()
        {
            _playing = false;
            _position = 0;
        }

        /// <summary>Brings the position up to the DSP clock: a loop wraps; a one-shot at its end (or a voice whose source or clip is gone) stops.</summary>
        private void Advance()
        {
            if (!_playing) return;
            if (WasCollected || _clip == null || _clip.length <= 0) { Stop(); return; }
            double now = AudioSettings.dspTime, length = _clip.length;
            double position = _position + (now - _anchor) * _pitch;
            _anchor = now;
            if (position >= length || position < 0)
            {
                if (_loop) position = (position % length + length) % length;
                else { Stop(); return; }
            }
            _position = position;
        }
    }

    /// <summary>The audio output's clock and configuration.</summary>
    public static class AudioSettings
    {
        /// <summary>Seconds of audio output so far: real time, monotonic.</summary>
        public static double dspTime => Time.Clock.Elapsed.TotalSeconds;

        /// <summary>
        /// As Il2CppInterop wraps a game delegate: a class that a System.Action&lt;bool&gt; converts to, combined with + and -.
        /// </summary>
        public sealed class AudioConfigurationChangeHandler
        {
            private readonly Action<bool> _invoke;

            private AudioConfigurationChangeHandler(Action<bool> invoke) => _invoke = invoke;

            public void Invoke(bool deviceWasChanged) => _invoke(deviceWasChanged);

            public static implicit operator AudioConfigurationChangeHandler(Action<bool> invoke) => invoke == null ? null : new(invoke);

            public static AudioConfigurationChangeHandler operator +(AudioConfigurationChangeHandler a, AudioConfigurationChangeHandler b)
                => (Action<bool>)Delegate.Combine(a?._invoke, b?._invoke);

            public static AudioConfigurationChangeHandler operator -(AudioConfigurationChangeHandler a, AudioConfigurationChangeHandler b)
                => (Action<bool>)Delegate.Remove(a?._invoke, b?._invoke);
        }

        /// <summary>Raised when the output device changes (subscribed with +=, as through Il2CppInterop).</summary>
        public static AudioConfigurationChangeHandler OnAudioConfigurationChanged;
    }
}

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>The output device changes: raises AudioSettings.OnAudioConfigurationChanged(true).</summary>
        public static void ChangeDevice() => UnityEngine.AudioSettings.OnAudioConfigurationChanged?.Invoke(true);
    }
}
