/*
 * Breaks the player's thrown tools when an active boss blade touches them, in the way the config
 * setting picks. Each fixed step, every Blade component does the same sequence. It first has Guard
 * turn off the game's own collision between the lit blades and nearby tools. It then gathers the
 * tools its collider overlaps plus those Reaching says it will meet this step, turns each wanted
 * one into a Took through Pick, and hands the batch to Show, which presents the hit and calls End
 * for each tool's reaction. All state lives in static fields shared by every blade: broken tools
 * with their zeroed damage, batted bombs, and ignored collider pairs. Keeper runs before the
 * blades each fixed step and releases entries whose tool is gone, restoring damage, detectors and
 * collisions; it restores all of them when destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BossKit;
using BossKit.Fight;
using BossKit.Fight.Movement;
using TeamCherry.NestedFadeGroup;
using HarmonyLib;
using Silksong.FsmUtil;
using UnityEngine;

namespace Vespa.Boss;

// Her clashing blades break Hornet's tools on contact, each by the tool's own break (ToolBreak).
// A blade checks the tools it overlaps, or will reach within the fixed frame, and breaks them in one batch.
internal sealed class BladeBreak : Part<Kit>
{
    /// <summary>
    /// Counts strikes. Blade.FixedUpdate bumps it when no blade has been lit for more than 4.5
    /// fixed steps, so one continuous swing across several blades counts as one strike.
    /// </summary>
    private static int strike;
    /// <summary>
    /// How many tools have been presented in the current strike; Show resets it to zero when strike
    /// changes and uses it to choose small sparks and the first-hit extras.
    /// </summary>
    private static int stepShown;

    /// <summary>
    /// Set by Bind and null before that, which Blade.FixedUpdate reads as Off.
    /// </summary>
    private static ConfigEntry<string> mode = null;
    /// <summary>
    /// Tools whose damage is held at zero, keyed by the tool's object; an entry lives until Keeper
    /// finds the object destroyed or inactive, then its damage is given back. Batted bombs never
    /// enter this map.
    /// </summary>
    private static readonly Dictionary<GameObject, Took> broken = new Dictionary<GameObject, Took>();
    /// <summary>
    /// Batted bombs whose Enemy Detector is kept off; Wants refuses a bomb already here, so a bomb
    /// is batted once until Keeper drops it.
    /// </summary>
    private static readonly Dictionary<GameObject, Bat> batted = new Dictionary<GameObject, Bat>();
    /// <summary>
    /// Fixed time a blade was last lit; starting far in the past makes the first lit blade open a
    /// new strike.
    /// </summary>
    private static float litAt = -99f;
    /// <summary>
    /// Scratch list Keeper fills with keys to remove, since a dictionary cannot be changed while it
    /// is enumerated.
    /// </summary>
    private static readonly List<GameObject> gone = new List<GameObject>();
    /// <summary>
    /// The Tooks picked by one blade in one fixed step, cleared and refilled each time.
    /// </summary>
    private static readonly List<Took> batch = new List<Took>();
    /// <summary>
    /// Strike that stepShown belongs to; starting at -1 makes the first Show always reset the
    /// count.
    /// </summary>
    private static int shownStrike = -1;

    /// <summary>
    /// Query filter shared by every overlap in this class: trigger colliders are included, and only
    /// objects on the masked layers are returned.
    /// </summary>
    internal static readonly ContactFilter2D filter = new ContactFilter2D
    {
        useTriggers = true,
        useLayerMask = true,
        layerMask = (1 << 16) | (1 << 17) | (1 << 19) | (1 << 31)
    };

    /// <summary>
    /// For each tool: its colliders to keep apart from blades, and every (tool collider, blade
    /// collider) pair set to ignore, so ClashOn can turn exactly those pairs back on.
    /// </summary>
    private static readonly Dictionary<GameObject, (List<Collider2D> Colliders, HashSet<(Collider2D, Collider2D)> Pairs)> clashOff =
        new Dictionary<GameObject, (List<Collider2D> Colliders, HashSet<(Collider2D, Collider2D)> Pairs)>();
    /// <summary>
    /// Enabled colliders of the lit blades, rebuilt by Guard once per fixed step and read by
    /// ClashOff.
    /// </summary>
    private static readonly List<Collider2D> lit = new List<Collider2D>();
    /// <summary>
    /// Fixed time Guard last ran, so only the first blade of each step does the work.
    /// </summary>
    private static float guardedAt = -99f;
    /// <summary>
    /// Colliders found in Guard's padded area.
    /// </summary>
    private static readonly List<Collider2D> about = new List<Collider2D>();
    /// <summary>
    /// Tools already checked in the current Guard pass, so a tool with several colliders is handled
    /// once.
    /// </summary>
    private static readonly HashSet<GameObject> guarded = new HashSet<GameObject>();
    /// <summary>
    /// Reads the private willBreak field of ClockworkHatchling; Wants skips a Cogfly whose field is
    /// true.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClockworkHatchling, bool> cogflyBreaking =
        AccessTools.FieldRefAccess<ClockworkHatchling, bool>("willBreak");
    /// <summary>
    /// Wanted tool colliders near a blade, filled by Near and read at once by Reaching or MoreDue;
    /// each call of Near overwrites it.
    /// </summary>
    private static readonly List<Collider2D> near = new List<Collider2D>();
    /// <summary>
    /// Raw overlap results for Near before they are filtered.
    /// </summary>
    private static readonly List<Collider2D> overlaps = new List<Collider2D>();

    public override string Name => "Blade Break";

    /// <summary>
    /// AcceptableValueList limits the setting to the four modes that Takes and the blades switch
    /// on.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        mode = config.Bind<string>("3. Boss", "ToolsOnBlades", "Every", new ConfigDescription(
            "Her clashing blades break Hornet's tools on contact. This sets what one of her clashing blades (the lance of both dashes, the double slash's cuts, the DP's spin, the charge slash's strokes, her stab, upcut, back cuts and crash dive, the ultimate's) does to a red tool it touches, each by the tool's own break, met as her flourish meets it (its states, its spark, its sounds). Every: all of them: pins and claws broken, the ring broken, the Conchcutter, the Voltvessels ball and the saw by their BREAK, the split balls and the rod (in flight) by their TORNADO, the Cogfly (attacking) broken, silkshots and beads broken, spines by their THUNK, the Flea Brew smashed, tacks by their own break (her lance only those still flying or settling: her dash leaves an armed one to its sweep), the Sting Shard (flying, coming to rest or armed) burst as on her flourish, its spines harmless; the Pimpillo batted (TINK, counted as Hornet's hit), once until it comes back at her; the Weaver Silkshot's beam, the snares and a planted rod let be. Small: only the pins, claws, the ring, the Conchcutter, silkshots, beads and the Cogfly. Flourish: what her flourish parry does to each (pins glanced, the shard burst with its spines harmless, her needle's sounds). Off: only the game's own clash (it glances a pin; every other tool passes through her blade).",
            new AcceptableValueList<string>("Every", "Small", "Flourish", "Off")));
    }

    public override void Build(Kit k)
    {
        // GetComponent finds any existing Keeper, so repeated Build calls leave a single Keeper
        // and point it at the newest kit.
        Keeper keeper = k.Self.GetComponent<Keeper>();
        if (keeper is null)
        {
            keeper = k.Self.AddComponent<Keeper>();
        }
        keeper.K = k;
    }

    /// <summary>
    /// True from a tool's first Hold until Keeper drops it after the tool is destroyed or
    /// deactivated; batted bombs never count.
    /// </summary>
    public static bool Broken(GameObject go)
    {
        return broken.ContainsKey(go);
    }

    /// <summary>
    /// First filter, by mode and kind alone; Off and any other string take nothing. Example: in
    /// Small a Tack returns false, while in Flourish a Tack or a Pin returns false and every other
    /// kind true.
    /// </summary>
    private static bool Takes(string m, ToolBreak.Kind kind)
    {
        switch (m)
        {
            case "Every":
                return true;
            case "Small":
                return kind is ToolBreak.Kind.Pin or ToolBreak.Kind.Claw or ToolBreak.Kind.Ring or ToolBreak.Kind.Conch
                    or ToolBreak.Kind.Shot or ToolBreak.Kind.Bead or ToolBreak.Kind.Cogfly;
            case "Flourish":
                return !(kind == ToolBreak.Kind.Pin || kind == ToolBreak.Kind.Tack);
            default:
                return false;
        }
    }

    /// <summary>
    /// Prefers the tool's own DamageEnemies, then the first one among its children, inactive ones
    /// included; the result may be null.
    /// </summary>
    private static DamageEnemies Damager(GameObject go)
    {
        return go.GetComponent<DamageEnemies>() ?? go.GetComponentInChildren<DamageEnemies>(true);
    }

    // Takes the tool's damage away until it is gone, keeping what it dealt to give back.
    private static Took Hold(Kit k, GameObject go, ToolBreak.Kind kind)
    {
        // Builds the record with the tool's control FSM and body; Done stays false until Pick
        // marks it.
        Took took = new Took { Go = go, Kind = kind, Control = ToolBreak.Control(go, kind), Rb = go.GetComponent<Rigidbody2D>() };
        took.Dmg = Damager(go);
        // Zeroes damage on every DamageEnemies under the tool, inactive ones too, but remembers
        // only nonzero values, so Let never writes back a zero. Example: children dealing 5 and 0
        // give Held = one pair (first, 5), and both now deal 0.
        foreach (DamageEnemies dmg in go.GetComponentsInChildren<DamageEnemies>(true))
        {
            if (dmg.damageDealt != 0)
            {
                took.Held.Add((dmg, dmg.damageDealt));
            }
            dmg.damageDealt = 0;
        }
        if (took.Dmg != null)
        {
            ToolBreak.Spare(k, took.Dmg);
        }
        // The indexer replaces any earlier record for the same object.
        broken[go] = took;
        return took;
    }

    // Once per fixed frame: keeps the game's own clash off the tools her lit blades are about to break.
    private static void Guard(Kit k, string m)
    {
        // Every Blade calls this each fixed step; the first call of a step does the work for all
        // of them.
        if (guardedAt == Time.fixedTime)
        {
            return;
        }
        guardedAt = Time.fixedTime;
        lit.Clear();
        // Only Blade components on active objects, and only their enabled colliders, count as lit.
        foreach (Blade blade in k.Self.GetComponentsInChildren<Blade>(false))
        {
            Collider2D col = blade.GetComponent<Collider2D>();
            if (col is not null && col.enabled)
            {
                lit.Add(col);
            }
        }
        if (lit.Count == 0)
        {
            return;
        }
        // Unites all lit blade bounds, then pads the area by how far things can move in one step.
        // Example: her speed 10 and a fixed step of 0.02 give pad = (10 + 70) * 0.02 + 1 = 2.6 on
        // each side.
        Bounds bounds = lit[0].bounds;
        foreach (Collider2D col in lit)
        {
            bounds.Encapsulate(col.bounds);
        }
        Rigidbody2D body = k.Self.GetComponent<Rigidbody2D>();
        // Her velocity is Mover.Placed when that is nonzero, else the body's velocity, else zero.
        Vector2 her = k.Mover.Placed != Vector2.zero ? k.Mover.Placed : body != null ? body.linearVelocity : Vector2.zero;
        float pad = (her.magnitude + 70f) * Time.fixedDeltaTime + 1f;
        about.Clear();
        Physics2D.OverlapArea((Vector2)bounds.min - new Vector2(pad, pad), (Vector2)bounds.max + new Vector2(pad, pad), filter, about);
        guarded.Clear();
        foreach (Collider2D col in about)
        {
            // guarded.Add runs before Takes, so a tool is checked once per pass even when the mode
            // refuses it.
            if (col != null && Tool(col, out GameObject go, out ToolBreak.Kind kind) && guarded.Add(go) && Takes(m, kind))
            {
                // Only Pin, Claw and Ring lose their layer-16 colliders, and Shard its Projectile
                // Detector; other kinds keep their collisions with the blades.
                if (kind is ToolBreak.Kind.Pin or ToolBreak.Kind.Claw or ToolBreak.Kind.Ring)
                {
                    ClashOff(go, false);
                }
                else if (kind == ToolBreak.Kind.Shard)
                {
                    ClashOff(go, true);
                }
            }
        }
    }

    /// <summary>
    /// Sets each chosen collider of the tool to ignore every lit blade collider and records the
    /// pair. The collider list is built once per tool and cached, while pairs grow as new blades
    /// light up, and the set keeps out repeats. Inactive tools are left alone.
    /// </summary>
    private static void ClashOff(GameObject go, bool sensor = false)
    {
        if (!go.activeInHierarchy)
        {
            return;
        }
        if (!clashOff.TryGetValue(go, out var entry))
        {
            List<Collider2D> colliders = new List<Collider2D>();
            foreach (Collider2D col in go.GetComponentsInChildren<Collider2D>(true))
            {
                if (sensor ? col.gameObject.name == "Projectile Detector" : col.gameObject.layer == 16)
                {
                    colliders.Add(col);
                }
            }
            entry = (colliders, new HashSet<(Collider2D, Collider2D)>());
            clashOff[go] = entry;
        }
        foreach (Collider2D col in entry.Colliders)
        {
            foreach (Collider2D blade in lit)
            {
                if (col != null)
                {
                    Physics2D.IgnoreCollision(col, blade, true);
                    entry.Pairs.Add((col, blade));
                }
            }
        }
    }

    /// <summary>
    /// Undoes ClashOff for each recorded pair whose colliders both still exist, then empties the
    /// set so nothing is undone twice.
    /// </summary>
    private static void ClashOn(HashSet<(Collider2D, Collider2D)> pairs)
    {
        foreach ((Collider2D tool, Collider2D blade) in pairs)
        {
            if (tool != null && blade != null)
            {
                Physics2D.IgnoreCollision(tool, blade, false);
            }
        }
        pairs.Clear();
    }

    /// <summary>
    /// Walks from the collider's object up through its parents and returns the nearest one
    /// ToolBreak.Sort classifies, so a hit on a child collider resolves to the whole tool. On
    /// false, kind is only a placeholder that callers ignore.
    /// </summary>
    internal static bool Tool(Collider2D c, out GameObject go, out ToolBreak.Kind kind)
    {
        for (Transform t = c.transform; t != null; t = t.parent)
        {
            ToolBreak.Kind? sorted = ToolBreak.Sort(t.gameObject);
            if (sorted.HasValue)
            {
                go = t.gameObject;
                kind = sorted.GetValueOrDefault();
                return true;
            }
        }
        go = null;
        kind = ToolBreak.Kind.Pin;
        return false;
    }

    /// <summary>
    /// Decides whether this blade should act on the tool now; the checks run in order and the first
    /// that applies decides.
    /// </summary>
    private static bool Wants(string m, ToolBreak.Kind kind, GameObject go, PlayMakerFSM control, DamageEnemies dmg, string blade)
    {
        if (!Takes(m, kind))
        {
            return false;
        }
        // An armed tack is refused only by the lance; other blades still take it.
        if (kind == ToolBreak.Kind.Tack && blade == "Hit Lance" && ToolBreak.Armed(control))
        {
            return false;
        }
        // Bombs return here, before the Done check, since they are never marked Done; the batted
        // map alone limits them.
        if (kind == ToolBreak.Kind.Bomb)
        {
            return !batted.ContainsKey(go);
        }
        if (kind == ToolBreak.Kind.Pin)
        {
            ToolPin pin = go.GetComponent<ToolPin>();
            if (pin is not null && ToolBreak.Spent(pin))
            {
                return false;
            }
        }
        // Each tool is broken once: Pick sets Done, and the tool is refused after that.
        if (broken.TryGetValue(go, out Took took) && took.Done)
        {
            return false;
        }
        if (kind == ToolBreak.Kind.Shard)
        {
            return ShardTakes(control);
        }
        // Outside Flourish, a Cogfly counts only if it has a ClockworkHatchling whose willBreak is
        // still false.
        if (kind == ToolBreak.Kind.Cogfly && m != "Flourish")
        {
            ClockworkHatchling cogfly = go.GetComponent<ClockworkHatchling>();
            return cogfly is not null && !cogflyBreaking(cogfly);
        }
        return ToolBreak.Takes(kind, control, dmg);
    }

    /// <summary>
    /// A shard is taken only while its control FSM is in one of these states; a null FSM refuses
    /// it.
    /// </summary>
    private static bool ShardTakes(PlayMakerFSM control)
    {
        return control != null && control.ActiveStateName is "Fly" or "Stick" or "Ready" or "Wait To Set Attack Layer"
            or "Damage 1" or "Damage 2" or "Damage 3" or "Stick Spring";
    }

    /// <summary>
    /// Turns one overlapped collider into a Took, or null if it is not a wanted tool. A batted bomb
    /// gets a fresh record kept out of broken; any other tool reuses or creates its broken entry
    /// and is marked Done.
    /// </summary>
    private static Took Pick(Kit k, Collider2D c, string m, Blade bl, Collider2D box)
    {
        if (!Tool(c, out GameObject go, out ToolBreak.Kind kind))
        {
            return null;
        }
        string bladeName = bl.name;
        broken.TryGetValue(go, out Took took);
        PlayMakerFSM control = took != null ? took.Control : ToolBreak.Control(go, kind);
        if (!Wants(m, kind, go, control, took != null ? took.Dmg : Damager(go), bladeName))
        {
            return null;
        }
        // Side is +1 when the tool is right of her or level with her and -1 when it is left; At
        // and the reactions take direction from it.
        float side = go.transform.position.x >= k.Self.transform.position.x ? 1f : -1f;
        bool flourish = m == "Flourish";
        if (kind == ToolBreak.Kind.Bomb)
        {
            Bat bat = new Bat();
            // Turns off the bomb's first child named Enemy Detector; Keeper keeps it off until the
            // bomb is released.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Enemy Detector")
                {
                    bat.Detector = t.GetComponent<Collider2D>();
                    break;
                }
            }
            if (bat.Detector != null)
            {
                bat.Detector.enabled = false;
            }
            batted[go] = bat;
            return new Took
            {
                Go = go, Kind = kind, Control = control, Rb = go.GetComponent<Rigidbody2D>(), Side = side, Flourish = flourish,
                Blade = bladeName, BladeGo = bl.gameObject, Box = box, Bat = true, Dmg = Damager(go)
            };
        }
        if (took == null)
        {
            took = Hold(k, go, kind);
        }
        took.Done = true;
        took.Side = side;
        took.Flourish = flourish;
        took.Blade = bladeName;
        took.BladeGo = bl.gameObject;
        took.Box = box;
        return took;
    }

    /// <summary>
    /// Presents a batch and runs each tool's reaction. The first tool of a strike gets the big
    /// clash alone. Once a strike holds more than one tool, or another is about to be met, each
    /// tool gets the small spark, and only the first of the strike adds the shake and PARRIED.
    /// </summary>
    private static void Show(Kit k, List<Took> ts)
    {
        if (ts.Count == 0)
        {
            return;
        }
        if (shownStrike != strike)
        {
            shownStrike = strike;
            stepShown = 0;
        }
        // Only a lone first tool looks ahead through MoreDue for another tool that will meet the
        // same blade soon.
        bool more = stepShown == 0 && ts.Count == 1 && ts[0].Box != null && MoreDue(k, ts[0].Box, ts[0].Blade, ts);
        // > binds tighter than |, so small is (count plus shown > 1) or more. Example: a first
        // batch of 2 gives 2 + 0 > 1, small; a later lone tool in the same strike gives 1 + 1 > 1,
        // small too.
        bool small = ts.Count + stepShown > 1 | more;
        foreach (Took t in ts)
        {
            if (t.BladeGo != null)
            {
                bool first = stepShown == 0;
                t.Shown = t.Kind == ToolBreak.Kind.Bead && !small
                    ? "the small spark"
                    : small ? "Lace's small spark" + (first ? ", the strike's shake and PARRIED" : "") : "the game's clash (the big star)";
                // A throw from Present is caught, so the count and End still run for this tool.
                try
                {
                    ToolBreak.Present(k, t.Kind, t.Dmg, t.BladeGo, At(t), t.Side, small, first, false);
                }
                catch (Exception)
                {
                }
                stepShown++;
            }
            // End runs even when the blade object is gone and nothing was presented.
            End(k, t);
        }
    }

    /// <summary>
    /// True when a wanted tool not in the batch will meet the blade box within LookAhead / 60
    /// seconds, judged by Meets on its velocity relative to hers.
    /// </summary>
    private static bool MoreDue(Kit k, Collider2D box, string blade, List<Took> ts)
    {
        float window = FlourishParry.LookAhead / 60f;
        Near(k, box.bounds, blade, window, out Vector2 her);
        foreach (Collider2D col in near)
        {
            if (Tool(col, out GameObject go, out _) && !Met(ts, go) && Meets(col.bounds, Speed(go) - her, box.bounds, window))
            {
                return true;
            }
        }
        return false;
    }

    // Adds the tools the blade will touch within the coming fixed frame.
    private static void Reaching(Kit k, Collider2D box, string blade, List<Collider2D> into)
    {
        // The window is one fixed step.
        float window = Time.fixedDeltaTime;
        Near(k, box.bounds, blade, window, out Vector2 her);
        foreach (Collider2D col in near)
        {
            if (!into.Contains(col) && Tool(col, out GameObject go, out _))
            {
                Bounds bounds = col.bounds;
                Vector2 v = Speed(go) - her;
                float reach = Mathf.Max(bounds.extents.x, bounds.extents.y);
                // Samples the tool's centre at 0, 1/3, 2/3 and the full step along its velocity
                // relative to hers; the tool counts if the blade's closest point is within its
                // larger half-size. Example: extents 0.3 by 0.5 give reach 0.5, so any sample
                // within 0.5 of the box adds the collider.
                for (int step = 0; step <= 3; step++)
                {
                    Vector2 at = (Vector2)bounds.center + v * (window * step / 3f);
                    if ((box.ClosestPoint(at) - at).sqrMagnitude <= reach * reach)
                    {
                        into.Add(col);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills near with the enabled colliders in the padded bounds whose tool Wants accepts for this
    /// blade, and returns her velocity for relative motion. The pad math is Guard's, with window in
    /// place of one fixed step.
    /// </summary>
    private static void Near(Kit k, Bounds b, string blade, float window, out Vector2 her)
    {
        string m = mode.Value;
        Rigidbody2D body = k.Self.GetComponent<Rigidbody2D>();
        her = k.Mover.Placed != Vector2.zero ? k.Mover.Placed : body != null ? body.linearVelocity : Vector2.zero;
        float pad = (her.magnitude + 70f) * window + 1f;
        overlaps.Clear();
        near.Clear();
        Physics2D.OverlapArea((Vector2)b.min - new Vector2(pad, pad), (Vector2)b.max + new Vector2(pad, pad), filter, overlaps);
        foreach (Collider2D col in overlaps)
        {
            if (col != null && col.enabled && Tool(col, out GameObject go, out ToolBreak.Kind kind))
            {
                broken.TryGetValue(go, out Took took);
                if (Wants(m, kind, go, took != null ? took.Control : ToolBreak.Control(go, kind), took != null ? took.Dmg : Damager(go), blade))
                {
                    near.Add(col);
                }
            }
        }
    }

    /// <summary>
    /// A tool with no Rigidbody2D is treated as still.
    /// </summary>
    private static Vector2 Speed(GameObject go)
    {
        Rigidbody2D body = go.GetComponent<Rigidbody2D>();
        if (body is null)
        {
            return Vector2.zero;
        }
        return body.linearVelocity;
    }

    /// <summary>
    /// True if the batch already holds a record for this object.
    /// </summary>
    private static bool Met(List<Took> ts, GameObject go)
    {
        foreach (Took t in ts)
        {
            if (t.Go == go)
            {
                return true;
            }
        }
        return false;
    }

    // Whether a box moving at v meets the target within the window.
    private static bool Meets(Bounds box, Vector2 v, Bounds target, float window)
    {
        // Slab test over x and y. The target is grown by the box's half-size, and the time span
        // the box centre spends inside it on each axis is cut down to between 0 and window.
        // Example: centre x 0, half-width 0.5, target x 2 to 3, speed 10, window 0.1: the grown
        // span 1.5 to 3.5 is reached at 0.15, after 0.1, so false.
        float enter = 0f;
        float exit = window;
        for (int axis = 0; axis < 2; axis++)
        {
            float min = target.min[axis] - box.extents[axis];
            float max = target.max[axis] + box.extents[axis];
            float centre = box.center[axis];
            // With no motion on an axis, the centre must already lie inside the grown span.
            if (Mathf.Abs(v[axis]) < 0.0001f)
            {
                if (centre < min || centre > max)
                {
                    return false;
                }
            }
            else
            {
                float toMin = (min - centre) / v[axis];
                float toMax = (max - centre) / v[axis];
                enter = Mathf.Max(enter, Mathf.Min(toMin, toMax));
                exit = Mathf.Min(exit, Mathf.Max(toMin, toMax));
                if (enter > exit)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The hit is shown at the tool's centre from ToolBreak, moved along x toward her by its front
    /// distance, with the direction given by Side.
    /// </summary>
    private static Vector3 At(Took t)
    {
        Vector2 speed = Speed(t.Go);
        return ToolBreak.Centre(t.Go, t.Kind, t.Go.GetComponent<ToolPin>(), speed) - new Vector3(t.Side * ToolBreak.Front(t.Go, t.Kind, speed, false), 0f, 0f);
    }

    private static void End(Kit k, Took t)
    {
        try
        {
            // Shards always react as to her flourish, whatever the mode.
            bool flourish = t.Flourish || t.Kind == ToolBreak.Kind.Shard;
            ToolBreak.React(k, t.Kind, t.Go, t.Control, t.Rb, t.Side, flourish);
            if (t.Kind == ToolBreak.Kind.Shard && t.Control != null)
            {
                Burst(k, t);
            }
        }
        catch (Exception)
        {
        }
    }

    // Bursts the shard and holds the spines it leaves, so they are harmless.
    private static void Burst(Kit k, Took s)
    {
        // The position is read before the state change.
        Vector3 at = s.Go.transform.position;
        s.Control.SetState("Burst");
        // Scans every DamageEnemies in the scene for Tool Barb Spine objects not yet held that lie
        // within 0.5 units of the shard (0.25 squared) and holds their damage; Keeper gives it
        // back once they are gone.
        foreach (DamageEnemies dmg in UnityEngine.Object.FindObjectsByType<DamageEnemies>(FindObjectsSortMode.None))
        {
            GameObject go = dmg.gameObject;
            if (go.name.StartsWith("Tool Barb Spine") && !broken.ContainsKey(go))
            {
                if (((Vector2)(go.transform.position - at)).sqrMagnitude <= 0.25f)
                {
                    Hold(k, go, ToolBreak.Kind.Spine);
                }
            }
        }
    }

    /// <summary>
    /// One tool's state from its first pick until Keeper drops it: object, kind, FSM and body, the
    /// side and blade of the hit, the damage values Held took, and Bat marking a batted bomb's
    /// short-lived record.
    /// </summary>
    private sealed class Took
    {
        public GameObject Go;
        public ToolBreak.Kind Kind;
        public PlayMakerFSM Control;
        public Rigidbody2D Rb;
        public float Side;
        public bool Done;
        public bool Flourish;
        public DamageEnemies Dmg;
        public GameObject BladeGo;
        public Collider2D Box;
        public bool Bat;
        public string Blade = "";
        public readonly List<(DamageEnemies, int)> Held = new List<(DamageEnemies, int)>();
        public string Shown = "";
    }

    /// <summary>
    /// A batted bomb's turned-off detector, and Left, set once the bomb has moved away from her.
    /// </summary>
    private sealed class Bat
    {
        public Collider2D Detector;
        public bool Left;
    }

    /// <summary>
    /// Runs after scripts with default or lower order, Keeper included.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    internal sealed class Blade : MonoBehaviour
    {
        public Kit K;
        private Collider2D box;
        private static readonly List<Collider2D> found = new List<Collider2D>();

        /// <summary>
        /// Per blade collider each fixed step: skips when unset, Off or disabled, advances the
        /// strike after a gap, guards, then finds current and coming contacts and breaks them as
        /// one batch.
        /// </summary>
        private void FixedUpdate()
        {
            string m = BladeBreak.mode is not null ? BladeBreak.mode.Value : "Off";
            if (K == null || K.Self == null || m == "Off")
            {
                return;
            }
            if (box == null)
            {
                box = GetComponent<Collider2D>();
            }
            if (box == null || !box.enabled)
            {
                return;
            }
            // Example: with a 0.02 step, a gap over 0.09 seconds since any blade was lit starts a
            // new strike.
            if (Time.fixedTime - BladeBreak.litAt > 4.5f * Time.fixedDeltaTime)
            {
                BladeBreak.strike++;
            }
            BladeBreak.litAt = Time.fixedTime;
            BladeBreak.Guard(K, m);
            // Pushes pending transform changes to physics so the overlap below sees where the
            // blade is now.
            Physics2D.SyncTransforms();
            found.Clear();
            box.Overlap(BladeBreak.filter, found);
            BladeBreak.Reaching(K, box, name, found);
            if (found.Count == 0)
            {
                return;
            }
            BladeBreak.batch.Clear();
            foreach (Collider2D col in found)
            {
                if (col != null)
                {
                    Took took = BladeBreak.Pick(K, col, m, this, box);
                    // A Took already in the batch is not added twice.
                    if (took != null && !BladeBreak.batch.Contains(took))
                    {
                        BladeBreak.batch.Add(took);
                    }
                }
            }
            BladeBreak.Show(K, BladeBreak.batch);
        }
    }

    /// <summary>
    /// Its order runs it before Blade, so dead entries are cleared before the blades read them.
    /// </summary>
    [DefaultExecutionOrder(30990)]
    private sealed class Keeper : MonoBehaviour
    {
        public Kit K;

        /// <summary>
        /// Three passes, each collecting dead keys in gone before removing them: broken tools,
        /// batted bombs and ignored collisions.
        /// </summary>
        private void FixedUpdate()
        {
            BladeBreak.gone.Clear();
            foreach (KeyValuePair<GameObject, Took> pair in BladeBreak.broken)
            {
                if (pair.Key == null || !pair.Key.activeInHierarchy)
                {
                    BladeBreak.gone.Add(pair.Key);
                }
                else
                {
                    // For tools still live, re-zeroes the held damage each step.
                    foreach ((DamageEnemies dmg, int _) in pair.Value.Held)
                    {
                        if (dmg != null)
                        {
                            dmg.damageDealt = 0;
                        }
                    }
                }
            }
            foreach (GameObject go in BladeBreak.gone)
            {
                Let(BladeBreak.broken[go]);
                BladeBreak.broken.Remove(go);
            }
            BladeBreak.gone.Clear();

            // A bomb is released when destroyed or inactive, or once it has moved away from her
            // faster than 1 and then back toward her faster than 1, measured as x velocity times
            // its side.
            foreach (KeyValuePair<GameObject, Bat> pair in BladeBreak.batted)
            {
                GameObject go = pair.Key;
                if (go == null || !go.activeInHierarchy)
                {
                    BladeBreak.gone.Add(go);
                }
                else
                {
                    if (pair.Value.Detector != null)
                    {
                        pair.Value.Detector.enabled = false;
                    }
                    if (K != null && K.Self != null)
                    {
                        Rigidbody2D body = go.GetComponent<Rigidbody2D>();
                        if (body is not null)
                        {
                            float side = go.transform.position.x >= K.Self.transform.position.x ? 1f : -1f;
                            float vx = body.linearVelocity.x;
                            if (vx * side > 1f)
                            {
                                pair.Value.Left = true;
                            }
                            else if (pair.Value.Left && vx * side < -1f)
                            {
                                BladeBreak.gone.Add(go);
                            }
                        }
                    }
                }
            }
            foreach (GameObject go in BladeBreak.gone)
            {
                Collider2D detector = BladeBreak.batted[go].Detector;
                // is not null checks the reference and != null checks Unity's destroyed state;
                // both must hold before the detector is touched.
                if (detector is not null && detector != null)
                {
                    detector.enabled = true;
                }
                BladeBreak.batted.Remove(go);
            }
            BladeBreak.gone.Clear();

            foreach (var pair in BladeBreak.clashOff)
            {
                if (pair.Key == null || !pair.Key.activeInHierarchy)
                {
                    BladeBreak.gone.Add(pair.Key);
                }
            }
            foreach (GameObject go in BladeBreak.gone)
            {
                BladeBreak.ClashOn(BladeBreak.clashOff[go].Pairs);
                BladeBreak.clashOff.Remove(go);
            }
        }

        /// <summary>
        /// Each frame, calls StopRocks on broken Shots that are still live and turns bat detectors
        /// off again.
        /// </summary>
        private void LateUpdate()
        {
            foreach (Took took in BladeBreak.broken.Values)
            {
                if (took.Kind == ToolBreak.Kind.Shot && took.Go != null && took.Go.activeInHierarchy)
                {
                    ToolBreak.StopRocks(took.Go.transform, out _);
                }
            }
            foreach (Bat bat in BladeBreak.batted.Values)
            {
                if (bat.Detector != null)
                {
                    bat.Detector.enabled = false;
                }
            }
        }

        /// <summary>
        /// Static state outlives this component, so on destroy every held damage, detector and
        /// ignored pair is restored and the maps are cleared.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Took took in BladeBreak.broken.Values)
            {
                Let(took);
            }
            BladeBreak.broken.Clear();
            foreach (Bat bat in BladeBreak.batted.Values)
            {
                if (bat.Detector != null)
                {
                    bat.Detector.enabled = true;
                }
            }
            BladeBreak.batted.Clear();
            foreach (var entry in BladeBreak.clashOff.Values)
            {
                BladeBreak.ClashOn(entry.Pairs);
            }
            BladeBreak.clashOff.Clear();
        }

        /// <summary>
        /// Writes each remembered nonzero damage back to its component if that component still
        /// exists.
        /// </summary>
        private static void Let(Took t)
        {
            foreach ((DamageEnemies dmg, int dealt) in t.Held)
            {
                if (dmg != null)
                {
                    dmg.damageDealt = dealt;
                }
            }
        }
    }
}
