/*
 * Sends the DAMAGE event to the hero's Vignette Darkness Control FSM, and does nothing when the
 * hero, that child or that FSM is absent.
 */
using BossKit.World;
using UnityEngine;

namespace Vespa.Boss.Moves
{
    // The hit Hornet takes: the DAMAGE event sent to her vignette's darkness FSM.
    internal static class Vignette
    {
        internal static void HitEffects(Kit k)
        {
            HeroController hc = HeroController.instance;
            if (hc == null) return;
            Transform vg = hc.transform.Find("Vignette");
            PlayMakerFSM fsm = null;
            if (vg != null)
            {
                // With several FSMs of that name, the last in GetComponents order receives the
                // event.
                foreach (var f in vg.GetComponents<PlayMakerFSM>())
                    if (f.FsmName == "Darkness Control") fsm = f;
            }
            if (fsm != null) fsm.SendEvent("DAMAGE");
        }
    }
}
