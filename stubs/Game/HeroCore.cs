// Stand-in for the game's hero: HeroController (the control, input, lock and damage state the
// plug-in reads and changes, its death and leave events, the private members it reaches by
// name), HeroControllerStates (cState), HeroLockStates and HeroChargeEffects.
// Private fields stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;

/// <summary>The hero's state flags, read and set by name through HeroController.SetCState.</summary>
public class HeroControllerStates
{
    public bool facingRight, onGround, dead, hazardDeath, hazardRespawning, transitioning;
    public bool recoiling, recoilFrozen, invulnerable, parrying, parryAttack, wallSliding;
    public bool isInCancelableFSMMove;

    public bool GetState(string stateName) => typeof(HeroControllerStates).GetField(stateName) is FieldInfo f && (bool)f.GetValue(this);

    public void SetState(string stateName, bool value) => typeof(HeroControllerStates).GetField(stateName)?.SetValue(this, value);
}

/// <summary>What parts of the hero a scene has locked.</summary>
[Flags]
public enum HeroLockStates
{
    None = 0,
    ControlLocked = 1,
    AnimationLocked = 2,
    GravityLocked = 4,
}

/// <summary>The player's character.</summary>
public partial class HeroController : MonoBehaviour
{
    static HeroController current;

    /// <summary>The live hero, or null.</summary>
    public static HeroController instance => current != null ? current : null;

    /// <summary>Counts the changes of control; a holder compares it to see if someone else took over.</summary>
    public static int ControlVersion { get; private set; }

    public HeroControllerStates cState = new HeroControllerStates();
    public PlayerData playerData;

    public bool acceptingInput = true;
    public bool controlReqlinquished;
    public bool touchingWallL, touchingWallR;
    public float parryInvulnTimer;
    public float DAMAGE_FREEZE_DOWN = 0.05f, DAMAGE_FREEZE_WAIT = 0.1f, DAMAGE_FREEZE_UP = 0.05f, DAMAGE_FREEZE_SPEED = 0.1f;
    public float INVUL_TIME = 1.3f;
    public GameObject takeHitSingleEffectPrefab, takeHitDoubleEffectPrefab;
    public SpriteFlash SpriteFlash;
    public HeroLockStates HeroLockState { get; private set; }

    /// <summary>True while the hero is allowed to take a bell-bind hit instead of damage.</summary>
    public bool bellBindReady;

    private bool isSilkRegenBlocked;
    private object recoilRoutine; // the running recoil coroutine
    private float invulnerableUntil;
    private readonly HashSet<object> inputBlockers = new HashSet<object>();
    private int queuedInputs;

    /// <summary>Raised after the hero took damage.</summary>
    public event Action OnTakenDamage;
    /// <summary>Raised when the hero dies.</summary>
    public event Action OnDeath;
    /// <summary>Raised when the hero leaves the scene.</summary>
    public event Action HeroLeavingScene;
    /// <summary>Raised when the hero dies to a hazard.</summary>
    public event Action OnHazardDeath;

    void Awake()
    {
        current = this;
        if (playerData == null) playerData = PlayerData.instance ?? (PlayerData.instance = new PlayerData());
        if (SpriteFlash == null) SpriteFlash = GetComponent<SpriteFlash>();
    }

    void OnDestroy()
    {
        if (current == this) current = null;
    }

    // Control

    public void RelinquishControl()
    {
        controlReqlinquished = true;
        acceptingInput = false;
        ControlVersion++;
    }

    public void RegainControl()
    {
        controlReqlinquished = false;
        acceptingInput = true;
        ControlVersion++;
    }

    public void AddInputBlocker(object blocker) { if (blocker != null) inputBlockers.Add(blocker); }

    public void RemoveInputBlocker(object blocker) { if (blocker != null) inputBlockers.Remove(blocker); }

    public bool IsInputBlocked() => inputBlockers.Count > 0;

    public void ResetInputQueues() => queuedInputs = 0;

    public void AddLockStates(HeroLockStates states) => HeroLockState |= states;

    public void RemoveLockStates(HeroLockStates states) => HeroLockState &= ~states;

    /// <summary>Sets the named cState flag.</summary>
    public void SetCState(string stateName, bool value) => cState.SetState(stateName, value);

    public bool GetCState(string stateName) => cState.GetState(stateName);

    public bool CanOpenInventory() => acceptingInput && !controlReqlinquished && !cState.dead
        && !cState.transitioning && (playerData == null || !playerData.disableInventory);

    // Damage

