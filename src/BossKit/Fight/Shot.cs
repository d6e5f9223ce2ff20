/*
 * A projectile fired by her: needles, stingers. Fire builds a GameObject with a trigger collider
 * (Box, else a square of Radius) and a kinematic body, and the Shot steps it each physics step by Velocity
 * (with gravity and a late pull). A ray along each step finds terrain: OnWall decides whether the
 * shot sticks there (Stuck, kept for StickFor seconds or until cleared) or is spent. Touching the
 * hero deals Damage and raises HitHero; a shot that reaches its Life, or is destroyed, is Over.
 * Every live shot is filed under its owner, so ClearAll and StuckOf work per owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossKit.Core;
using GlobalEnums;
using UnityEngine;

namespace BossKit.Fight;

/// <summary>A projectile of hers, driven by its <see cref="Spec"/>.</summary>
public sealed class Shot : MonoBehaviour
{
    /// <summary>What a shot does on reaching a wall.</summary>
    public enum OnWall { Stick, Break, Pass }

    /// <summary>What a shot does when the hero's needle strikes it.</summary>
    public enum OnNeedle { Deflect, Break, Pass }

    /// <summary>The projectile's description; With copies it and edits the copy.</summary>
    public sealed class Spec
    {
        public string Name, Library, Clip, StickClip, Sprite;
        public bool StickKeepAngle, StickMirror, DressTurned = true;
        /// <summary>Distances from the origin to the tip, flying and stuck, and how far the tip goes past the wall.</summary>
        public float Tip, StickTip, TipPast;
        public float Length, Bite;
        public string SortingLayer;
        public int Order;
        public float Z;
        public string StickRecipe, WallRecipe, WallSound, WallShake, StickLimitRecipe;
        public string BrokenRecipe, StuckBrokenRecipe;
        public bool BrokenTurned;
        public float Speed, MaxSpeed = float.PositiveInfinity;
        public bool Interpolate;
        public float Gravity;
        /// <summary>An acceleration added from PullFrom seconds after the shot leaves.</summary>
        public Vector2 Pull;
        public float PullFrom;
        public int Damage = 1;
        public float Radius = 0.2f;
        /// <summary>The collider's size along and across the flight; null uses Radius.</summary>
        public Vector2? Box;
        public OnWall Wall = OnWall.Stick;
        public float StickFor = float.PositiveInfinity;
        /// <summary>Most stuck shots of this name per owner; the oldest goes when exceeded (0: no limit).</summary>
        public int StickLimit;
        public float FadeOut, Life = float.PositiveInfinity;
        public OnNeedle Needle = OnNeedle.Deflect;
        public bool Clashes;
        public bool BreaksOnHero = true;
        public bool Breakable, StuckBreakable;
        /// <summary>Seconds of flight before the shot can be broken.</summary>
        public float BreakFrom;
        /// <summary>Extra boxes while stuck: x, y, width, height, angle.</summary>
        public float[][] StuckBoxes;
        public bool NeedleThunk, NeedleThunkGrains;

        /// <summary>A copy of this spec with <paramref name="edit"/> applied.</summary>
        public Spec With(Action<Spec> edit)
        {
            var copy = (Spec)MemberwiseClone();
            edit?.Invoke(copy);
            return copy;
        }
    }

    /// <summary>The game's terrain layer.</summary>
    const int TerrainLayer = 8;

    static readonly Dictionary<GameObject, List<Shot>> byOwner = new();

    /// <summary>This shot's spec.</summary>
    public Spec S { get; private set; }
    GameObject Owner;
    public Vector2 Velocity;
    /// <summary>True once it has stuck in a wall.</summary>
    public bool Stuck { get; private set; }
    /// <summary>True once spent or destroyed.</summary>
    public bool Over { get; private set; }
    /// <summary>Whether the hero's needle may break it now.</summary>
    public bool CanBreak = true;
    /// <summary>Raised with the hit point when it strikes the hero.</summary>
    public event Action<Shot, Vector2> HitHero;

    Rigidbody2D body;
    Collider2D box;
    float age, stuckAt, delay;
    bool hitDone;

    /// <summary>Fires a shot of <paramref name="spec"/> from <paramref name="from"/> toward <paramref name="to"/>.</summary>
    public static Shot Aim(Spec spec, Vector3 from, Vector3 to, GameObject owner, float delay) =>
        Fire(spec, from, ((Vector2)(to - from)).normalized, owner, delay);

    /// <summary>Fires a shot of <paramref name="spec"/> at <paramref name="from"/> along <paramref name="dir"/>, after <paramref name="delay"/> seconds.</summary>
    public static Shot Fire(Spec spec, Vector3 from, Vector2 dir, GameObject owner, float delay)
    {
        if (spec == null) return null;
        if (dir.sqrMagnitude < 1e-8f) dir = Vector2.right;
        dir = dir.normalized;
        var go = new GameObject(spec.Name ?? "Shot");
        go.transform.position = new Vector3(from.x, from.y, from.z + spec.Z);
        go.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
        var shot = go.AddComponent<Shot>();
        shot.S = spec;
        shot.Owner = owner;
        shot.delay = Mathf.Max(0f, delay);
        shot.Velocity = dir * Mathf.Min(spec.Speed, spec.MaxSpeed);
        shot.body = go.AddComponent<Rigidbody2D>();
        shot.body.isKinematic = true;
        shot.body.gravityScale = 0f;
        shot.body.interpolation = spec.Interpolate ? RigidbodyInterpolation2D.Interpolate : RigidbodyInterpolation2D.None;
        // Without a Box the collider is a square of the Radius's width.
        var b = go.AddComponent<BoxCollider2D>();
        b.size = spec.Box ?? new Vector2(spec.Radius * 2f, spec.Radius * 2f);
        shot.box = b;
        shot.box.isTrigger = true;
        if (owner != null)
        {
            if (!byOwner.TryGetValue(owner, out var list)) byOwner[owner] = list = new List<Shot>();
            list.Add(shot);
        }
        return shot;
    }

    /// <summary>Destroys every shot of <paramref name="owner"/>.</summary>
    public static void ClearAll(GameObject owner)
    {
        if (owner == null || !byOwner.TryGetValue(owner, out var list)) return;
        foreach (var s in list.ToList())
            if (s != null) Destroy(s.gameObject);
        list.Clear();
    }

    /// <summary>The shots of <paramref name="owner"/> now stuck in a wall.</summary>
    public static List<Shot> StuckOf(GameObject owner)
    {
        if (owner == null || !byOwner.TryGetValue(owner, out var list)) return new List<Shot>();
        list.RemoveAll(s => s == null);
        return list.Where(s => s.Stuck && !s.Over).ToList();
    }

    void FixedUpdate()
    {
        if (Over) return;
        float dt = Time.fixedDeltaTime;
        if (delay > 0f) { delay -= dt; return; }
        age += dt;
        if (Stuck)
        {
            if (Time.time - stuckAt >= S.StickFor) Spend();
            return;
        }
        if (age >= S.Life) { Spend(); return; }
        Velocity += Physics2D.gravity * (S.Gravity * dt);
        if (S.PullFrom > 0f && age >= S.PullFrom) Velocity += S.Pull * dt;
        if (Velocity.magnitude > S.MaxSpeed) Velocity = Velocity.normalized * S.MaxSpeed;
        Vector2 at = transform.position;
        Vector2 step = Velocity * dt;
        if (step.sqrMagnitude > 1e-10f)
        {
            Vector2 dir = step.normalized;
            var hit = Physics2D.Raycast(at + dir * S.Tip, dir, step.magnitude, 1 << TerrainLayer);
            if (hit && S.Wall != OnWall.Pass)
            {
                Vector2 stop = hit.point - dir * (S.Tip - S.TipPast);
                Move(stop);
                HitWall(dir);
                return;
            }
            Move(at + step);
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
        }
        TouchHero();
    }

    void Move(Vector2 to)
    {
        var p = new Vector3(to.x, to.y, transform.position.z);
        if (S.Interpolate && body != null) body.MovePosition(to);
        transform.position = p;
    }

    void HitWall(Vector2 dir)
    {
        if (!string.IsNullOrEmpty(S.WallSound))
        {
            var clip = Sound.Loaded(S.WallSound);
            if (clip != null) Sound.Play(clip, transform.position);
        }
        if (!string.IsNullOrEmpty(S.WallShake)) Shake.Do(S.WallShake, gameObject);
        if (S.Wall != OnWall.Stick)
        {
            Recipe.Play(S.WallRecipe, transform, dir.x >= 0f);
            Spend();
            return;
        }
        Stuck = true;
        stuckAt = Time.time;
        Velocity = Vector2.zero;
        if (!string.IsNullOrEmpty(S.StickRecipe)) Recipe.Play(S.StickRecipe, transform, dir.x >= 0f);
        LimitStuck();
    }

    /// <summary>Past StickLimit stuck shots of this name, the oldest of the owner's goes.</summary>
    void LimitStuck()
    {
        if (S.StickLimit <= 0 || Owner == null) return;
        var same = StuckOf(Owner).Where(s => s.S.Name == S.Name).OrderBy(s => s.stuckAt).ToList();
        for (int i = 0; i < same.Count - S.StickLimit; i++)
        {
            if (!string.IsNullOrEmpty(S.StickLimitRecipe)) Recipe.Play(S.StickLimitRecipe, same[i].transform, true);
            Destroy(same[i].gameObject);
        }
    }

    void TouchHero()
    {
        if (hitDone) return;
        var hero = HeroController.instance;
        var heroBox = hero != null ? hero.GetComponent<Collider2D>() : null;
        if (heroBox == null || box == null || !heroBox.bounds.Intersects(box.bounds)) return;
        hitDone = true;
        Vector2 at = heroBox.bounds.ClosestPoint(transform.position);
        var side = Velocity.x >= 0f ? CollisionSide.left : CollisionSide.right;
        hero.TakeDamage(gameObject, side, S.Damage, HazardType.ENEMY);
        HitHero?.Invoke(this, at);
        if (S.BreaksOnHero) Spend();
    }

    /// <summary>The hero's needle struck it: it turns back, breaks, or is let through, as the spec says.</summary>
    public void Struck(Vector2 from)
    {
        if (Over || Stuck) return;
        switch (S.Needle)
        {
            case OnNeedle.Deflect:
                Velocity = -Velocity;
                hitDone = true;
                break;
            case OnNeedle.Break:
                if (!CanBreak || age < S.BreakFrom) return;
                if (!string.IsNullOrEmpty(S.BrokenRecipe)) Recipe.Play(S.BrokenRecipe, transform, Velocity.x >= 0f);
                Spend();
                break;
        }
    }

    /// <summary>Ends the shot, after FadeOut seconds if it has one.</summary>
    void Spend()
    {
        Over = true;
        Destroy(gameObject, Mathf.Max(0f, S.FadeOut));
    }

    void OnDestroy()
    {
        Over = true;
        if (Owner != null && byOwner.TryGetValue(Owner, out var list))
        {
            list.Remove(this);
            if (list.Count == 0) byOwner.Remove(Owner);
        }
    }
}
