/*
 * Hornet's thrown tools in the host example. Game's part: the nail clash's effect and shake as its
 * GlobalSettings hold them, and the tools as the game makes them: a straight pin (ToolPin, its clash
 * box on layer 16, its damager), a bomb ("Tool Bomb": its Control machine, which TINK LEFT / TINK
 * RIGHT bat away, and its Enemy Detector) and tacks ("Tool Tack": break-range handler,
 * FSMBreakOnContact, a damager and a Control machine that settles, then lies armed until TORNADO
 * blows it away or BREAK breaks it). Player's part: a pin and a bomb thrown at her lit blade, and
 * tacks laid on her floor ahead of her dash, as a player aims them.
 */
using System;
using System.Linq;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

static partial class Game
{
    /// <summary>The nail clash's effect, its small spark and its tink shake.</summary>
    static void ClashEffects()
    {
        GlobalSettings.Effects.NailClashParryEffect = Prefab("Nail Clash Parry Effect");
        GlobalSettings.Effects.NailClashParryEffectSmall = Prefab("Nail Clash Parry Effect Small");
        GlobalSettings.Effects.NailClashTinkShake = new CameraShakeTarget();
    }

    static GameObject Prefab(string name)
    {
        var go = Keep(new GameObject(name));
        go.SetActive(false);
        return go;
    }
}

static partial class Player
{
    /// <summary>Throws a pin, then a bomb at her lit blade and lays tacks ahead of her dash, until each has met her or <paramref name="seconds"/> pass.</summary>
    public static void Tools(float seconds)
    {
        GameObject pin = null, bomb = null;
        GameObject[] tacks = null;
        DamageEnemies[] tackDamage = null;
        float pinAt = 0f, goneAt = 0f;
        int hp = 0, effects = 0;
        string aimed = null;
        bool pinMet = false, bombMet = false, swept = false, given = false;
        Game.RunUntil(() =>
        {
            var her = WatchHer();
            var health = her != null ? her.GetComponent<HealthManager>() : null;
            if (health == null || health.hp <= 0) return true;
            var blade = Lit(her);
            var effect = GlobalSettings.Effects.NailClashParryEffect;

            if (!pinMet && pin != null && pin.GetComponent<DamageEnemies>().WasParried)
            {
                pinMet = true;
                var copies = Copies(effect);
                var at = copies.Count > effects ? copies.Last().transform.position : Vector3.zero;
                Console.WriteLine($"host: her {aimed} broke the pin: its object {(pin.activeSelf ? "on" : "off")}, " +
                    (copies.Count > effects ? $"the game's clash shown at ({at.x:0.0}, {at.y:0.0})" : "no clash shown") +
                    $", the tink shake {GlobalSettings.Effects.NailClashTinkShake.Shakes}; her health {health.hp} (was {hp})");
            }
            // A pin at her lit blade; one that flew a second without meeting anything is out of range.
            if (pin != null && pin.activeSelf && Time.time - pinAt > 1f) pin.SetActive(false);
            if (!pinMet && blade != null && (pin == null || !pin.activeSelf))
            {
                hp = health.hp;
                effects = Copies(effect).Count;
                aimed = blade.name;
                pin = Pin(Ahead(her, blade), blade.bounds.center);
                pinAt = Time.time;
                Console.WriteLine($"host: the player throws a straight pin at her {blade.name}");
            }
            // Then a bomb, which her blade bats back.
            if (pinMet && bomb == null && blade != null)
            {
                bomb = Bomb(Ahead(her, blade), blade.bounds.center);
                Console.WriteLine($"host: the player throws a bomb at her {blade.name}");
            }
            if (!bombMet && bomb != null && bomb.GetComponent<PlayMakerFSM>().ActiveStateName.StartsWith("Tink"))
            {
                bombMet = true;
                var detector = bomb.transform.Find("Enemy Detector").GetComponent<Collider2D>();
                Console.WriteLine($"host: her blade batted the bomb: its Control machine: {bomb.GetComponent<PlayMakerFSM>().ActiveStateName}, its Enemy Detector {(detector.enabled ? "on" : "off")}");
            }

            // Tacks at her feet, between her and Hornet, as her dash winds back along the floor.
            var v = her.GetComponent<Rigidbody2D>().linearVelocity;
            if (tacks == null && herState == "Dash Seq" && v.y == 0f && Mathf.Abs(v.x) > 3f)
            {
                var feet = her.GetComponent<Collider2D>().bounds.min.y;
                float toward = Mathf.Sign(Game.Hero.transform.position.x - her.transform.position.x);
                tacks = new[] { 2f, 3.5f, 5f }.Select(d => Tack(new Vector3(her.transform.position.x + toward * d, feet + 0.25f, 0f))).ToArray();
                tackDamage = tacks.Select(t => t.GetComponent<DamageEnemies>()).ToArray();
                Console.WriteLine($"host: the player lays {tacks.Length} tacks of {tackDamage[0].damageDealt} on her floor ahead of her dash");
            }
            // Her dash past them: each swept (TORNADO), else still lying there.
            if (tacks != null && !swept && (herState != "Dash Seq" || tacks.All(t => !Lying(t))))
            {
                swept = true;
                Console.WriteLine($"host: her dash {(tacks.Any(Lying) ? "passed" : "swept")} the tacks: their Control machines {string.Join(", ", tacks.Select(t => t.GetComponent<PlayMakerFSM>().ActiveStateName))}; " +
                    $"their damage {string.Join(", ", tackDamage.Select(d => d.damageDealt))}; her health {health.hp}");
            }
            // Gone, and a physics step later, when their damage is due back.
            if (swept && goneAt == 0f && tacks.All(t => !t.activeSelf)) goneAt = Time.time;
            if (!given && goneAt > 0f && Time.time - goneAt > 0.05f)
            {
                given = true;
                Console.WriteLine($"host: the tacks are gone; their damage given back: {string.Join(", ", tackDamage.Select(d => d.damageDealt))}");
            }
            return pinMet && bombMet && (given || swept && tacks.Any(Lying));
        }, seconds);
    }

