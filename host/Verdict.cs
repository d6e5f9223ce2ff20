/*
 * Her ultimate as the game sees it in the host: each time her Control machine leaves
 * "Verdict Clip", how many frames it was held there and what Hornet's health was before and after.
 */
using System;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

sealed class VerdictWatch : MonoBehaviour
{
    string state;
    int from, health;

    void LateUpdate()
    {
        var now = GameObject.Find("Vespa")?.GetComponents<PlayMakerFSM>().FirstOrDefault(f => f.FsmName == "Control")?.ActiveStateName;
        if (now == "Verdict Clip" && state != now) { from = Time.frameCount; health = PlayerData.instance.health; }
        if (state == "Verdict Clip" && now != state)
            Console.WriteLine($"host: Verdict Clip held {Time.frameCount - from} frames; Hornet's health {health} then {PlayerData.instance.health}");
        state = now;
    }
}
