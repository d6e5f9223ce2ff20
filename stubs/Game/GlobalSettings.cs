// Stand-in for the game's GlobalSettings: the shared assets its parts reach through it (the
// nail clash effects, sound and shake, the default audio source, the Warrior crest). The host
// fills them in; an unset asset is null.
using UnityEngine;

/// <summary>The game's shared assets, by topic.</summary>
public static class GlobalSettings
{
    /// <summary>The shared hit effects.</summary>
    public static class Effects
    {
        public static GameObject NailClashParryEffect;
        public static GameObject NailClashParryEffectSmall;
        public static AudioEvent NailClashParrySound;
        public static CameraShakeTarget NailClashTinkShake;
    }

    /// <summary>The shared audio assets.</summary>
    public static class Audio
    {
        /// <summary>The source positional one-shots are copied from.</summary>
        public static AudioSource DefaultAudioSourcePrefab;
    }

    /// <summary>The gameplay assets.</summary>
    public static class Gameplay
    {
        public static ToolCrest WarriorCrest;
    }
}
