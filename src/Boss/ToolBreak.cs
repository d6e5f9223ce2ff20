/*
 * Sorts an object the player threw or shot into a tool kind, by its components first and then by
 * its name prefix, and then acts on it when the boss's weapon meets it. Sort gives the kind that
 * the other members switch on, and Control finds the PlayMaker machine that Takes, Armed,
 * WheelBreak and React read or drive. Centre and Front place the clash, React breaks or deflects
 * the tool, and Present shows the clash while Prevent or Spare stop the tool's damage to her. Two
 * dictionaries keyed by object cache the reach of wheels and the clash collider of pins, one entry
 * per object seen.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace Vespa.Boss
{
    /// <summary>
    /// The tools the player sends at the boss: which kind each one is, how it is broken
    /// the way the game itself breaks it, and the clash shown where her weapon met it.
    /// </summary>
    internal static class ToolBreak
    {
        /// <summary>
        /// Sort can return every value here; the code only compares and switches on them, so their
        /// order carries no meaning.
        /// </summary>
        public enum Kind { Pin, Claw, Ring, Conch, Bomb, Bola, Wheel, Shot, Bead, Cogfly, Shard, Spine, Brew, Rod, BolaBall, Tack }

        /// <summary>
        /// Scaled in Front by the horizontal share of the spine's heading.
        /// </summary>
        private const float SpineFront = 1.78f;
        /// <summary>
        /// Distance ahead of the rod, along its velocity, at which Centre places the clash.
        /// </summary>
        private const float RodTip = 1.94f;

        /// <summary>
        /// Accessors for private ToolPin fields, resolved once when the class is first used and
        /// then read by Spent without a reflection lookup per call.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<ToolPin, bool> wasDeflected =
            HarmonyLib.AccessTools.FieldRefAccess<ToolPin, bool>("wasDeflected");
        static readonly HarmonyLib.AccessTools.FieldRef<ToolPin, bool> tinked =
            HarmonyLib.AccessTools.FieldRefAccess<ToolPin, bool>("tinked");
        /// <summary>
        /// Wheel reach per object, filled by the first Front call for that wheel and returned
        /// unchanged afterwards, even if its renderer changes.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<GameObject, float> fronts =
            new System.Collections.Generic.Dictionary<GameObject, float>();
        // Every part of a pin may have a collider; only one of them is the clash box.
        static readonly System.Collections.Generic.Dictionary<ToolPin, Collider2D> clashBoxes =
            new System.Collections.Generic.Dictionary<ToolPin, Collider2D>();

        // NailClash is not public, so it is reached by reflection.
        static readonly MethodInfo nailClash =
            HarmonyLib.AccessTools.Method(typeof(DamageHero), "NailClash");

        /// <summary>
        /// The first match wins, so the order of checks decides overlaps: an object with a ToolPin
        /// is a Pin whatever its name, and a name matching no prefix gives null. go must not be
        /// null, since its name is read first.
        /// </summary>
        public static Kind? Sort(GameObject go)
        {
            string name = go.name;
            if (go.GetComponent<ToolPin>() != null) return Kind.Pin;
            if (go.GetComponent<ToolBoomerang>() != null) return Kind.Claw;
            if (go.GetComponent<ToolRing>() != null) return Kind.Ring;
            if (go.GetComponent<EnemyBullet>() != null) return Kind.Shot;
            if (go.GetComponent<SimpleProjectile>() != null) return Kind.Bead;
            if (go.GetComponent<ClockworkHatchling>() != null) return Kind.Cogfly;
            if (name.StartsWith("Hero Conch Projectile")) return Kind.Conch;
            if (name.StartsWith("Tool Bomb")) return Kind.Bomb;
            // The bola itself, not the ball riding it.
            if (name.StartsWith("Tool Lightning Bola") && !name.Contains("Ball")) return Kind.Bola;
            if (name.StartsWith("Tool Wheel")) return Kind.Wheel;
            // The spine before the shard: both names start with "Tool Barb".
            if (name.StartsWith("Tool Barb Spine")) return Kind.Spine;
            if (name.StartsWith("Tool Barb")) return Kind.Shard;
            if (name.StartsWith("Flea Brew Bottle")) return Kind.Brew;
            if (name.StartsWith("Tool Lightning Rod")) return Kind.Rod;
            if (name.StartsWith("Lightning Bola Ball")) return Kind.BolaBall;
            if (name.StartsWith("Tool Tack")) return Kind.Tack;
            return null;
        }

        /// <summary>
        /// Returns the first machine in component order that matches; for a brew that may be either
        /// "Control" or "Bomb Control". Null when none matches, and the callers here guard for it.
        /// </summary>
        public static PlayMakerFSM Control(GameObject go, Kind kind)
        {
            foreach (var f in go.GetComponents<PlayMakerFSM>())
                if (f.FsmName == "Control" ||
                    // the brew's life is run by its "Bomb Control"
                    (kind == Kind.Brew && f.FsmName == "Bomb Control")) return f;
            return null;
        }

        // Whether the tool is in a state in which it can still be met.
        public static bool Takes(Kind kind, PlayMakerFSM control, DamageEnemies dmg = null)
        {
            // A missing machine reads as an empty state name, which fails every named check.
            // Wheel, Rod, Shard, Bola and Spine then answer false, while Tack answers true because
            // "" is not among its ending states. Cogfly ignores the machine and asks whether its
            // DamageEnemies is live.
            string s = control != null ? control.ActiveStateName : "";
            switch (kind)
            {
                case Kind.Wheel:  return s == "Spin Ground" || s == "Spin Wall" || s == "Air";
                case Kind.Rod:    return s == "Travel";
                case Kind.Cogfly: return dmg != null && dmg.isActiveAndEnabled;
                case Kind.Shard:  return s == "Fly" || s == "Stick" || s == "Wait To Set Attack Layer";
                case Kind.Bola:   return s == "Air";
                case Kind.Spine:  return s == "Fire";
                case Kind.Tack:   return !(s == "Tornado Blast Away" || s == "Break" || s == "Lava Break" || s == "Recycle");
                default:          return true;
            }
        }

        // A pin that was already deflected or tinked.
        public static bool Spent(ToolPin pin) => wasDeflected(pin) || tinked(pin);

        // The point the clash is placed at.
        public static Vector3 Centre(GameObject go, Kind kind, ToolPin pin, Vector2 v)
        {
            // A pin uses its clash box centre, keeping the object's own z.
            if (pin != null)
            {
                Bounds c = ClashBox(pin);
                return new Vector3(c.center.x, c.center.y, go.transform.position.z);
            }
            // sqrMagnitude above 1 means speed above 1. For example, v = (3, 0) puts the point at
            // position + (1.94, 0). A slower rod stays at its position, since its heading is too
            // uncertain to normalize.
            if (kind == Kind.Rod && v.sqrMagnitude > 1f)
                return go.transform.position + (Vector3)(v.normalized * RodTip);
            return go.transform.position;
        }

        // How far the tool reaches ahead of its position.
        public static float Front(GameObject go, Kind kind, Vector2 v, bool fromBurst)
        {
            // The reach is SpineFront times the cosine of the heading. For example, v = (3, 4)
            // gives 1.78 * 3 / 5 = 1.068. The reach is zero when the spine comes from a burst or
            // moves slower than 1.
            if (kind == Kind.Spine) return fromBurst || v.sqrMagnitude < 1f ? 0f : SpineFront * Mathf.Abs(v.x) / v.magnitude;
            // Only spines and wheels reach ahead; every other kind uses its position.
            if (kind != Kind.Wheel) return 0f;
            if (!fronts.TryGetValue(go, out float f))
            {
                // The renderer's edge, clamped.
                Renderer r = go.GetComponent<Renderer>();
                // Half the renderer's width, clamped to 0.5 to 1.6, so an extent of 2.0 gives 1.6.
                // A wheel with no renderer gets 1.2.
                f = r != null ? Mathf.Clamp(r.bounds.extents.x, 0.5f, 1.6f) : 1.2f;
                fronts[go] = f;
            }
            return f;
        }

        // The pin's clash collider: the first one on layer 16 among its parts, else its own.
        // While that collider is off, a fixed box around the pin stands in for it.
        public static Bounds ClashBox(ToolPin pin)
        {
            // The search is repeated when there is no entry or the cached collider has been
            // destroyed, which Unity's == null reports.
            if (!clashBoxes.TryGetValue(pin, out Collider2D c) || c == null)
            {
                // TryGetValue may have left a destroyed collider in c, so c is reset before the
                // search.
                c = null;
                foreach (Collider2D x in pin.GetComponentsInChildren<Collider2D>(true))
                    if (x.gameObject.layer == 16) { c = x; break; }
                // The object cast tests the plain reference and skips Unity's null overload. When
                // the pin has no collider at all, null is stored and the search runs again on each
                // call.
                if ((object)c == null) c = pin.GetComponent<Collider2D>();
                clashBoxes[pin] = c;
            }
            // The fixed box is centred on the pin and has zero depth.
            if (c != null && c.enabled && c.gameObject.activeInHierarchy) return c.bounds;
            return new Bounds(pin.transform.position, new Vector3(1.68f, 0.7f, 0f));
        }

        // The tool must not hurt her for a hit her weapon met.
        public static void Spare(Kit k, DamageEnemies dmg)
        {
            // Unlike Prevent, this covers each of her colliders as well as her hit responder, and
            // it sends no parry. It also cancels lag hits already queued from this tool's object.
            if (k.Health == null) return;
            dmg.PreventDamage((IHitResponder)k.Health);
            foreach (Collider2D c in k.Health.GetComponents<Collider2D>())
                dmg.PreventDamage(c);
            k.Health.CancelLagHitsForSource(dmg.gameObject);
        }

        // Whether the tool's Control is in a state that answers a break.
        public static bool Armed(PlayMakerFSM control)
        {
            // With no machine the answer is false. Any state not listed, including names unknown
            // here, counts as armed.
            if (control == null) return false;
            string s = control.ActiveStateName;
            return s != "Init" && s != "Poison?" && s != "Reset Colour" && s != "Pause Frame" &&
                   s != "Fly" && s != "Settle";
        }

        // BREAK, and the sideways speed taken away.
        public static void WheelBreak(PlayMakerFSM control, Rigidbody2D rb)
        {
            control?.SendEvent("BREAK");
            // Only the horizontal speed is zeroed; the vertical speed is kept.
            if (rb != null) rb.linearVelocity = new Vector2(0f, rb.linearVelocity.y);
        }

        /// <summary>
        /// Runs the tool's own break for its kind. The flourish flag picks a deflect over a break
        /// for a pin and skips the shard's LAVA event. The sign of side picks the bomb's tink
        /// direction.
        /// </summary>
        public static void React(Kit k, Kind kind, GameObject go, PlayMakerFSM control,
            Rigidbody2D rb, float side, bool flourish)
        {
            switch (kind)
            {
                case Kind.Pin:
                {
                    ToolPin pin = go.GetComponent<ToolPin>();
                    if (pin != null) { if (flourish) pin.Deflect(); else pin.Break(); }
                    break;
                }
                case Kind.Claw:
                    ToolBoomerang c = go.GetComponent<ToolBoomerang>();
                    if (c != null) c.Break();
                    // The reject sound plays even when no ToolBoomerang is found.
                    k.Sfx("hornet_hit_reject_dull", UnityEngine.Random.Range(0.9f, 1.1f));
                    break;
                case Kind.Ring:
                    go.GetComponent<ToolRing>()?.Break();
                    break;
                case Kind.Conch:
                    if (rb != null) rb.linearVelocity = Vector2.zero;
                    control?.SendEvent("BREAK");
                    // Either a ricochet or a wall impact.
                    k.Sfx(UnityEngine.Random.value < 0.5f ? "conch_projectile_ricochet" : "driller_boss_projectile_hit_wall",
                          UnityEngine.Random.Range(0.95f, 1.05f));
                    break;
                case Kind.Bomb:
                    // By the side it was hit from.
                    if (control != null) control.SendEvent(side > 0 ? "TINK RIGHT" : "TINK LEFT");
                    break;
                case Kind.Bola:
                    control?.SendEvent("BREAK");
                    k.Sfx("sword_hit_reject", UnityEngine.Random.Range(0.85f, 1.15f));
                    break;
                case Kind.BolaBall:
                    control?.SendEvent("TORNADO");
                    k.Sfx("sword_hit_reject", UnityEngine.Random.Range(0.85f, 1.15f));
                    break;
                case Kind.Wheel:
                    WheelBreak(control, rb);
                    break;
                case Kind.Shot:
                    go.GetComponent<EnemyBullet>()?.Break();
                    SilkStruck(k);
                    // The rock particles it leaves behind are stopped with it.
                    StopRocks(go.transform, out _);
                    break;
                case Kind.Bead:
                    go.GetComponent<SimpleProjectile>()?.Break();
                    break;
                case Kind.Cogfly:
                    if (rb != null) rb.linearVelocity = Vector2.zero;
                    go.GetComponent<ClockworkHatchling>()?.Break();
                    break;
                case Kind.Shard:
                    k.Sfx("hero_parry", 1.15f);
                    // With flourish, the shard only gets the parry sound and stays in its current
                    // state.
                    if (!flourish && control != null) control.SendEvent("LAVA");
                    break;
                case Kind.Spine:
                {
                    // Thunked with no collider to stick to.
                    if (control != null)
                    {
                        var col = control.FsmVariables.FindFsmGameObject("Thunked Collider");
                        if (col != null) col.Value = null;
                        control.SendEvent("THUNK");
                    }
                    break;
                }
                case Kind.Brew:
                    // Idle smashes, anything else takes the lava break.
                    if (control != null) control.SendEvent(control.ActiveStateName == "Idle"
                        ? "SMASH" : "LAVA");
                    break;
                case Kind.Rod:
                    if (rb != null) rb.linearVelocity = Vector2.zero;
                    control?.SendEvent("TORNADO");
                    k.Sfx("hornet_hit_reject_dull", UnityEngine.Random.Range(0.9f, 1.1f));
                    k.Sfx("tink_option_02");
                    break;
                case Kind.Tack:
                {
                    // A tack without FSMBreakOnContact is left as it is.
                    if (!(go.GetComponent<FSMBreakOnContact>() is FSMBreakOnContact burst)) break;
                    burst.Break();
                    break;
                }
            }
        }

        private static void SilkStruck(Kit k)
        {
            // Unity's integer Random.Range excludes its maximum, so this picks wraith_damage_1 or
            // wraith_damage_2.
            k.Sfx($"wraith_damage_{UnityEngine.Random.Range(1, 3)}", UnityEngine.Random.Range(0.75f, 1.25f));
        }

        // The clash where her weapon met the tool: a small spark and a clang for a lace or
        // many tools at once, the small spark for a bead, else the full clash.
        public static void Present(Kit k, Kind kind, DamageEnemies dmg, GameObject blade,
            Vector3 at, float side, bool many, bool first, bool lace = false)
        {
            // Three paths. A lace gets a small spark at a random angle and, for clanging kinds, a
            // clang. A bead or a group gets a small spark, with a random angle and clang only for
            // a group. Anything else takes the full Clash.
            if (lace)
            {
                Prevent(k, kind, dmg);
                GameObject spark = GlobalSettings.Effects.NailClashParryEffectSmall.Spawn(at);
                if (spark != null) spark.transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
                if (Clangs(kind))
                    k.Sfx("pinstress_clash", UnityEngine.Random.Range(0.85f, 1.15f));
            }
            else if (kind == Kind.Bead || many)
            {
                Prevent(k, kind, dmg);
                GameObject spark = GlobalSettings.Effects.NailClashParryEffectSmall.Spawn(at);
                if (many)
                {
                    if (spark != null) spark.transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
                    if (Clangs(kind))
                        k.Sfx("pinstress_clash", UnityEngine.Random.Range(0.85f, 1.15f));
                }
                // The first flag gates the effects that are not per tool: the parry sound, the
                // shake and PARRIED.
                if (first)
                {
                    // Reaching this with many false means the kind is Bead, which clangs, so a
                    // lone bead plays the parry sound at the blade.
                    if (Clangs(kind) && !many)
                        GlobalSettings.Effects.NailClashParrySound.SpawnAndPlayOneShot(blade.transform.position, null);
                    if (many)
                    {
                        DamageHero dh = blade.GetComponent<DamageHero>();
                        if (dh != null)
                        {
                            GlobalSettings.Effects.NailClashTinkShake.DoShake(dh, false);
                            if (GameClashes(kind))
                                FSMUtility.SendEventToGameObject(blade, "PARRIED", false);
                        }
                    }
                }
            }
            else
            {
                Clash(k, kind, dmg, blade, at, side);
            }
        }

        /// <summary>
        /// Does nothing without a DamageEnemies or her Health. Only her hit responder is protected,
        /// not her colliders. Pin, claw and ring are also told they were parried.
        /// </summary>
        private static void Prevent(Kit k, Kind kind, DamageEnemies dmg)
        {
            if (dmg == null || k.Health == null) return;
            dmg.PreventDamage((IHitResponder)k.Health);
            k.Health.CancelLagHitsForSource(dmg.gameObject);
            if (GameClashes(kind)) dmg.SendParried(true);
        }

        // Whether the clash sound is played for this kind; the others have a sound of their own.
        public static bool Clangs(Kind kind)
        {
            // Of the sixteen kinds, only Pin, Ring, Wheel, Bead, Cogfly and Tack clang.
            switch (kind)
            {
                case Kind.Claw:
                case Kind.Conch:
                case Kind.Bomb:
                case Kind.Bola:
                case Kind.Shot:
                case Kind.Shard:
                case Kind.Spine:
                case Kind.Brew:
                case Kind.Rod:
                case Kind.BolaBall:
                    return false;
                default:
                    return true;
            }
        }

        // The pin, the claw and the ring are parried as the game parries them.
        private static bool GameClashes(Kind kind) =>
            kind == Kind.Pin || kind == Kind.Claw || kind == Kind.Ring;

        private static void Clash(Kit k, Kind kind, DamageEnemies dmg, GameObject blade, Vector3 at, float side)
        {
            Prevent(k, kind, dmg);
            // Only Pin and Ring both clang and are clashed by the game, so only they reach
            // NailClash. Of the game-clashed kinds, only Claw takes this branch and sends PARRIED
            // to the blade and its parent.
            if (!Clangs(kind) || !GameClashes(kind))
            {
                DamageHero dh = blade.GetComponent<DamageHero>();
                // Without a DamageHero on the blade, no effect is shown, though the damage was
                // already prevented.
                if (dh == null) return;
                GlobalSettings.Effects.NailClashTinkShake.DoShake(dh, false);
                if (Clangs(kind))
                    GlobalSettings.Effects.NailClashParrySound.SpawnAndPlayOneShot(blade.transform.position, null);
                GlobalSettings.Effects.NailClashParryEffect.Spawn(at);
                if (GameClashes(kind))
                {
                    FSMUtility.SendEventToGameObject(blade, "PARRIED", false);
                    if (blade.transform.parent)
                        FSMUtility.SendEventToGameObject(blade.transform.parent.gameObject, "PARRIED", false);
                }
                return;
            }
            // The game's own nail clash on her weapon.
            DamageHero hero = blade.GetComponent<DamageHero>();
            if (hero == null || nailClash == null) return;
            // The tool's own hit direction is used when there is one. Otherwise a positive side
            // gives 180 and anything else gives 0.
            float direction = dmg != null ? dmg.direction : side > 0f ? 180f : 0f;
            // NailClash is called with the direction, the tag "Untagged" and the clash point. A
            // returned IEnumerator is started as a coroutine through k.Mover.
            if (nailClash.Invoke(hero, new object[] { direction, "Untagged", at }) is IEnumerator routine)
                k.Mover.StartCoroutine(routine);
        }

        // Stops and clears the rock particles under root; counts the systems stopped and,
        // in alive, the particles they held.
        public static int StopRocks(Transform root, out int alive)
        {
            // Rock systems are found by the name prefix of their material. The alive count
            // includes particles of every rock system, while stopped counts only those that were
            // playing or still held particles.
            int stopped = 0;
            alive = 0;
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                Material m = ps.GetComponent<ParticleSystemRenderer>()?.sharedMaterial;
                // The shared material is read, so no per-renderer material copy is made.
                if (m == null || !m.name.StartsWith("Particle_rocks")) continue;
                alive += ps.particleCount;
                if (ps.isPlaying || ps.particleCount > 0)
                {
                    // StopEmittingAndClear and Clear(true) both act on child systems too, so no
                    // particles are left on screen.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.Clear(true);
                    stopped++;
                }
            }
            return stopped;
        }
    }
}
