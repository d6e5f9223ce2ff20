// Stand-in for PlayMaker's state machine core (HutongGames.PlayMaker): Fsm, FsmState,
// FsmTransition, FsmEvent and FsmEventData. The machine runs for real: entering a state runs each
// enabled action's OnEnter in order (stopping when an action moved the machine on), each frame
// runs OnUpdate/OnFixedUpdate/OnLateUpdate of the unfinished actions, a state whose actions have
// all finished takes FINISHED, and an event follows the active state's transition (else a global
// one), running OnExit of the old state's actions before entering the new state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>A named event; one instance per name, shared by every machine.</summary>
    public class FsmEvent
    {
        static readonly Dictionary<string, FsmEvent> all = new Dictionary<string, FsmEvent>();

        public FsmEvent(string name)
        {
            Name = name ?? "";
        }

        public string Name { get; }

        /// <summary>Set when the event is used by a global transition.</summary>
        public bool IsGlobal { get; set; }

        /// <summary>The event of that name, made on first use.</summary>
        public static FsmEvent GetFsmEvent(string name)
        {
            name ??= "";
            lock (all)
            {
                if (!all.TryGetValue(name, out var ev)) all[name] = ev = new FsmEvent(name);
                return ev;
            }
        }

        public static FsmEvent Finished => GetFsmEvent("FINISHED");

        public override string ToString() => Name;
    }

    /// <summary>Who sent the event being handled; senders set Fsm.EventData before sending.</summary>
    public class FsmEventData
    {
        public GameObject SentByGameObject;
        public Fsm SentByFsm;
    }

    /// <summary>An arrow out of a state: on FsmEvent, go to ToState.</summary>
    public class FsmTransition
    {
        public FsmEvent FsmEvent { get; set; }

        /// <summary>The target state's name.</summary>
        public string ToState { get; set; }

        /// <summary>The target state, when known; otherwise looked up by ToState.</summary>
        public FsmState ToFsmState { get; set; }

        public string EventName => FsmEvent != null ? FsmEvent.Name : "";

        internal FsmTransition Copy() => new FsmTransition { FsmEvent = FsmEvent, ToState = ToState };
    }

    /// <summary>A state: its actions, run in order, and its transitions.</summary>
    public class FsmState
    {
        public FsmState(Fsm fsm)
        {
            Fsm = fsm;
        }

        public string Name { get; set; } = "";
        public Fsm Fsm { get; internal set; }
        public FsmStateAction[] Actions { get; set; } = Array.Empty<FsmStateAction>();
        public FsmTransition[] Transitions { get; set; } = Array.Empty<FsmTransition>();

        /// <summary>True when every enabled action of this entry has finished.</summary>
        public bool Finished => Actions.All(a => a == null || !a.Active || a.Finished);

        internal bool finishedSent;

        public override string ToString() => Name;
    }

    /// <summary>The machine: its states, variables and events, and the one active state.</summary>
    public class Fsm
    {
        /// <summary>The sender of the event being handled (set by whoever sends it).</summary>
        public static FsmEventData EventData { get; set; } = new FsmEventData();

        /// <summary>State entries allowed within one frame before the machine is taken to loop.</summary>
        const int MaxLoop = 1000;

        public string Name { get; set; } = "FSM";
        public FsmState[] States { get; set; } = Array.Empty<FsmState>();
        public FsmEvent[] Events { get; set; } = Array.Empty<FsmEvent>();
        public FsmTransition[] GlobalTransitions { get; set; } = Array.Empty<FsmTransition>();
        public FsmVariables Variables { get; set; } = new FsmVariables();

        /// <summary>The name of the state entered on Start; the first state when unset.</summary>
        public string StartState { get; set; }

        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState != null ? ActiveState.Name : "";
        public FsmState PreviousActiveState { get; private set; }

        /// <summary>Whether the physics step runs the actions' OnFixedUpdate.</summary>
        public bool HandleFixedUpdate { get; set; }

        public MonoBehaviour Owner { get; private set; }
        public PlayMakerFSM FsmComponent => Owner as PlayMakerFSM;
        public GameObject GameObject => Owner != null ? Owner.gameObject : null;

        public bool Started { get; private set; }

        /// <summary>Set while the old state's OnExit calls run; events sent then are dropped.</summary>
        bool exiting;
        int entries;

        public FsmState GetState(string name)
        {
            foreach (var s in States)
                if (s != null && s.Name == name) return s;
            return null;
        }

        /// <summary>Ties the machine to its component and its actions to their states.</summary>
        public void Init(MonoBehaviour owner)
        {
            Owner = owner;
            foreach (var s in States)
            {
                s.Fsm = this;
                foreach (var a in s.Actions) a?.Init(s);
            }
        }

        /// <summary>Enters the start state (once).</summary>
        public void Start()
        {
            if (Started) return;
            Started = true;
            var start = (StartState != null ? GetState(StartState) : null) ?? States.FirstOrDefault();
            if (start != null) EnterState(start);
        }

        /// <summary>Leaves the machine with no active state (the component was reset or stopped).</summary>
        public void Stop()
        {
            if (ActiveState != null) ExitState(ActiveState);
            ActiveState = null;
            Started = false;
        }

        public void Update()
        {
            entries = 0;
            Run(a => a.OnUpdate());
        }

        public void FixedUpdate()
        {
            if (HandleFixedUpdate) Run(a => a.OnFixedUpdate());
        }

        public void LateUpdate()
        {
            Run(a => a.OnLateUpdate());
        }

        /// <summary>Runs one per-frame call on the active state's unfinished actions.</summary>
        void Run(Action<FsmStateAction> step)
        {
            var state = ActiveState;
            if (state == null) return;
            foreach (var a in state.Actions)
            {
                if (a == null || !a.Active || a.Finished) continue;
                step(a);
                if (ActiveState != state) return;
            }
            CheckFinished(state);
        }

        public void Event(string eventName) => Event(FsmEvent.GetFsmEvent(eventName));

        /// <summary>
        /// Offers the event to the active state's actions that handle events (one may take it),
        /// then follows the state's transition on it, else a global transition on it. A machine
        /// whose component is off or whose object is inactive ignores events.
        /// </summary>
        public void Event(FsmEvent fsmEvent)
        {
            var state = ActiveState;
            if (fsmEvent == null || state == null || exiting) return;
            if (Owner != null && (!Owner.enabled || !Owner.gameObject.activeInHierarchy)) return;
            foreach (var a in state.Actions)
            {
                if (a == null || !a.Active || !a.HandlesOnEvent) continue;
                if (a.Event(fsmEvent)) return;
                if (ActiveState != state) return;
            }
            var t = state.Transitions.FirstOrDefault(x => x?.FsmEvent != null && x.FsmEvent.Name == fsmEvent.Name)
                ?? GlobalTransitions.FirstOrDefault(x => x?.FsmEvent != null && x.FsmEvent.Name == fsmEvent.Name);
            if (t == null) return;
            var to = t.ToFsmState != null && States.Contains(t.ToFsmState) ? t.ToFsmState : GetState(t.ToState);
            if (to != null) SwitchState(to);
        }

        /// <summary>Jumps to the named state, as a transition would.</summary>
        public void SetState(string stateName)
        {
            var to = GetState(stateName);
            if (to != null) SwitchState(to);
        }

        void SwitchState(FsmState to)
        {
            var from = ActiveState;
            if (from != null) ExitState(from);
            PreviousActiveState = from;
            EnterState(to);
        }

        void ExitState(FsmState state)
        {
            exiting = true;
            try
            {
                foreach (var a in state.Actions)
                    if (a != null && a.Active) a.OnExit();
            }
            finally
            {
                exiting = false;
            }
            foreach (var a in state.Actions)
                if (a != null) a.Active = false;
        }

        void EnterState(FsmState state)
        {
            if (++entries > MaxLoop)
            {
                Console.Error.WriteLine($"PlayMaker: {Name} entered states over {MaxLoop} times in one frame; loop broken at {state.Name}");
                ActiveState = null;
                return;
            }
            ActiveState = state;
            state.finishedSent = false;
            foreach (var a in state.Actions)
            {
                if (a == null) continue;
                if (a.Fsm != this || a.State != state) a.Init(state);
                a.Finished = false;
                a.Active = a.Enabled;
            }
            foreach (var a in state.Actions)
            {
                if (a == null || !a.Active) continue;
                a.OnEnter();
                if (ActiveState != state) return;
            }
            CheckFinished(state);
        }

        /// <summary>A state whose actions have all finished takes FINISHED, once per entry.</summary>
        void CheckFinished(FsmState state)
        {
            if (ActiveState != state || state.finishedSent || !state.Finished) return;
            state.finishedSent = true;
            Event(FsmEvent.Finished);
        }

        /// <summary>
        /// A fresh machine with this one's contents: states, actions (copied, their variables
        /// pointed at the copy's variables of the same name), transitions, events and variables.
        /// </summary>
        public Fsm Copy()
        {
            var copy = new Fsm
            {
                Name = Name,
                StartState = StartState,
                HandleFixedUpdate = HandleFixedUpdate,
                Events = Events.ToArray(),
                Variables = Variables.Copy(),
            };
            copy.States = States.Select(s => new FsmState(copy)
            {
                Name = s.Name,
                Actions = s.Actions.Select(a => a?.Copy(copy.Variables)).ToArray(),
                Transitions = s.Transitions.Select(t => t.Copy()).ToArray(),
            }).ToArray();
            copy.GlobalTransitions = GlobalTransitions.Select(t => t.Copy()).ToArray();
            return copy;
        }

        public override string ToString() => Name;
    }
}
