/*
 * Drives Hornet's Roar and Wound States machine from the fight. Ready checks that it is free for a
 * hit, Start sends WOUND START under a sender override, and End sends WOUND END only while the
 * machine is still in Wound Start.
 */
using BepInEx.Configuration;
using BossKit;
using UnityEngine;

namespace Vespa.Boss
{
    /// <summary>
    /// Holding Hornet stitched: the game's own wound machine on her, started and ended from the fight.
    /// </summary>
    internal static class WoundHold
    {
        private const string Machine = "Roar and Wound States";

        private static PlayMakerFSM Of(HeroController hero)
        {
            // Null for a missing hero or machine; then Ready is false, Start returns false and End
            // does nothing.
            return hero == null ? null : FSMUtility.LocateMyFSM(hero.gameObject, Machine);
        }

        /// <summary>
        /// Ready for a hit: the wound machine is idle or in its multi-wound recover.
        /// </summary>
        public static bool Ready(HeroController hero)
        {
            string state = Of(hero)?.ActiveStateName;
            return state == "Idle" || state == "Multi Wound Recover";
        }

        /// <summary>
        /// Sends the game's WOUND START with the given sender as the override. Returns whether
        /// the wound state took.
        /// </summary>
        public static bool Start(HeroController hero, GameObject sender)
        {
            var fsm = Of(hero);
            if (fsm == null) return false;
            // The override is set just for this send and cleared straight after, so it does not
            // stay set for other wound events.
            StaticVariableList.SetValue("Wound Sender Override", sender, 0);
            fsm.SendEvent("WOUND START");
            StaticVariableList.SetValue("Wound Sender Override", null, 0);
            return fsm.ActiveStateName == "Wound Start";
        }

        /// <summary>
        /// End of hold: the game's own end point.
        /// </summary>
        public static void End(HeroController hero)
        {
            var fsm = Of(hero);
            if (fsm != null && fsm.ActiveStateName == "Wound Start") fsm.SendEvent("WOUND END");
        }
    }
}
