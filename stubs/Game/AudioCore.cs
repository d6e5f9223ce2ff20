// Stand-in for the game's audio managers and cues: AudioManager (the current atmos and music
// cues and their changes, the music snapshot), AtmosCue with its channels, MusicCue, AudioEvent
// (one clip with a pitch and volume range, played pooled) and RandomAudioClipTable.
// Private fields stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>The atmos channels of a cue.</summary>
public enum AtmosChannels { Channel0, Channel1, Channel2, Channel3, Channel4, Channel5, Channel6, Channel7 }

/// <summary>A set of ambient loops, one per channel; alternatives may take its place.</summary>
public partial class AtmosCue : UnityEngine.Object
{
    /// <summary>One channel of the cue.</summary>
    [Serializable]
    public partial class AtmosChannelInfo
    {
        /// <summary>The channel's loop, or null.</summary>
        public AudioClip Clip;
    }

    private AtmosChannelInfo[] channels = new AtmosChannelInfo[8];
    private AtmosCue[] alternatives;

    /// <summary>The cue that plays: this one (alternatives are picked by the game's conditions).</summary>
    public AtmosCue ResolveAlternatives() => this;

    /// <summary>The channel's info, or null when the cue leaves it empty.</summary>
    public AtmosChannelInfo GetChannelInfo(AtmosChannels channel)
    {
        int i = (int)channel;
        return channels != null && i >= 0 && i < channels.Length ? channels[i] : null;
    }

    /// <summary>Sets the channel's info.</summary>
    public void SetChannelInfo(AtmosChannels channel, AtmosChannelInfo info)
    {
        int i = (int)channel;
        if (channels == null || channels.Length < 8) Array.Resize(ref channels, 8);
        if (i >= 0 && i < channels.Length) channels[i] = info;
    }
}

/// <summary>A piece of music.</summary>
public class MusicCue : UnityEngine.Object
{
}

/// <summary>The game's audio manager: which atmos and music cues play.</summary>
public partial class AudioManager : MonoBehaviour
{
    private AudioMixer musicMixer;
    public AtmosCue CurrentAtmosCue { get; private set; }
    public MusicCue CurrentMusicCue { get; private set; }

    /// <summary>Raised with each atmos cue applied (null when cleared).</summary>
    public event Action<AtmosCue> AtmosCueChanged;
    /// <summary>Raised with each music cue applied (null when cleared).</summary>
    public event Action<MusicCue> MusicCueChanged;

    public void ApplyAtmosCue(AtmosCue atmosCue, float transitionTime)
    {
        CurrentAtmosCue = atmosCue;
        AtmosCueChanged?.Invoke(atmosCue);
    }

    public void ApplyMusicCue(MusicCue musicCue, float delayTime, float transitionTime, bool applySnapshot)
    {
        CurrentMusicCue = musicCue;
        MusicCueChanged?.Invoke(musicCue);
    }

    /// <summary>The music mix snapshot last applied.</summary>
    public AudioMixerSnapshot CurrentMusicSnapshot { get; private set; }

    /// <summary>Moves the music mix to the snapshot over transitionTime, after delayTime.</summary>
    public void ApplyMusicSnapshot(AudioMixerSnapshot snapshot, float delayTime, float transitionTime)
    {
        if (snapshot == null) return;
        CurrentMusicSnapshot = snapshot;
        snapshot.TransitionTo(delayTime + transitionTime);
    }

    public void StopAndClearAtmos() => ApplyAtmosCue(null, 0f);

    public void StopAndClearMusic() => ApplyMusicCue(null, 0f, 0f, false);
}

/// <summary>One clip with a pitch range and a volume, played as a pooled positional one-shot.</summary>
[Serializable]
public struct AudioEvent
{
    public AudioClip Clip;
    public float PitchMin;
    public float PitchMax;
    public float Volume;

    /// <summary>A pitch picked in PitchMin..PitchMax (1 when both are unset).</summary>
    public float SelectPitch() => PitchMin == 0f && PitchMax == 0f ? 1f : UnityEngine.Random.Range(PitchMin, PitchMax);

    /// <summary>Plays the clip at that place on a new source; onRecycled
    /// is called when it has finished. Returns the source, or null without a clip.</summary>
    public AudioSource SpawnAndPlayOneShot(Vector3 position, Action onRecycled) => SpawnAndPlayOneShot(null, position, 0f, onRecycled);

    /// <summary>As above, from that source prefab (a plain source when null), after delay seconds.</summary>
    public AudioSource SpawnAndPlayOneShot(AudioSource prefab, Vector3 position, float delay, Action onRecycled)
    {
        if (Clip == null) return null;
        AudioSource like = prefab;
        AudioSource source;
        if (like != null) source = UnityEngine.Object.Instantiate(like, position, Quaternion.identity);
        else
        {
            var go = new GameObject("Audio Event One Shot");
            go.transform.position = position;
            source = go.AddComponent<AudioSource>();
        }
        source.pitch = SelectPitch();
        source.volume = 1f;
        OneShotHost host = source.gameObject.AddComponent<OneShotHost>();
        host.StartCoroutine(host.Run(source, Clip, Volume, delay, onRecycled));
        return source;
    }

    /// <summary>Plays one shot after its delay, then calls back and removes the source's object.</summary>
    sealed class OneShotHost : MonoBehaviour
    {
        public System.Collections.IEnumerator Run(AudioSource source, AudioClip clip, float volume, float delay, Action onRecycled)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            source.PlayOneShot(clip, volume);
            while (source != null && source.isPlaying) yield return null;
            onRecycled?.Invoke();
            Destroy(gameObject);
        }
    }
}

/// <summary>A set of clips (a voice, say) picked at random, with a pitch and volume range.</summary>
public class RandomAudioClipTable : ScriptableObject
{
    public List<AudioClip> clips = new List<AudioClip>();
    public float pitchMin = 1f, pitchMax = 1f;
    public float volumeMin = 1f, volumeMax = 1f;

    private int lastIndex = -1;

    /// <summary>A clip picked at random, or null when there are none; with avoidRepeat and more than
    /// one clip, never the one picked last.</summary>
    public AudioClip SelectClip(bool avoidRepeat)
    {
        if (clips == null || clips.Count == 0) return null;
        int i = UnityEngine.Random.Range(0, clips.Count);
        if (avoidRepeat && clips.Count > 1 && i == lastIndex) i = (i + 1 + UnityEngine.Random.Range(0, clips.Count - 1)) % clips.Count;
        lastIndex = i;
        return clips[i];
    }

    public float SelectPitch() => UnityEngine.Random.Range(pitchMin, pitchMax);

    public float SelectVolume() => UnityEngine.Random.Range(volumeMin, volumeMax);
}
