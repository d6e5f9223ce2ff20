/*
 * A PlayMaker action made of delegates, so a state's work can be written where the state is built:
 * Enter runs as the state is entered, Update every frame while it stays, Exit as it is left. An
 * action with no Update is finished once Enter has run, so it does not hold the state's FINISHED
 * back; one with an Update runs until the state is left. What says in words what the action does,
 * and names it in the timing log.
 */
using System;
using HutongGames.PlayMaker;

namespace BossKit.Core;

sealed class Do : FsmStateAction
{
    /// <summary>What the action does, in words.</summary>
    public string What = "";
    public Action Enter;
    public Action Update;
    public Action Exit;

    public override void OnEnter()
    {
        if (Enter != null)
            using (Clock.Time(Label("enter"))) Enter();
        // Entering can leave the state (an event sent from Enter); no Update then runs here.
        if (Update == null) Finish();
    }

    public override void OnUpdate()
    {
        if (Update == null) return;
        using (Clock.Time(Label("update"))) Update();
    }

    public override void OnExit()
    {
        if (Exit == null) return;
        using (Clock.Time(Label("exit"))) Exit();
    }

    /// <summary>The timing log's name for one of this action's calls.</summary>
    string Label(string part) => Clock.On ? $"{(string.IsNullOrEmpty(What) ? "a state's action" : What)} ({part})" : null;
}
