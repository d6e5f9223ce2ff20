/*
 * Gives a boss FSM's rest idle state two early exits to its decision state, both through the
 * "BRAIN CUT" event. StruckResting flags a hit. A STARTED BIND event on the boss opens a
 * two-second heal window, unless heal cutting is off or the hero wears one of three excluded
 * crests. Build must run after Bind, because the idle action reads hitCuts.Value without a null
 * check.
 */
using BepInEx.Configuration;
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss;

/// <summary>
/// Two ways out of the rest, living in its idle state: a hit taken while resting cuts it back to the decision,
/// and so does a heal seen shortly before, unless the hero wears one of the crests left out.
/// </summary>
internal static class RestCuts
{
    private const string Cut = "BRAIN CUT";
    private static ConfigEntry<bool> hitCuts;
    private static ConfigEntry<bool> healCuts;

    /// <summary>
    /// How long after a heal begins the rest can still be cut by it.
    /// </summary>
    public const float HealAwareSeconds = 2f;
    private static float healAwareUntil;
    private static bool struck;

    public static void Bind(ConfigFile c)
    {
        hitCuts = c.Bind("5. Brain", "HitEndsRest", true,
            "Any hit cuts Vespa out of her resting, back into her watching, as any other hit does.");
        healCuts = c.Bind("5. Brain", "HealEndsRest", true,
            "Heals from Nak Sak's music box (a key, Architect's Brace, Marrow, or the Most Loyal Conductor's) cut Vespa out too, on seeing the healing close enough; never a crest's own healing.");
    }

    /// A hit was taken while resting.
    public static void StruckResting() => struck = true;

    /// <summary>
    /// Stages both exits in the rest's idle state: each frame the quiet guard passes, a pending hit
    /// (if enabled) or a heal inside its window sends the cut to the decision; otherwise any pending
    /// hit is forgotten. A heal opens a two-second window when it starts.
    /// </summary>
    public static void Build(Kit k, HutongGames.PlayMaker.FsmState decide, HutongGames.PlayMaker.FsmState idle,
        System.Func<bool> quiet)
    {
        // Resets the shared static flags so a flag from an earlier fight cannot cut the new rest.
        struck = false;
        healAwareUntil = 0f;
        EventRegister.GetRegisterGuaranteed(k.Self, "STARTED BIND").ReceivedEvent += () =>
        {
            if (healCuts == null || !healCuts.Value) return;
            if (PlayerData.instance != null)
                switch (PlayerData.instance.CurrentCrestID ?? "")
                {
                    case "Witch":
                    case "Cursed":
                    case "Warrior":
                        return;
                }
            // For example, a heal starting at Time.time 10 can cut a rest until Time.time 12.
            healAwareUntil = Time.time + HealAwareSeconds;
        };
        Silksong.FsmUtil.FsmUtil.AddAction(idle, new Do
        {
            What = "",
            Enter = () => struck = false,
            Update = () =>
            {
                if (quiet()) return;
                // A pending hit is checked before the heal window, and each cut clears its own
                // flag so one event cuts only once.
                if (struck && hitCuts.Value) { struck = false; k.Fsm.SendEvent(Cut); return; }
                if (Time.time < healAwareUntil)
                { healAwareUntil = 0f; k.Fsm.SendEvent(Cut); return; }
                struck = false;
            }
        });
        // Sending the cut event does nothing without this transition from idle to the decision
        // state.
        Silksong.FsmUtil.FsmUtil.AddTransition(idle, Cut, decide.Name);
    }
}
