/*
 * The game's HUD, only what the plug-in reads of it: a health bar with one orb a mask of Hornet's
 * max health, each orb drawn from the HUD's sheet (health_backboard) with its health_display
 * machine (its Health Number; Idle while its mask is whole, Empty when lost). It tells of Hornet's
 * max health as the game reads it and of the masks laid over its orbs.
 */
using System;
using System.Linq;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

static partial class Game
{
    /// <summary>The HUD's bar, kept across scenes as the game keeps its HUD.</summary>
    static void MakeHud()
    {
        var sheet = Keep(new GameObject("HUD Sheet")).AddComponent<tk2dSpriteCollectionData>();
        sheet.spriteDefinitions = new[] { new tk2dSpriteDefinition { name = "health_backboard", boundsData = new[] { Vector3.zero, new Vector3(0.75f, 1.2f, 0f) } } };
        var bar = new GameObject("Health");
        bar.transform.SetParent(Keep(new GameObject("Hud Canvas")).transform, false);
        bar.AddComponent<Hud>().Sheet = sheet;
    }
}

/// <summary>The health bar: its orbs follow Hornet's saved max health and her health.</summary>
sealed class Hud : MonoBehaviour
{
    public tk2dSpriteCollectionData Sheet;
    int orbs, max = -1, laid;

    void Update()
    {
        var pd = PlayerData.instance;
        for (; orbs < pd.maxHealth; orbs++)
        {
            var orb = new GameObject("Health " + (orbs + 1));
            orb.transform.SetParent(transform, false);
            orb.transform.localPosition = new Vector3(0.8f * orbs, 0f, 0f);
            tk2dBaseSprite.AddComponent<tk2dSprite>(orb, Sheet, 0);
            var display = orb.AddComponent<PlayMakerFSM>();
            display.FsmName = "health_display";
            display.AddState("Idle");
            display.AddState("Empty");
            display.FsmVariables.IntVariables = new[] { new FsmInt("Health Number") { Value = orbs + 1 } };
        }
        foreach (var display in GetComponentsInChildren<PlayMakerFSM>())
        {
            string state = display.FsmVariables.IntVariables[0].Value <= pd.health ? "Idle" : "Empty";
            if (display.ActiveStateName != state) display.SetState(state);
        }
        if (pd.CurrentMaxHealth != max) Console.WriteLine($"host: the HUD: Hornet's max health {max = pd.CurrentMaxHealth} (her own {pd.maxHealth})");
        int now = transform.Cast<Transform>().Count(t => t.name == "Vespa Restricted Mask");
        if (now != laid && (laid = now) > 0) Console.WriteLine($"host: the HUD: {laid} chained masks laid over her orbs {max + 1}-{pd.maxHealth}");
    }
}
