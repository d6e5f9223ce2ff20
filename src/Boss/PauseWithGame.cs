/*
 * Pauses and resumes its child audio with the game. It subscribes once to GameManager's pause
 * event on the first enable that finds a manager, and it unsubscribes on destroy. On pause it
 * collects the sources that are playing; on resume it unpauses exactly those.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vespa.Boss;

// Pauses the audio sources under this object while the game is paused, and resumes
// the ones it paused when the game goes on.
internal sealed class PauseWithGame : MonoBehaviour
{
    private bool hooked;
    private readonly List<AudioSource> paused = new();

    private void OnEnable()
    {
        // Without a manager, hooking waits for a later enable. Disabling does not unhook.
        if (hooked || GameManager.UnsafeInstance == null) return;
        GameManager.UnsafeInstance.GamePausedChange += OnPause;
        hooked = true;
    }

    private void OnDestroy()
    {
        if (hooked && GameManager.UnsafeInstance != null)
            GameManager.UnsafeInstance.GamePausedChange -= OnPause;
        hooked = false;
    }

    // Only the sources that were playing are paused, and only those are resumed.
    private void OnPause(bool isPaused)
    {
        // Unity's == reports a destroyed component as null, so a call after destruction does
        // nothing.
        if (this == null) return;
        if (isPaused)
        {
            paused.Clear();
            // The true includes inactive children; the list is rebuilt on each pause.
            foreach (AudioSource audio in GetComponentsInChildren<AudioSource>(true))
                if (audio != null && audio.isPlaying) { audio.Pause(); paused.Add(audio); }
        }
        else
        {
            foreach (AudioSource audio in paused)
                if (audio != null) audio.UnPause();
            paused.Clear();
        }
    }
}
