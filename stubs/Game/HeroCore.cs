// Stand-in for the game's hero: HeroController (the control, input, lock and damage state the
// plug-in reads and changes, its death and leave events, the private members it reaches by
// name), HeroControllerStates (cState), HeroLockStates, HeroAnimationController (AnimCtrl),
// the crest's ConfigGroup and HeroChargeEffects.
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
    private float invulnerableFreezeDuration, invulnerableDuration;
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
        recoilRoutine = StartCoroutine(StartRecoil(damageSide, damageAmount));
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

/// <summary>The hero's animation driver: while control is on it picks the clips itself.</summary>
public class HeroAnimationController : MonoBehaviour
{
    /// <summary>True while the driver chooses the hero's clips.</summary>
    public bool controlEnabled = true;

    private tk2dSpriteAnimator animator;

    tk2dSpriteAnimator Animator => animator != null ? animator : (animator = GetComponent<tk2dSpriteAnimator>());

    /// <summary>The hero's clip of that name, or null.</summary>
    public tk2dSpriteAnimationClip GetClip(string clipName) => Animator != null ? Animator.GetClipByName(clipName) : null;

    /// <summary>Plays that clip from its start, even when it is already playing.</summary>
    public void PlayClipForced(string clipName)
    {
        tk2dSpriteAnimationClip clip = GetClip(clipName);
        if (clip != null) Animator.Play(clip, 0f, -1f);
    }

    public void StartControl() => controlEnabled = true;

    /// <summary>Takes control back and shows the idle clip.</summary>
    public void StartControlToIdle()
    {
        controlEnabled = true;
        PlayClipForced("Idle");
    }

    public void StopControl() => controlEnabled = false;
}

/// <summary>A crest's settings and the objects that go with it.</summary>
public class HeroControllerConfig : ScriptableObject
{
    /// <summary>The crest's own clips, used over the hero's, or null.</summary>
    public tk2dSpriteAnimation heroAnimOverrideLib;

    /// <summary>The crest's clip of that name, or null when it has none.</summary>
    public tk2dSpriteAnimationClip GetAnimationClip(string clipName) =>
        heroAnimOverrideLib != null ? heroAnimOverrideLib.GetClipByName(clipName) : null;
}

/// <summary>The hero's charge effects; ChargeEnd is raised when a charge finishes.</summary>
public class HeroChargeEffects : ManagerSingleton<HeroChargeEffects>
{
    /// <summary>Raised when a charge ends.</summary>
    public event Action ChargeEnd;

    /// <summary>Ends the charge and raises ChargeEnd.</summary>
    public void EndCharge() => ChargeEnd?.Invoke();

    /// <summary>An item used at a bench: its use, then the charge's end.</summary>
    public void DoUseBenchItem(CollectableItem item)
    {
        item?.ConsumeItemResponse();
        EndCharge();
    }
}

public partial class HeroController
{
    /// <summary>The objects of the equipped crest.</summary>
    public class ConfigGroup
    {
        public HeroControllerConfig Config;
        public GameObject TauntSlash;
    }

    /// <summary>The group of the equipped crest, or null.</summary>
    public ConfigGroup CurrentConfigGroup;

    private float defaultGravityScale = -1f;
    private HeroAnimationController animCtrl;

    /// <summary>The hero's animation driver, or null.</summary>
    public HeroAnimationController AnimCtrl => animCtrl != null ? animCtrl : (animCtrl = GetComponent<HeroAnimationController>());

    Rigidbody2D Body => GetComponent<Rigidbody2D>();

    float DefaultGravity(Rigidbody2D rb)
    {
        if (defaultGravityScale < 0f) defaultGravityScale = rb.gravityScale;
        return defaultGravityScale;
    }

    /// <summary>Turns gravity on (the hero's own scale) or off (scale 0).</summary>
    public void AffectedByGravity(bool gravityApplies)
    {
        Rigidbody2D rb = Body;
        if (rb == null) return;
        float normal = DefaultGravity(rb);
        rb.gravityScale = gravityApplies ? normal : 0f;
    }

    /// <summary>Puts the hero's own gravity scale back.</summary>
    public void ResetGravity()
    {
        Rigidbody2D rb = Body;
        if (rb != null) rb.gravityScale = DefaultGravity(rb);
    }

    public void StartAnimationControl() => AnimCtrl?.StartControl();

    public void StartAnimationControlToIdle() => AnimCtrl?.StartControlToIdle();

    public void StopAnimationControl() => AnimCtrl?.StopControl();

    /// <summary>Stops the animation control, as StopAnimationControl.</summary>
    public void StopAnimationControlVersioned() => AnimCtrl?.StopControl();

    /// <summary>Faces right: cState.facingRight set, scale x made positive.</summary>
    public void FaceRight() => Face(true);

    /// <summary>Faces left: cState.facingRight cleared, scale x made negative.</summary>
    public void FaceLeft() => Face(false);

    void Face(bool right)
    {
        cState.facingRight = right;
        Vector3 scale = transform.localScale;
        scale.x = right ? Mathf.Abs(scale.x) : -Mathf.Abs(scale.x);
        transform.localScale = scale;
    }
}
