// Stand-in for the game's combat classes: HitInstance, IHitResponder, HealthManager (hit
// points, damage scaling, death), DamageEnemies, EnemyHitEffectsProfile and its regular
// responder, SpriteFlash, Recoil and ClockworkHatchling. DamageHero is in HeroDamage.cs.
// Private fields stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using System;
using System.Collections.Generic;
using System.Linq;
using GlobalEnums;
using UnityEngine;

/// <summary>What one hit carries.</summary>
public partial struct HitInstance
{
    public GameObject Source;
    public bool IsExtraDamage;
    public int DamageDealt;
    public float Direction;
    public float Multiplier;
    public float MagnitudeMultiplier;
    public bool IgnoreInvulnerable;
    public SpecialTypes SpecialType;
    public AttackTypes AttackType;
    public NailElements NailElement;
    public bool IsHeroDamage;
    /// <summary>The tool the hit came from, or null.</summary>
    public ToolItem RepresentingTool;
}

/// <summary>Anything a damager can hit.</summary>
public interface IHitResponder
{
    void Hit(HitInstance damageInstance);
}

/// <summary>An enemy's hit points. Hit lowers them by the scaled damage; at zero the enemy dies,
/// or, with hasSpecialDeath, its machines get ZERO HP and decide.</summary>
public class HealthManager : MonoBehaviour, IHitResponder
{
    public enum EnemyTypes { Regular, Shade, Armoured }

    public int hp = 10;
    public bool hasSpecialDeath;
    public bool IsInvincible;
    public bool isDead;

    /// <summary>Times a hit's damage is multiplied by before it is taken.</summary>
    public float damageScale = 1f;

    private bool preventDeathAfterHero;
    private EnemyTypes enemyType;
    private Vector3 effectOrigin;
    private float invulnerableTime;
    private bool dontDropMeat;
    private bool dontSendTinkToDamager;
    private GameObject blockHitPrefab;
    private GameObject slashImpactPrefab;
    private float invulnerableUntil;
    private readonly List<GameObject> lagHitSources = new List<GameObject>();

    /// <summary>Raised once when the enemy dies.</summary>
    public event Action OnDeath;

    /// <summary>Raised with each hit that got through.</summary>
    public event Action<HitInstance> TookDamage;

    /// <summary>Takes a hit: none while invincible or in its invulnerable time, else the scaled damage.</summary>
    public void Hit(HitInstance hitInstance)
    {
        if (isDead) return;
        if (IsInvincible && !hitInstance.IgnoreInvulnerable) return;
        if (Time.time < invulnerableUntil && !hitInstance.IgnoreInvulnerable) return;
        TakeDamage(hitInstance);
    }

    /// <summary>Lowers hp by the scaled damage; at zero, dies or sends ZERO HP.</summary>
    public void TakeDamage(HitInstance hitInstance)
    {
        HitInstance scaled = ApplyDamageScaling(hitInstance);
        hp -= Mathf.Max(0, scaled.DamageDealt);
        if (invulnerableTime > 0f) invulnerableUntil = Time.time + invulnerableTime;
        TookDamage?.Invoke(scaled);
        if (hp > 0) return;
        hp = 0;
        if (hasSpecialDeath) FSMUtility.SendEventToGameObject(gameObject, "ZERO HP", false);
        else Die(scaled.Direction, scaled.AttackType);
    }

    /// <summary>The hit with its damage multiplied by its multiplier and by damageScale.</summary>
    public HitInstance ApplyDamageScaling(HitInstance hitInstance)
    {
        float m = hitInstance.Multiplier > 0f ? hitInstance.Multiplier : 1f;
        hitInstance.DamageDealt = Mathf.RoundToInt(hitInstance.DamageDealt * m * damageScale);
        return hitInstance;
    }

    /// <summary>Kills the enemy: hp to zero, the death event raised.</summary>
    public void Die(float? attackDirection, AttackTypes attackType)
    {
        if (isDead) return;
        hp = 0;
        SendDeathEvent();
    }

    /// <summary>Marks the enemy dead and raises OnDeath, once.</summary>
    public void SendDeathEvent()
    {
        if (isDead) return;
        isDead = true;
        OnDeath?.Invoke();
    }

