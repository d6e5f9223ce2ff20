/*
 * Two PlayMaker actions hold a boss state until an animation or a landing completes, ending with
 * Finish and a FINISHED event. PlayClip starts a clip on the rig, optionally from a frame, and
 * ends after fixed seconds or when the clip stops; UntilLanded polls Grounded between a minimum
 * time and a failsafe.
 */
using System;
using HutongGames.PlayMaker;
using UnityEngine;

namespace Vespa.Boss;

internal sealed class PlayClip : FsmStateAction
{
    public Kit K { get; set; }

    /// <summary>The clip name.</summary>
    public Func<string> Clip { get; set; }

    /// <summary>The length in seconds - null waits out the clip.</summary>
    public Func<float> Seconds { get; set; }

    /// <summary>Starts the clip at this frame instead.</summary>
    public int From = 0;

    /// <summary>Live-read starting frame - overrides From when present.</summary>
    public Func<int> FromNow { get; set; }

    public override void Reset()
    {
        K = null;
        Clip = null;
        Seconds = null;
        From = 0;
        FromNow = null;
    }

    public override void OnEnter()
    {
        // Finishes at once with no event sent.
        if (K == null || Clip == null)
        {
            Finish();
            return;
        }
        // Clip, Seconds and FromNow are read only on entry.
        playing = Clip.Invoke();
        t = 0f;
        until = Seconds?.Invoke() ?? -1f;
        var from = FromNow?.Invoke() ?? From;
        if (from > 0) K.PlayFrom(playing, from);
        else K.Play(playing);
    }

    public override void OnUpdate()
    {
        t += Time.deltaTime;
        if (until >= 0f)
        {
            if (t >= until) Done();
            return;
        }
        var a = K?.Anim;
        // Without Seconds, ends when the clip is missing, changed or stopped.
        if (a == null || a.CurrentClip == null || a.CurrentClip.name != playing || !a.Playing)
            Done();
    }

    private string playing = "";
    private float t, until;

    private void Done()
    {
        Finish();
        Fsm.Event(FsmEvent.Finished);
    }
}

/// <summary>Waits for the ground - past a minimum time, with a failsafe.</summary>
internal sealed class UntilLanded : FsmStateAction
{
    public Kit K { get; set; }
    public float Failsafe = 3f;
    public float MinSeconds = 0.05f;
    private float t;

    public override void Reset()
    {
        K = null;
        Failsafe = 3f;
        MinSeconds = 0.05f;
    }

    public override void OnEnter() => t = 0f;

    public override void OnUpdate()
    {
        t += Time.deltaTime;
        if (K == null)
        {
            Finish();
            return;
        }
        // && binds first: grounded after MinSeconds, else Failsafe seconds, 3 by default.
        if (t >= MinSeconds && K.Grounded || t >= Failsafe)
        {
            Finish();
            Fsm.Event(FsmEvent.Finished);
        }
    }
}