    public bool IsParrying() => cState.parrying || cState.parryAttack || parryInvulnTimer > 0f;

    /// <summary>False while dead, invulnerable, in its i-frames, parrying, moving between scenes or
    /// made invincible by the save.</summary>
    public bool CanTakeDamage() => !cState.dead && !cState.invulnerable && !cState.transitioning && !cState.hazardDeath
        && !cState.hazardRespawning && Time.time >= invulnerableUntil && !IsParrying()
        && (playerData == null || !playerData.isInvincible);

    public bool WillDoBellBindHit() => bellBindReady;

    /// <summary>Takes damage from that object: health down, the i-frames start, OnTakenDamage is
    /// raised; at zero health the hero dies (or dies to the hazard).</summary>
    public void TakeDamage(GameObject go, CollisionSide damageSide, int damageAmount, HazardType hazardType, DamagePropertyFlags damagePropertyFlags = DamagePropertyFlags.None)
    {
        if (!CanTakeDamage() || damageAmount <= 0) return;
        playerData?.TakeHealth(damageAmount);
        invulnerableUntil = Time.time + INVUL_TIME;
        cState.recoiling = true;
        OnTakenDamage?.Invoke();
        if (playerData != null && playerData.health <= 0)
        {
            if (hazardType != HazardType.NON_HAZARD && hazardType != HazardType.ENEMY) HazardDie();
            else Die();
        }
    }

    /// <summary>Takes health without the hit's effects, freeze or i-frames.</summary>
    public void TakeQuickDamage(int damageAmount, bool playEffects)
    {
        if (playerData == null || damageAmount <= 0) return;
        playerData.TakeHealth(damageAmount);
        OnTakenDamage?.Invoke();
        if (playerData.health <= 0) Die();
    }

    public void CancelDamageRecoil()
    {
        cState.recoiling = false;
        cState.recoilFrozen = false;
        recoilRoutine = null;
    }

    /// <summary>The knock-back after a hit: frozen for the damage freeze, then recoiling away from
    /// the side hit until the recoil ends.</summary>
    private IEnumerator StartRecoil(CollisionSide impactSide, int damageAmount)
    {
        cState.recoilFrozen = true;
        for (float t = 0f; t < DAMAGE_FREEZE_DOWN + DAMAGE_FREEZE_WAIT + DAMAGE_FREEZE_UP; t += Time.unscaledDeltaTime) yield return null;
        cState.recoilFrozen = false;
        cState.recoiling = true;
        for (float t = 0f; t < 0.2f; t += Time.deltaTime) yield return null;
        cState.recoiling = false;
        recoilRoutine = null;
    }

    /// <summary>Dies: marks the hero dead, takes control, raises OnDeath.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die()
    {
        if (cState.dead) return;
        cState.dead = true;
        RelinquishControl();
        OnDeath?.Invoke();
    }

    /// <summary>Dies to a hazard: raises OnHazardDeath.</summary>
    public void HazardDie()
    {
        cState.hazardDeath = true;
        OnHazardDeath?.Invoke();
    }

    /// <summary>Leaves the scene: marks the transition and raises HeroLeavingScene.</summary>
    public void LeaveScene()
    {
        cState.transitioning = true;
        HeroLeavingScene?.Invoke();
    }

    /// <summary>Arrives in a scene: the transition ends, a death or hazard respawn is over.</summary>
    public void EnterScene()
    {
        cState.transitioning = false;
        cState.hazardDeath = false;
        cState.hazardRespawning = false;
        cState.dead = false;
    }

    // Silk

    public void TakeSilk(int amount)
    {
        if (playerData == null || amount <= 0) return;
        playerData.silk = Math.Max(0, playerData.silk - amount);
    }

    public void AddSilk(int amount)
    {
        if (playerData == null || amount <= 0) return;
        playerData.silk = Math.Min(playerData.CurrentSilkMax, playerData.silk + amount);
    }

    public void SetSilkRegenBlocked(bool isBlocked) => isSilkRegenBlocked = isBlocked;

    /// <summary>Refills silk up to the regen cap, unless regen is blocked.</summary>
    public void MaxRegenSilk()
    {
        if (playerData == null || isSilkRegenBlocked) return;
        playerData.silk = Math.Max(playerData.silk, Math.Min(playerData.silkRegenMax, playerData.CurrentSilkMax));
    }

    /// <summary>Stops the effects still playing on the hero.</summary>
    public void ClearEffects()
    {
        if (SpriteFlash != null) SpriteFlash.CancelSingleFlash();
    }
}