    /// <summary>Queues a delayed extra hit from that source.</summary>
    public void AddLagHitSource(GameObject source) { if (source != null) lagHitSources.Add(source); }

    /// <summary>Drops the queued delayed hits from that source.</summary>
    public void CancelLagHitsForSource(GameObject source) => lagHitSources.RemoveAll(s => s == null || s == source);

    public bool HasLagHitsFrom(GameObject source) => lagHitSources.Contains(source);
}

/// <summary>A damager of enemies: hits the responders it touches, except those it was told to spare.</summary>
public partial class DamageEnemies : MonoBehaviour
{
    public int damageDealt = 1;
    public float direction;
    public AttackTypes attackType;

    private readonly HashSet<object> prevented = new HashSet<object>();
    private bool parried;

    /// <summary>Raised when the damager was parried.</summary>
    public event Action<bool> ParriedEvent;

    /// <summary>Spares that responder from this damager's hits.</summary>
    public void PreventDamage(IHitResponder responder) { if (responder != null) prevented.Add(responder); }

    /// <summary>Spares that collider from this damager's hits.</summary>
    public void PreventDamage(Collider2D col) { if (col != null) prevented.Add(col); }

    public bool IsPrevented(object target) => target != null && prevented.Contains(target);

    /// <summary>Marks the damager parried and raises ParriedEvent.</summary>
    public void SendParried(bool recoil)
    {
        parried = true;
        ParriedEvent?.Invoke(recoil);
    }

    public bool WasParried => parried;

    /// <summary>A responder's collider entering its trigger is hit, unless that collider is spared.</summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other != null && !IsPrevented(other)) DoDamage(other.GetComponent<IHitResponder>());
    }

    /// <summary>Hits the responder unless it is spared.</summary>
    public bool DoDamage(IHitResponder responder)
    {
        if (responder == null || IsPrevented(responder) || !enabled || !gameObject.activeInHierarchy) return false;
        responder.Hit(new HitInstance
        {
            Source = gameObject,
            DamageDealt = damageDealt,
            Direction = direction,
            Multiplier = 1f,
            AttackType = attackType,
        });
        return true;
    }
}

/// <summary>The effects an enemy shows when hit.</summary>
public class EnemyHitEffectsProfile : UnityEngine.Object
{
    [Serializable]
    public class ProfileSection
    {
        public GameObject[] SpawnEffectPrefabs;
    }

    public ProfileSection FullEffects = new ProfileSection();
    public ProfileSection MinimalEffects = new ProfileSection();
}

/// <summary>An enemy's hit effects, drawn from a profile.</summary>
public class EnemyHitEffectsRegular : MonoBehaviour
{
    private EnemyHitEffectsProfile profile;
    private Vector3 effectOrigin;
    private bool sendDamageFlashEvent;

    public EnemyHitEffectsProfile Profile => profile;
}

/// <summary>Flashes a sprite; counts the flashes asked for.</summary>
public class SpriteFlash : MonoBehaviour
{
    public int Flashes { get; private set; }
    public string LastFlash { get; private set; }
    public bool Flashing { get; private set; }

    void Flash(string kind) { Flashes++; LastFlash = kind; Flashing = true; }

    public void FlashEnemyHit() => Flash("enemy hit");
    public void FlashBossFinalHit() => Flash("boss final hit");
    public void flashFocusHeal() => Flash("focus heal");
    public void CancelSingleFlash() => Flashing = false;
}

/// <summary>An enemy's knock-back when hit.</summary>
public class Recoil : MonoBehaviour
{
    private float recoilSpeedBase = 15f;
    private float recoilDuration = 0.15f;
    private bool IsUpBlocked;

    /// <summary>The speed of the knock-back.</summary>
    public float RecoilSpeedBase => recoilSpeedBase;

    public void SetRecoilSpeed(float newSpeed) => recoilSpeedBase = newSpeed;
}

/// <summary>A tool's summoned flier; Break ends it.</summary>
public class ClockworkHatchling : MonoBehaviour
{
    private bool willBreak;
    public bool IsBroken { get; private set; }

    /// <summary>Breaks the flier: it is marked broken and its object switched off.</summary>
    public void Break()
    {
        if (IsBroken) return;
        IsBroken = true;
        willBreak = false;
        gameObject.SetActive(false);
    }
}