    /// <summary>Ends its state after some seconds.</summary>
    sealed class Wait : FsmStateAction
    {
        readonly float seconds;
        float left;
        public Wait(float seconds) => this.seconds = seconds;
        public override void OnEnter() => left = seconds;
        public override void OnUpdate() { if ((left -= Time.deltaTime) <= 0f) Finish(); }
    }

    /// <summary>Sets the object's body moving at a velocity.</summary>
    sealed class Fling : FsmStateAction
    {
        readonly Vector2 velocity;
        public Fling(float x, float y) => velocity = new Vector2(x, y);
        public override void OnEnter()
        {
            Owner.GetComponent<Rigidbody2D>().linearVelocity = velocity;
            Finish();
        }
    }

    /// <summary>Switches the tool off: spent, broken or recycled.</summary>
    sealed class Gone : FsmStateAction
    {
        public override void OnEnter() => Owner.SetActive(false);
    }

    /// <summary>Hornet stands ahead of the lit blade, on the side it reaches out to, to throw at it.</summary>
    static Vector3 Ahead(GameObject her, Collider2D blade)
    {
        float side = Mathf.Sign(blade.bounds.center.x - her.transform.position.x);
        return Game.Hero.transform.position = blade.bounds.center + new Vector3(side * (blade.bounds.extents.x + 3f), 0f, 0f);
    }

    /// <summary>A tack still where it was laid: not blown away, broken or recycled.</summary>
    static bool Lying(GameObject tack) => tack.GetComponent<PlayMakerFSM>().ActiveStateName is not ("Tornado Blast Away" or "Recycle" or "Break");

    /// <summary>Her clashing blade that is lit now: a damager of hers that clashes, its collider on.</summary>
    static Collider2D Lit(GameObject her) =>
        her.GetComponentsInChildren<DamageHero>().Where(d => d.canClashTink).Select(d => d.GetComponent<Collider2D>()).FirstOrDefault(c => c != null && c.enabled);

