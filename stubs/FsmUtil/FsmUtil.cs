// Stand-in for the FsmUtil library (Silksong.FsmUtil): extension methods that edit a PlayMaker
// machine from code - add states, add or insert actions, add or re-aim transitions. Each edit
// changes the live machine (see stubs/PlayMaker) at once.
using System.Linq;
using HutongGames.PlayMaker;

namespace Silksong.FsmUtil
{
    public static class FsmUtil
    {
        /// <summary>A new, empty state of that name, added to the component's machine.</summary>
        public static FsmState AddState(this PlayMakerFSM fsm, string stateName) => fsm.Fsm.AddState(stateName);

        /// <summary>A new, empty state of that name, added to the machine.</summary>
        public static FsmState AddState(this Fsm fsm, string stateName)
        {
            var state = new FsmState(fsm) { Name = stateName };
            fsm.States = fsm.States.Append(state).ToArray();
            return state;
        }

        /// <summary>Puts the action last in the state.</summary>
        public static void AddAction(this FsmState state, FsmStateAction action) =>
            state.InsertAction(action, state.Actions.Length);

        /// <summary>Puts the action at that place in the state (clamped to the ends).</summary>
        public static void InsertAction(this FsmState state, FsmStateAction action, int index)
        {
            var list = state.Actions.ToList();
            list.Insert(System.Math.Clamp(index, 0, list.Count), action);
            state.Actions = list.ToArray();
            if (state.Fsm != null) action.Init(state);
        }

        /// <summary>Adds a transition on the event (made if new) to the named state.</summary>
        public static FsmEvent AddTransition(this FsmState state, string eventName, string toState)
        {
            var ev = FsmEvent.GetFsmEvent(eventName);
            state.Transitions = state.Transitions.Append(new FsmTransition
            {
                FsmEvent = ev,
                ToState = toState,
                ToFsmState = state.Fsm?.GetState(toState),
            }).ToArray();
            if (state.Fsm != null && !state.Fsm.Events.Any(e => e != null && e.Name == ev.Name))
                state.Fsm.Events = state.Fsm.Events.Append(ev).ToArray();
            return ev;
        }

        /// <summary>Re-aims the state's transition on the event at the named state; false if it has none.</summary>
        public static bool ChangeTransition(this FsmState state, string eventName, string toState)
        {
            var t = state.Transitions.FirstOrDefault(x => x != null && x.EventName == eventName);
            if (t == null) return false;
            t.ToState = toState;
            t.ToFsmState = state.Fsm?.GetState(toState);
            return true;
        }

        /// <summary>Re-aims the named state's transition on the event; false if either is missing.</summary>
        public static bool ChangeTransition(this PlayMakerFSM fsm, string stateName, string eventName, string toState)
        {
            var state = fsm.Fsm.GetState(stateName);
            return state != null && state.ChangeTransition(eventName, toState);
        }
    }
}
