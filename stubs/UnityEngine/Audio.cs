// Stand-in for UnityEngine's audio: AudioClip (keeps its samples), AudioSource (plays a clip
// and one-shots, its time running with the frame loop at its pitch), AudioListener's pause,
// AudioSettings, AudioLowPassFilter, and UnityEngine.Audio's AudioMixer, AudioMixerGroup and
// AudioMixerSnapshot. No sound is made: a source only keeps its settings and where it is in
// its clip.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    /// <summary>The output settings.</summary>
    public static class AudioSettings
    {
        /// <summary>The mixer's output rate in Hz (the host may set it).</summary>
        public static int outputSampleRate { get; set; } = 48000;
    }

    /// <summary>Sound data: interleaved samples at a frequency.</summary>
    public class AudioClip : Object
    {
        float[] data = new float[0];

        AudioClip() { }

        /// <summary>A silent clip of <paramref name="lengthSamples"/> samples per channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("lengthSamples must be above zero");
            if (channels <= 0) throw new ArgumentException("channels must be above zero");
            if (frequency <= 0) throw new ArgumentException("frequency must be above zero");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Samples per channel.</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; private set; }
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public bool LoadAudioData() => true;

        /// <summary>Copies samples from sample frame <paramref name="offsetSamples"/> on into <paramref name="data"/>, going round past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = Math.Max(0, offsetSamples) * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }

        /// <summary>Writes <paramref name="data"/> from sample frame <paramref name="offsetSamples"/> on, going round past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = Math.Max(0, offsetSamples) * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }

    /// <summary>The listener; its static pause holds every source that does not ignore it.</summary>
    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    /// <summary>A low-pass filter on a source's object: its settings.</summary>
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
        public AnimationCurve customCutoffCurve { get; set; }
    }

    /// <summary>
    /// Plays a clip: Play starts it from its time, each frame moves the time on by the unscaled
    /// frame time times the pitch, and at the clip's end it stops, or starts over when looping.
    /// One-shots play beside it and count towards isPlaying until their length has passed.
    /// The frame loop calls <see cref="TickAll"/>.
    /// </summary>
    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> all = new List<AudioSource>();

        readonly List<float> shots = new List<float>();
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        bool playing, paused, started;
        float at;

        public AudioSource() { all.Add(this); }

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool bypassEffects { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>True while the clip plays (not paused) or a one-shot is still sounding.</summary>
        public bool isPlaying => (playing && !paused) || shots.Count > 0;

        /// <summary>Seconds into the clip.</summary>
        public float time
        {
            get => at;
            set => at = clip != null ? Math.Clamp(value, 0f, clip.length) : 0f;
        }

        public int timeSamples
        {
            get => clip != null ? Math.Min(clip.samples, (int)(at * clip.frequency)) : 0;
            set => time = clip != null ? (float)value / clip.frequency : 0f;
        }

        /// <summary>Starts the clip from the current time (from the start once it has ended).</summary>
        public void Play()
        {
            if (clip == null) return;
            if (at >= clip.length) at = 0f;
            playing = true;
            paused = false;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            shots.Add(clip.length);
        }

        /// <summary>Stops the clip and the one-shots and puts the time back to the start.</summary>
        public void Stop()
        {
            playing = false;
            paused = false;
            at = 0f;
            shots.Clear();
        }

        public void Pause()
        {
            if (playing) paused = true;
        }

        public void UnPause() => paused = false;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            curves[type] = curve;
        }

        /// <summary>
        /// The curve set for the type; unset, a flat curve at the matching setting (spatial blend,
        /// spread in degrees, reverb zone mix), or for the rolloff one falling from 1 to 0 over
        /// the distance range.
        /// </summary>
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            if (curves.TryGetValue(type, out var curve)) return curve;
            switch (type)
            {
                case AudioSourceCurveType.SpatialBlend: return new AnimationCurve(new Keyframe(0f, spatialBlend));
                case AudioSourceCurveType.Spread: return new AnimationCurve(new Keyframe(0f, spread));
                case AudioSourceCurveType.ReverbZoneMix: return new AnimationCurve(new Keyframe(0f, reverbZoneMix));
                default: return AnimationCurve.Linear(0f, 1f, 1f, 0f);
            }
        }

        /// <summary>Moves every live source on by one frame of <paramref name="unscaledDeltaTime"/> seconds (the frame loop calls this).</summary>
        public static void TickAll(float unscaledDeltaTime)
        {
            all.RemoveAll(s => s.destroyed);
            foreach (var s in all.ToArray())
                if (!s.destroyed && s.owner != null) s.Tick(unscaledDeltaTime);
        }

        void Tick(float dt)
        {
            bool on = enabled && gameObject.activeInHierarchy;
            if (!on)
            {
                // A disabled source or one on an inactive object stops, as in the engine.
                if (playing || shots.Count > 0) Stop();
                started = false;
                return;
            }
            if (!started)
            {
                started = true;
                if (playOnAwake && clip != null && !playing) Play();
            }
            if (AudioListener.pause && !ignoreListenerPause) return;
            float step = dt * Math.Abs(pitch);
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                shots[i] -= step;
                if (shots[i] <= 0f) shots.RemoveAt(i);
            }
            if (!playing || paused || clip == null) return;
            at += step;
            float length = clip.length;
            if (at < length) return;
            if (loop && length > 0f) at %= length;
            else { playing = false; at = 0f; }
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer: its groups and snapshots, and the snapshot it is set to.</summary>
    public class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        internal readonly List<AudioMixerSnapshot> snapshots = new List<AudioMixerSnapshot>();

        /// <summary>A mixer (the engine loads them from assets; the host makes them here).</summary>
        public AudioMixer(string name) { this.name = name; }

        public AudioMixerSnapshot current { get; internal set; }

        public AudioMixerSnapshot FindSnapshot(string name) => snapshots.FirstOrDefault(s => s != null && s.name == name);

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => g != null && (string.IsNullOrEmpty(subPath) || g.name.Contains(subPath))).ToArray();
    }

    /// <summary>A group of a mixer, which sources send their sound to.</summary>
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
            mixer?.groups.Add(this);
        }

        public AudioMixer audioMixer { get; }
    }

    /// <summary>A stored mix of a mixer.</summary>
    public class AudioMixerSnapshot : Object
    {
        public AudioMixerSnapshot(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
            mixer?.snapshots.Add(this);
        }

        public AudioMixer audioMixer { get; }

        /// <summary>Sets the mixer to this snapshot (the blend over the time is not modelled).</summary>
        public void TransitionTo(float timeToReach)
        {
            if (audioMixer != null) audioMixer.current = this;
        }
    }
}
