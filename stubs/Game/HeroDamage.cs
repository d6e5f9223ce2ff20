// Stand-in for the game's hero-damage classes: DamageHero (a damager that hurts the hero on
// touch, clashes with her needle and thunks off terrain), HeroBox (the hero's hurt box) and
// TerrainThunkUtils (where a damager strikes terrain).
// Private members stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using System;
using System.Collections;
using GlobalEnums;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A damager of the hero: hurts her when her box touches its trigger.</summary>
public class DamageHero : MonoBehaviour
{
    /// <summary>The events raised when the hero's needle clashes with this damager, by the hit's direction.</summary>
    [Serializable]
    public class ClashEventsWrapper
    {
        public UnityEvent OnClashUp;
        public UnityEvent OnClashDown;
        public UnityEvent OnClashLeft;
        public UnityEvent OnClashRight;
    }

    public int damageDealt = 1;
    public HazardType hazardType = HazardType.ENEMY;
    /// <summary>Whether the hero's needle clashes (tinks) off it.</summary>
    public bool canClashTink;
    /// <summary>No thunk effect when it strikes terrain.</summary>
    public bool noTerrainThunk;
    /// <summary>No recoil when it strikes terrain.</summary>
    public bool noTerrainRecoil;
    public ClashEventsWrapper ClashEvents;
    /// <summary>Raised each time it hurts the hero.</summary>
    public UnityEvent OnDamagedHero;

    private void OnTriggerEnter2D(Collider2D other) => TryDamageHero(other);

    private void OnTriggerStay2D(Collider2D other) => TryDamageHero(other);

    /// <summary>Hurts the hero when the collider is her (live) box and she can take damage.</summary>
    private void TryDamageHero(Collider2D other)
    {
        if (!isActiveAndEnabled || damageDealt <= 0 || other == null || HeroBox.Inactive) return;
        if (other.GetComponent<HeroBox>() == null) return;
        HeroController hero = other.GetComponentInParent<HeroController>();
        if (hero == null || !hero.CanTakeDamage()) return;
        CollisionSide side = hero.transform.position.x < transform.position.x ? CollisionSide.right : CollisionSide.left;
        hero.TakeDamage(gameObject, side, damageDealt, hazardType);
        OnDamagedHero?.Invoke();
    }

    /// <summary>Striking terrain: a thunk at the contact unless noTerrainThunk.</summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (noTerrainThunk || collision == null || collision.contactCount == 0) return;
        var contacts = new ContactPoint2D[collision.contactCount];
        collision.GetContacts(contacts);
        TerrainThunkUtils.GenerateTerrainThunk(collision, contacts, TerrainThunkUtils.SlashDirection.None,
            transform.position, out _, out _, null);
    }

    /// <summary>The hero's needle clashed with it: the clash event of the hit's direction (0 right,
    /// 90 up, 180 left, 270 down), the game's clash sound, effect and shake at the point.</summary>
    private IEnumerator NailClash(float direction, string colliderTag, Vector3 clashPoint)
    {
        float d = ((direction % 360f) + 360f) % 360f;
        UnityEvent clash = ClashEvents == null ? null
            : d < 45f || d >= 315f ? ClashEvents.OnClashRight
            : d < 135f ? ClashEvents.OnClashUp
            : d < 225f ? ClashEvents.OnClashLeft
            : ClashEvents.OnClashDown;
        clash?.Invoke();
        GlobalSettings.Effects.NailClashParrySound.SpawnAndPlayOneShot(clashPoint, null);
        GlobalSettings.Effects.NailClashParryEffect.Spawn(clashPoint);
        GlobalSettings.Effects.NailClashTinkShake?.DoShake(this, false);
        yield break;
    }
}

/// <summary>The hero's hurt box: the collider damagers test against.</summary>
public class HeroBox : MonoBehaviour
{
    /// <summary>While true, no hero box takes hits.</summary>
    public static bool Inactive;

    private int normalLayer;

    private void Awake() => normalLayer = gameObject.layer;

    /// <summary>Puts the box back to normal: its own layer, its collider on.</summary>
    public void HeroBoxNormal()
    {
        gameObject.layer = normalLayer;
        Collider2D box = GetComponent<Collider2D>();
        if (box != null) box.enabled = true;
    }
}

/// <summary>Where a damager strikes terrain.</summary>
public static class TerrainThunkUtils
{
    public enum SlashDirection { None, Left, Right, Up, Down }

    /// <summary>Whether a contact's collider counts as terrain to thunk off.</summary>
    public delegate bool TerrainThunkConditionDelegate(Collider2D collider);

    /// <summary>The terrain layer.</summary>
    public const int TerrainLayer = 8;

    /// <summary>The point of the first contact with terrain (the condition, else the terrain
    /// layer), or zero when there is none; thunkIndex is that contact's index (-1 for none) and
    /// terrainContacts the number of terrain contacts.</summary>
    public static Vector2 GenerateTerrainThunk(Collision2D collision, ContactPoint2D[] contacts, SlashDirection slashDirection,
        Vector2 position, out int thunkIndex, out int terrainContacts, TerrainThunkConditionDelegate condition)
    {
        thunkIndex = -1;
        terrainContacts = 0;
        if (contacts == null) return Vector2.zero;
        for (int i = 0; i < contacts.Length; i++)
        {
            Collider2D hit = contacts[i].collider != null ? contacts[i].collider : collision?.collider;
            if (hit == null) continue;
            bool terrain = condition != null ? condition(hit) : hit.gameObject.layer == TerrainLayer;
            if (!terrain) continue;
            terrainContacts++;
            if (thunkIndex < 0) thunkIndex = i;
        }
        return thunkIndex < 0 ? Vector2.zero : contacts[thunkIndex].point;
    }
}
