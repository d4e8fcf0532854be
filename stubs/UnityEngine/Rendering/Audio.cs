// Stand-in for UnityEngine's AudioSource, AudioClip, AudioRolloffMode, AudioSourceCurveType and
// UnityEngine.Audio's AudioMixerGroup. Nothing is heard: every clip a source plays is kept in its
// Played list and in AudioSource.History, for a reader.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3
    }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored here, and every clip keeps all its samples in memory. In
        /// Unity, passing true makes a streamed clip that gets its data through a callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[System.Math.Max(0, lengthSamples * channels)]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            int n = System.Math.Min(data.Length, _data.Length - start);
            if (n <= 0) return false;
            System.Array.Copy(data, 0, _data, start, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // One clip as it was played: by PlayOneShot (OneShot true) or by Play.
        public readonly struct PlayedClip
        {
            public PlayedClip(AudioSource source, AudioClip clip, float volume, bool oneShot, float time)
            {
                Source = source;
                Clip = clip;
                Volume = volume;
                OneShot = oneShot;
                Time = time;
            }

            public AudioSource Source { get; }
            public AudioClip Clip { get; }
            public float Volume { get; }
            public bool OneShot { get; }
            public float Time { get; }

            public override string ToString() =>
                (Clip != null ? Clip.name : "null") + " x" + Volume.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Every clip played by any source since the list was last cleared (a test clears it).
        public static readonly List<PlayedClip> History = new List<PlayedClip>();

        // A clone starts with its own empty list and is not playing.
        [System.NonSerialized] public readonly List<PlayedClip> Played = new List<PlayedClip>();
        [System.NonSerialized] private bool _playing;
        [System.NonSerialized] private float _startedAt;

        // One custom curve per AudioSourceCurveType, kept as copies.
        private AnimationCurve[] _curves = new AnimationCurve[4];

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Playing from Play until the clip's length (at this pitch) has gone by, unless looping.
        public bool isPlaying
        {
            get
            {
                if (!_playing || clip == null) return false;
                if (loop) return true;
                float speed = Mathf.Abs(pitch);
                return speed > 0f && UnityEngine.Time.time - _startedAt < clip.length / speed;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _startedAt = UnityEngine.Time.time;
            Record(clip, volume, false);
        }

        public void Stop()
        {
            _playing = false;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            Record(clip, volumeScale, true);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) =>
            _curves[(int)type] = curve != null ? new AnimationCurve((Keyframe[])curve.keys.Clone()) : null;

        // An unset curve reads as Unity's default: a linear fall from 1 to 0.
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            AnimationCurve c = _curves[(int)type];
            return c != null ? new AnimationCurve((Keyframe[])c.keys.Clone()) : AnimationCurve.Linear(0f, 1f, 1f, 0f);
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        private void OnDisable() => Stop();

        private void Record(AudioClip played, float vol, bool oneShot)
        {
            var entry = new PlayedClip(this, played, vol, oneShot, UnityEngine.Time.time);
            Played.Add(entry);
            History.Add(entry);
        }
    }
}
