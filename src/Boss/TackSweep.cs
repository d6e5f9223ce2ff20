/*
 * Stops thrown tacks from hurting her while she dashes, and gives back their damage later. Build
 * attaches one Sweeper to her body. Each physics step, the Sweeper first runs Keep over the tacks
 * it has defused. Then, only while a travel frame is drawn and she moves at least 3 units per
 * second, it sweeps a box grown from her hurtbox along her velocity. Each tack in that box has its
 * damage stored in inert and set to zero, and gets TORNADO. Bind sets how many physics steps ahead
 * the sweep reaches. inert is the state shared by the sweep, Keep and OnDestroy.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BossKit.Core;
using BossKit.Fight;
using UnityEngine;

namespace Vespa.Boss;

// While she lunges, tacks in her path are sent TORNADO and kept at zero damage until they are gone.
internal sealed class TackSweep : Part<Kit> {
    public override string Name => "Tack Sweep";

    /// <summary>
    /// A high execution order makes this FixedUpdate run after scripts with default order.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    private sealed class Sweeper : MonoBehaviour {
        public Kit K;
        private Rigidbody2D rb;
        // Each defused tack's damage, given back once it is no longer active.
        private readonly Dictionary<DamageEnemies, int> inert = [];
        /// <summary>
        /// A scratch list, because entries can't be removed from inert while it is enumerated.
        /// </summary>
        private readonly List<DamageEnemies> done = [];

        private void FixedUpdate() {
            // Keep runs before the lunge check, so damage is given back even when she is not
            // dashing.
            Keep();
            if (!Sweep(out Rect box, out _)) return;
            about.Clear();
            // Every tack collider, triggers too, in the sweep grown by one.
            Physics2D.OverlapArea(box.min - Vector2.one, box.max + Vector2.one, TackLayers, about);
            seen.Clear();
            foreach (var c in about) {
                GameObject g = c != null ? TackOf(c.transform) : null;
                // seen stops a tack with several colliders from being handled twice in one step.
                if (g == null || !seen.Add(g) || !g.activeInHierarchy) continue;
                var d = g.GetComponent<DamageEnemies>();
                // A defused tack has no damage left to lose; bumping it again would only restart its cleanup.
                if (d != null && inert.ContainsKey(d)) continue;
                // Broken tacks are left alone, and so are those outside the sweep.
                if (BladeBreak.Broken(g) || !box.Overlaps(Box(g))) continue;
                if (d != null) {
                    // Example: a tack dealing 7 stores 7 and drops to 0.
                    inert[d] = d.damageDealt;
                    d.damageDealt = 0;
                }
                // Only the first FSM named Control gets the event.
                foreach (var pfsm in g.GetComponents<PlayMakerFSM>())
                    if (pfsm.FsmName == "Control") {
                        pfsm.SendEvent("TORNADO");
                        break;
                    }
            }
        }

        // The tack is the body's root; the overlap can be a collider on a child of it.
        private static GameObject TackOf(Transform t) {
            // Walks up from the collider itself to the first ancestor that is both named like a
            // tack and has a break-range handler.
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("Tool Tack") && t.GetComponent<ToolBreakRangeHandler>() != null) return t.gameObject;
            return null;
        }

        private bool Sweep(out Rect sweep, out Vector2 v) {
            sweep = default;
            v = Vector2.zero;
            if (K == null || K.Anim == null || K.Anim.Sprite == null || K.Anim.Sprite.CurrentSprite == null) return false;
            if (!Lunging(K.Anim.Sprite.CurrentSprite.name)) return false;
            if (rb == null) rb = GetComponent<Rigidbody2D>();
            // The mover's own last placement, else the body's velocity.
            v = K.Mover.Placed != Vector2.zero ? K.Mover.Placed : rb != null ? rb.linearVelocity : Vector2.zero;
            if (v.magnitude < 3f || K.Health == null) return false;
            if (!Hurtbox(K.Health.gameObject, out Rect hero)) return false;
            // Reaching down to at least two below her position.
            hero = Rect.MinMaxRect(hero.xMin, Mathf.Min(hero.yMin, K.Self.transform.position.y - 2f), hero.xMax, hero.yMax);
            // Example: velocity (20, 0), fixedDeltaTime 0.02 and ahead 2 give a shift of 0.8. The
            // sweep then runs from the hurtbox's left edge to its right edge plus 0.8, padded by
            // 0.2 on every side.
            Vector2 shift = v * Time.fixedDeltaTime * ahead.Value;
            sweep = Rect.MinMaxRect(Mathf.Min(hero.xMin, hero.xMin + shift.x) - 0.2f, Mathf.Min(hero.yMin, hero.yMin + shift.y) - 0.2f,
                                    Mathf.Max(hero.xMax, hero.xMax + shift.x) + 0.2f, Mathf.Max(hero.yMax, hero.yMax + shift.y) + 0.2f);
            return true;
        }

        private static Rect Box(GameObject g) {
            var col = g.GetComponent<Collider2D>();
            // With no enabled collider, a 0.7 by 1.3 box centred on the tack's position stands in.
            return col != null && col.enabled ? Rect.MinMaxRect(col.bounds.min.x, col.bounds.min.y, col.bounds.max.x, col.bounds.max.y)
                : new Rect(g.transform.position.x - 0.35f, g.transform.position.y - 0.65f, 0.7f, 1.3f);
        }

        // Frames 4 to 8 of the dash attack: the travel frames.
        private static bool Lunging(string drawing) =>
            drawing.Length == "attack_dash0004".Length && drawing.StartsWith("attack_dash000") &&
            drawing[drawing.Length - 1] >= '4' && drawing[drawing.Length - 1] <= '8';

        // Her hurtbox: the bounds of all enabled colliders on her body.
        private static bool Hurtbox(GameObject body, out Rect r) {
            // Returns false when no collider is enabled, and then no sweep runs.
            r = default;
            bool any = false;
            foreach (var c in body.GetComponents<Collider2D>()) {
                if (!c.enabled) continue;
                Rect b = Rect.MinMaxRect(c.bounds.min.x, c.bounds.min.y, c.bounds.max.x, c.bounds.max.y);
                r = any ? Rect.MinMaxRect(Mathf.Min(r.xMin, b.xMin), Mathf.Min(r.yMin, b.yMin), Mathf.Max(r.xMax, b.xMax), Mathf.Max(r.yMax, b.yMax)) : b;
                any = true;
            }
            return any;
        }

        private static readonly ContactFilter2D TackLayers = new ContactFilter2D {
            useTriggers = true, useLayerMask = true, layerMask = 655360,
        };
        private readonly List<Collider2D> about = [];
        private readonly HashSet<GameObject> seen = [];

        // Active defused tacks stay at zero damage; inactive ones get theirs back, and destroyed ones are forgotten.
        private void Keep() {
            done.Clear();
            foreach (var kv in inert)
                if (kv.Key == null) done.Add(kv.Key);
                else if (kv.Key.gameObject.activeInHierarchy) kv.Key.damageDealt = 0;
                else {
                    kv.Key.damageDealt = kv.Value;
                    done.Add(kv.Key);
                }
            foreach (var d in done) inert.Remove(d);
        }

        /// <summary>
        /// Hands all recorded damage back, so no tack is left harmless once the Sweeper is gone.
        /// </summary>
        private void OnDestroy() {
            foreach (var kv in inert)
                if (kv.Key != null) kv.Key.damageDealt = kv.Value;
            inert.Clear();
        }
    }

    private static ConfigEntry<int> ahead;
    public override void Bind(ConfigFile config) {
        // The number of physics steps of velocity that the sweep reaches ahead, from 1 to 6.
        ahead = config.Bind("Proto: Dash", "TackSweepAhead", 2, new ConfigDescription("",
            new AcceptableValueRange<int>(1, 6), []));
    }
    public override void Build(Kit k) {
        // An existing Sweeper is reused, so rebuilding doesn't stack a second one.
        var s = k.Self.GetComponent<Sweeper>();
        if (s == null) s = k.Self.AddComponent<Sweeper>();
        s.K = k;
    }
}
