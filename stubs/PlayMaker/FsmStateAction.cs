// Stand-in for PlayMaker's FsmStateAction (HutongGames.PlayMaker): the base of every action a
// state runs. The machine (see Fsm.cs) calls OnEnter on entry, the per-frame calls while the
// action is unfinished, OnExit when the state is left, and Event for each event the state gets.
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class FsmStateAction
    {
        public Fsm Fsm { get; private set; }
        public FsmState State { get; private set; }
        public GameObject Owner => Fsm != null ? Fsm.GameObject : null;

        /// <summary>A disabled action is skipped by its state.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>True from its state's entry (when enabled) until the state is left.</summary>
        public bool Active { get; internal set; }

        /// <summary>Set by Finish: the action gets no more per-frame calls in this entry.</summary>
        public bool Finished { get; internal set; }

        /// <summary>Ties the action to its state; runs Awake the first time.</summary>
        public void Init(FsmState state)
        {
            var first = Fsm == null;
            State = state;
            Fsm = state != null ? state.Fsm : null;
            if (first && Fsm != null) Awake();
        }

        public void Finish() => Finished = true;

        public virtual void Reset() { }
        public virtual void Awake() { }
        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnExit() { }

        /// <summary>Whether the action's Event hears the events sent to its state.</summary>
        public bool HandlesOnEvent { get; set; }

        /// <summary>
        /// Sees each event sent to the active state while HandlesOnEvent is set; true keeps it
        /// from the transitions.
        /// </summary>
        public virtual bool Event(FsmEvent fsmEvent) => false;

        /// <summary>
        /// A copy for another machine: the same settings, each variable field pointed at the
        /// variable of the same name in that machine, not yet tied to a state.
        /// </summary>
        internal FsmStateAction Copy(FsmVariables vars)
        {
            var c = (FsmStateAction)MemberwiseClone();
            c.Fsm = null;
            c.State = null;
            c.Active = false;
            c.Finished = false;
            for (var t = GetType(); t != null && t != typeof(FsmStateAction); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(NamedVariable).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(this) is NamedVariable v && !string.IsNullOrEmpty(v.Name) && vars.Find(v.Name) is NamedVariable mine && f.FieldType.IsInstanceOfType(mine))
                        f.SetValue(c, mine);
                }
            return c;
        }
    }
}
