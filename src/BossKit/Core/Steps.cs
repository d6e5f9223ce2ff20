/*
 * Ready-made PlayMaker steps. After waits: it reads its seconds as the state is entered (a
 * delegate, so the wait follows settings and the fight as they stand then), and once they have
 * passed in game time it finishes and sends FINISHED, whatever the state's other actions still do.
 */
using System;
using HutongGames.PlayMaker;
using UnityEngine;

namespace BossKit.Core;

static class Steps
{
    /// <summary>Sends FINISHED once <paramref name="seconds"/>, read on entering, have passed.</summary>
    public static FsmStateAction After(Func<float> seconds) => new Wait { Seconds = seconds };

    sealed class Wait : FsmStateAction
    {
        public Func<float> Seconds;
        float left;

        public override void OnEnter()
        {
            left = Seconds != null ? Seconds() : 0f;
            // A wait of nothing ends on entry, the frame the state starts.
            if (left <= 0f) Done();
        }

        public override void OnUpdate()
        {
            left -= Time.deltaTime;
            if (left <= 0f) Done();
        }

        void Done()
        {
            Finish();
            Fsm.Event(FsmEvent.Finished);
        }
    }
}
