// Stand-in of Unity's audio (AudioClip, AudioSource, AudioSettings, AudioMixerGroup), particle
// system and 3D text (TextMesh, TextAlignment) for running the plug-in here: they keep their state
// (what is playing and until when, by the stand-in's clock; the text and its look); nothing is
// played or drawn.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>A sound: its name, sample count, channels and frequency (no samples are kept).</summary>
    public sealed class AudioClip : Object
    {
        private int _samples;
        private int _channels = 1;
        private int _frequency = 44100;

        private AudioClip()
        {
        }

        public int samples
        {
            get { return _samples; }
        }

        public int channels
        {
            get { return _channels; }
        }

        public int frequency
        {
            get { return _frequency; }
        }

        /// <summary>Seconds: samples over frequency.</summary>
        public float length
        {
            get { return _frequency > 0 ? (float)_samples / _frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0)
            {
                throw new ArgumentException("Length of created clip must be larger than 0");
            }

            if (channels <= 0)
            {
                throw new ArgumentException("Number of channels in created clip must be greater than 0");
            }

            if (frequency <= 0)
            {
                throw new ArgumentException("Frequency in created clip must be greater than 0");
            }

            AudioClip clip = new AudioClip();
            clip.name = name;
            clip._samples = lengthSamples;
            clip._channels = channels;
            clip._frequency = frequency;
            return clip;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    /// <summary>The audio clock: seconds of the stand-in's unscaled game time.</summary>
    public sealed class AudioSettings
    {
        public static double dspTime
        {
            get { return Time.unscaledTime; }
        }
    }

    /// <summary>
    /// A sound source. Play starts the clip at the current dspTime; isPlaying stays true until Stop,
    /// the end of a non-looping clip (at its pitch), the scheduled end time, or the source being
    /// disabled. PlayOneShot sounds count as playing until their clip ends.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        // What is playing is not copied by Instantiate: a copy starts silent.
        [NonSerialized]
        private bool _playing;
        [NonSerialized]
        private double _startTime;
        [NonSerialized]
        private double _scheduledEnd = double.PositiveInfinity;
        [NonSerialized]
        private double _oneShotsEnd = double.NegativeInfinity;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public float spatialBlend { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float dopplerLevel { get; set; } = 1f;

        public bool playOnAwake { get; set; } = true;

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        private bool Audible
        {
            get { return enabled && gameObject != null && gameObject.activeInHierarchy; }
        }

        public bool isPlaying
        {
            get
            {
                if (!Audible)
                {
                    _playing = false;
                    _oneShotsEnd = double.NegativeInfinity;
                    return false;
                }

                double now = AudioSettings.dspTime;
                if (now < _oneShotsEnd)
                {
                    return true;
                }

                if (!_playing)
                {
                    return false;
                }

                if (now >= _scheduledEnd)
                {
                    _playing = false;
                    return false;
                }

                if (!loop && clip != null)
                {
                    double elapsed = (now - _startTime) * Math.Abs(pitch);
                    if (elapsed >= clip.length)
                    {
                        _playing = false;
                        return false;
                    }
                }

                return true;
            }
        }

        public void Play()
        {
            if (clip == null || !Audible)
            {
                return;
            }

            _playing = true;
            _startTime = AudioSettings.dspTime;
            _scheduledEnd = double.PositiveInfinity;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !Audible)
            {
                return;
            }

            double end = AudioSettings.dspTime + clip.length / Math.Max(0.01, Math.Abs(pitch));
            if (end > _oneShotsEnd)
            {
                _oneShotsEnd = end;
            }
        }

        public void Stop()
        {
            _playing = false;
            _oneShotsEnd = double.NegativeInfinity;
            _scheduledEnd = double.PositiveInfinity;
        }

        public void SetScheduledEndTime(double time)
        {
            _scheduledEnd = time;
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            _playing = false;
            _oneShotsEnd = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// A particle system: only whether it is playing. Play and Stop reach child systems when
    /// withChildren is true; a system in an inactive GameObject is not playing.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        [NonSerialized]
        private bool _playing;

        public bool isPlaying
        {
            get { return _playing && gameObject != null && gameObject.activeInHierarchy; }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system._playing = true;
            }
        }

        public void Stop()
        {
            Stop(true);
        }

        public void Stop(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system._playing = false;
            }
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null)
            {
                return new[] { this };
            }

            return gameObject.GetComponentsInChildren<ParticleSystem>(true);
        }
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    /// <summary>
    /// 3D text: its string and look. Like Unity's it needs a MeshRenderer on its GameObject, which it
    /// adds when it wakes if none is there.
    /// </summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public float characterSize { get; set; } = 1f;

        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;

        public TextAlignment alignment { get; set; } = TextAlignment.Left;

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        private void Awake()
        {
            if (gameObject != null && gameObject.GetComponent<MeshRenderer>() == null)
            {
                gameObject.AddComponent<MeshRenderer>();
            }
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A group of an audio mixer: only its name.</summary>
    public class AudioMixerGroup : Object
    {
        /// <summary>
        /// Not part of Unity (its groups come from mixer assets): makes a group with the given name,
        /// for the game stand-in's scene.
        /// </summary>
        public AudioMixerGroup(string name)
        {
            this.name = name;
        }
    }
}
