// Stand-in for PlayMaker's components (global namespace, as in the host): PlayMakerFSM, the
// MonoBehaviour that carries a machine (Start enters its start state, Update/FixedUpdate/
// LateUpdate drive it), FsmTemplate (a machine kept as an asset and copied into a component),
// and the event-forwarding helpers PlayMakerFixedUpdate and PlayMakerCollisionEnter2D.
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    Fsm fsm;

    /// <summary>The machine; an empty one until Reset or a template gives it contents.</summary>
    public Fsm Fsm
    {
        get
        {
            if (fsm == null) Use(new Fsm());
            return fsm;
        }
    }

    public string FsmName
    {
        get => Fsm.Name;
        set => Fsm.Name = value;
    }

    public string ActiveStateName => Fsm.ActiveStateName;
    public FsmVariables FsmVariables => Fsm.Variables;
    public FsmEvent[] FsmEvents => Fsm.Events;

    /// <summary>The template the machine was copied from, if any.</summary>
    public FsmTemplate FsmTemplate { get; private set; }

    void Use(Fsm machine)
    {
        fsm?.Stop();
        fsm = machine;
        fsm.Init(this);
    }

    /// <summary>Default contents: one state, "State 1", which is the start state.</summary>
    public void Reset()
    {
        FsmTemplate = null;
        var machine = new Fsm { StartState = "State 1" };
        machine.States = new[] { new FsmState(machine) { Name = "State 1" } };
        Use(machine);
    }

    /// <summary>Takes a copy of the template's machine, under this component's name.</summary>
    public void SetFsmTemplate(FsmTemplate template)
    {
        var name = fsm?.Name;
        FsmTemplate = template;
        var machine = template != null && template.fsm != null ? template.fsm.Copy() : new Fsm();
        if (name != null) machine.Name = name;
        Use(machine);
        if (running) machine.Start();
    }

    bool running;

    void Awake()
    {
        if (fsm == null) Use(new Fsm());
    }

    void Start()
    {
        running = true;
        Fsm.Init(this);
        Fsm.Start();
    }

    void Update() => fsm?.Update();
    void FixedUpdate() => fsm?.FixedUpdate();
    void LateUpdate() => fsm?.LateUpdate();

    public void SendEvent(string eventName) => Fsm.Event(eventName);

    public void SetState(string stateName) => Fsm.SetState(stateName);

    /// <summary>
    /// Adds the helper components that pass the physics step on to the machine when it asks for
    /// it (HandleFixedUpdate).
    /// </summary>
    public void AddEventHandlerComponents()
    {
        if (Fsm.HandleFixedUpdate && GetComponent<PlayMakerFixedUpdate>() == null)
            gameObject.AddComponent<PlayMakerFixedUpdate>();
    }

    /// <summary>The machine of that name on the object, or null.</summary>
    public static PlayMakerFSM FindFsmOnGameObject(GameObject go, string fsmName)
    {
        if (go == null) return null;
        return go.components.OfType<PlayMakerFSM>().FirstOrDefault(f => f != null && f.FsmName == fsmName);
    }
}

/// <summary>A machine kept as an asset; PlayMakerFSM.SetFsmTemplate copies it.</summary>
public class FsmTemplate : UnityEngine.Object
{
    public Fsm fsm;
}

/// <summary>Marks that the object's machines take the physics step.</summary>
public class PlayMakerFixedUpdate : MonoBehaviour
{
}

/// <summary>Marks that the object's machines hear its 2D collisions.</summary>
public class PlayMakerCollisionEnter2D : MonoBehaviour
{
}
