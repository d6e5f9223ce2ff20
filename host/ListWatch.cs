/*
 * The host's look at her brain's List state, where each of her decisions is made: the events it
 * sends other than the plain roll (PICK NEW), her ultimate's and the Mask Bind test's. The states
 * they lead to may be entered and left in one frame, which Player.WatchHer's once-a-frame look
 * misses (Queen's Verdict without its clip ends at once).
 */
using System;
using System.Linq;
using HutongGames.PlayMaker;

static partial class Player
{
    /// <summary>Prints each event its state takes, but the plain roll.</summary>
    sealed class ListSends : FsmStateAction
    {
        public ListSends() => HandlesOnEvent = true;

        public override void OnEnter() => Finish();

        public override bool Event(FsmEvent fsmEvent)
        {
            if (fsmEvent.Name != "PICK NEW") Console.WriteLine($"host: her List sends {fsmEvent.Name}");
            return false;
        }
    }

    /// <summary>Puts the look on her Control machine's List state, once.</summary>
    static void WatchList(PlayMakerFSM control)
    {
        var list = control.Fsm.GetState("List");
        if (list != null && !list.Actions.OfType<ListSends>().Any()) list.Actions = list.Actions.Append(new ListSends()).ToArray();
    }
}