    /// <summary>The prefab's spawned copies that are on.</summary>
    static System.Collections.Generic.List<GameObject> Copies(GameObject prefab)
    {
        var all = new System.Collections.Generic.List<GameObject>();
        ObjectPool.GetSpawned(prefab, all, false);
        return all;
    }

    /// <summary>A tool's object: its body flying from <paramref name="from"/> at <paramref name="to"/>, its trigger box.</summary>
    static GameObject Thrown(string name, int layer, Vector3 from, Vector3 to, float speed, Vector2 size)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = from;
        var rb = go.AddComponent<Rigidbody2D>();
        rb.gravityScale = 0f;
        rb.linearVelocity = ((Vector2)(to - from)).normalized * speed;
        var box = go.AddComponent<BoxCollider2D>();
        box.isTrigger = true;
        box.size = size;
        return go;
    }

    /// <summary>A straight pin: ToolPin, its clash box on layer 16, its damager.</summary>
    static GameObject Pin(Vector3 from, Vector3 to)
    {
        var go = Thrown("Tool Pin", 16, from, to, 40f, new Vector2(1.2f, 0.3f));
        go.AddComponent<ToolPin>();
        var hit = go.AddComponent<DamageEnemies>();
        hit.damageDealt = 9;
        hit.direction = to.x >= from.x ? 0f : 180f;
        return go;
    }

    /// <summary>A bomb: its Control machine, which TINK bats away by the side, and its Enemy Detector.</summary>
    static GameObject Bomb(Vector3 from, Vector3 to)
    {
        var go = Thrown("Tool Bomb", 17, from, to, 20f, new Vector2(0.6f, 0.6f));
        var detector = new GameObject("Enemy Detector") { layer = 17 };
        detector.transform.SetParent(go.transform, false);
        detector.AddComponent<BoxCollider2D>().isTrigger = true;
        var control = go.AddComponent<PlayMakerFSM>();
        control.FsmName = "Control";
        var fly = control.AddState("Fly");
        fly.AddAction(new Wait(3f));
        fly.AddTransition("FINISHED", "Explode");
        fly.AddTransition("TINK LEFT", "Tink Left");
        fly.AddTransition("TINK RIGHT", "Tink Right");
        foreach (var (state, side) in new[] { ("Tink Left", -1f), ("Tink Right", 1f) })
        {
            var tink = control.AddState(state);
            tink.AddAction(new Fling(side * 18f, 6f));
            tink.AddAction(new Wait(1f));
            tink.AddTransition("FINISHED", "Explode");
        }
        control.AddState("Explode").AddAction(new Gone());
        return go;
    }

    /// <summary>A tack lying on the floor: it settles, then lies armed; TORNADO blows it away, BREAK breaks it.</summary>
    static GameObject Tack(Vector3 at)
    {
        var go = Thrown("Tool Tack", 17, at, at, 0f, new Vector2(0.5f, 0.5f));
        go.AddComponent<ToolBreakRangeHandler>();
        go.AddComponent<FSMBreakOnContact>();
        go.AddComponent<DamageEnemies>().damageDealt = 7;
        var control = go.AddComponent<PlayMakerFSM>();
        control.FsmName = "Control";
        var settle = control.AddState("Settle");
        settle.AddAction(new Wait(0.15f));
        settle.AddTransition("FINISHED", "Armed");
        control.AddState("Armed");
        var blown = control.AddState("Tornado Blast Away");
        blown.AddAction(new Fling(0f, 14f));
        blown.AddAction(new Wait(0.5f));
        blown.AddTransition("FINISHED", "Recycle");
        control.AddState("Recycle").AddAction(new Gone());
        control.AddState("Break").AddAction(new Gone());
        control.Fsm.GlobalTransitions = new[]
        {
            new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent("TORNADO"), ToState = "Tornado Blast Away" },
            new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent("BREAK"), ToState = "Break" },
        };
        return go;
    }
}
