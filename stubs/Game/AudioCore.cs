// Stand-in for the game's audio managers and cues: AudioManager (the current atmos and music
// cues and their changes), AtmosCue with its channels, MusicCue.
// Private fields stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using System;
using UnityEngine;

/// <summary>The atmos channels of a cue.</summary>
public enum AtmosChannels { Channel0, Channel1, Channel2, Channel3, Channel4, Channel5, Channel6, Channel7 }

/// <summary>A set of ambient loops, one per channel; alternatives may take its place.</summary>
public partial class AtmosCue : UnityEngine.Object
{
    /// <summary>One channel of the cue.</summary>
    [Serializable]
    public partial class AtmosChannelInfo
    {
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

    public void StopAndClearAtmos() => ApplyAtmosCue(null, 0f);

    public void StopAndClearMusic() => ApplyMusicCue(null, 0f, 0f, false);
}
