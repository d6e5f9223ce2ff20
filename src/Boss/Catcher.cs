/*
 * Hooks borrowed PlayMaker templates into the boss so her hit boxes can grab the hero and her
 * swing can pull toward catch points. Ask requests both templates, and Give and GiveCatch fetch
 * them later, each giving up with a warning when its template is not there. Give adds the
 * multi-hit machine plus a Box marker that records whether the grab is switched by object activity
 * or by collider. Light and Lit read that same marker, so switching and querying agree. Toggle
 * adds a collider-flicker timer, Markers builds hidden target sets, Hear forwards connect events,
 * and Pull moves a body along an eased path.
 */
using System;
using BepInEx.Logging;
using BossKit;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace Vespa.Boss {
    // Catch clips: objects get the game's multi-hit wounder machine, and her root gets
    // the game's Circle Slash Catch. Both are borrowed as FSM templates.
    internal static class Catcher {
        public const string Template = "hornet_multi_wounder";
        public const string File = "fsmtemplates_assets_shared_";
        public const string CatchTemplate = "song_knight_catch_hero";
        public const string CatchFile = "fsmtemplates_assets_areahangareasong_";
        public const string Dummy = "Catch Dummy";
        public const string TargetTag = "Orb Target";

        // Ask for both templates ahead of their use.
        public static void Ask() {
            BossKit.World.Borrow.Ask<FsmTemplate>(Template, File);
            BossKit.World.Borrow.Ask<FsmTemplate>(CatchTemplate, CatchFile);
        }

        // Give an object the game's catch box. byObject, it is lit by its object's
        // activity; otherwise by its own collider.
        public static bool Give(Kit k, GameObject box, GlobalEnums.MultihitTypes type, bool byObject = false) {
            // A box that already carries Box has been given the machine, so a repeated call
            // returns true without stacking a second FSM.
            if (box.GetComponent<Box>() != null) { return true; }
            var t = BossKit.World.Borrow.Get<FsmTemplate>(Template);
            if (t == null) {
                VespaPlugin.Log.LogWarning("catcher: no " + Template + " borrowed: " + box.name + " has no grab");
                return false;
            }
            var col = box.GetComponent<Collider2D>();
            // A collider-lit box carries its earlier activity over into its collider: an inactive
            // box ends up active with its collider off, so its grab stays closed until Light opens
            // it. An object-lit box keeps its collider on and is switched by activity instead.
            if (col != null) { col.enabled = byObject || box.activeSelf; }
            box.SetActive(true); // the machine's events run only while its object is active
            var fsm = box.AddComponent<PlayMakerFSM>();
            fsm.SetFsmTemplate(t);
            // The collision proxy passes 2D collision enters to the PlayMaker machine; it is added
            // only when absent, so a proxy already on the object is reused.
            if (box.GetComponent<PlayMakerCollisionEnter2D>() == null) { box.AddComponent<PlayMakerCollisionEnter2D>(); }
            var kind = fsm.FsmVariables.FindFsmEnum("Multihit Type");
            // A template without this variable keeps its own multi-hit type.
            if (kind != null) { kind.Value = type; }
            box.AddComponent<Box>().ByObject = byObject;
            // Object-lit boxes go dark once setup is done; their machine was built while active,
            // and Light turns the object back on.
            if (byObject) { box.SetActive(false); }
            var hero = box.GetComponent<DamageHero>();
            var hit = box.GetComponent<Collider2D>();
            VespaPlugin.Log.LogInfo("catcher: " + box.name + " carries Team Cherry's " + Template + " (template " + (fsm.FsmTemplate != null ? fsm.FsmTemplate.name : "none") + ", " + (fsm.Fsm?.States?.Length ?? 0) + " states), Multihit Type " + (kind != null ? kind.Value.ToString() : "MISSING") + ", layer " + box.layer + ", damage " + (hero != null ? hero.damageDealt : -1) + ", canClashTink " + (hero != null && hero.canClashTink) + ", noTerrainThunk " + (hero != null && hero.noTerrainThunk) + ", collider trigger " + (hit != null && hit.isTrigger) + ", kinematic body " + (box.GetComponent<Rigidbody2D>() is Rigidbody2D rb ? rb.bodyType.ToString() : "none") + ", lit by its " + (byObject ? "object" : "collider"));
            return true;
        }

        // A wounder whose grab is the carrier's own collider, switched off one physics
        // step every `between` seconds by the game's ComponentToggleTimer.
        public static void Toggle(GameObject box, float between) {
            var col = box.GetComponent<Collider2D>();
            // One timer per object; a box with no collider has nothing to flicker and is left
            // alone.
            if (box.GetComponent<ComponentToggleTimer>() != null || col == null) { return; }
            var wasActive = box.activeSelf;
            // Adding a component to an active object enables it at once, so the object is switched
            // off first and the fields below are in place before the timer is first enabled.
            if (wasActive) { box.SetActive(false); }
            // The timer's settings are written by reflection through Traverse rather than set
            // directly.
            var timer = Traverse.Create(box.AddComponent<ComponentToggleTimer>());
            timer.Field("component").SetValue(col);
            timer.Field("initialState").SetValue(true);
            timer.Field("isPhysics").SetValue(true);
            timer.Field("betweenDelay").SetValue(between);
            timer.Field("totalCount").SetValue(0);
            // Only an object that was active before is reactivated, so an inactive box stays dark.
            if (wasActive) { box.SetActive(true); }
            VespaPlugin.Log.LogInfo("catcher: " + box.name + " carries the game's ComponentToggleTimer (" + col.GetType().Name + " off one physics step every " + between.ToString("0.000") + " s)");
        }

        // Light or close a wounder: a carrier's box passes its collider, the powered
        // object itself otherwise.
        public static bool Light(GameObject h, bool on) {
            // Returns true only when something changed; for example, Light(h, true) on an already
            // open grab returns false and touches nothing.
            var b = h.GetComponent<Box>();
            if (b != null && !b.ByObject) {
                var col = h.GetComponent<Collider2D>();
                if (col != null) {
                    // A collider-lit box is woken before its collider is compared, because its
                    // machine's events run only while the object is active.
                    if (!h.activeSelf) { h.SetActive(true); }
                    if (col.enabled == on) { return false; }
                    col.enabled = on;
                    return true;
                }
            }
            // Object-lit boxes and plain objects without a Box are switched by activity.
            if (h.activeSelf == on) { return false; }
            h.SetActive(on);
            return true;
        }

        /// <summary>
        /// Mirrors Light: a collider-lit box counts as lit only when it is active in the hierarchy
        /// and its collider is enabled; anything else counts as lit only by being active in the
        /// hierarchy, so an inactive parent also reads as unlit.
        /// </summary>
        public static bool Lit(GameObject h) {
            var b = h.GetComponent<Box>();
            var col = b != null && !b.ByObject ? h.GetComponent<Collider2D>() : null;
            return col != null ? h.activeInHierarchy && col.enabled : h.activeInHierarchy;
        }

        // Give her root the game's Circle Slash Catch.
        public static PlayMakerFSM GiveCatch(Kit k) {
            // A machine already named this way is reused, so calling again never stacks a second
            // catch machine; the rename below is what lets this lookup find it.
            foreach (var f in k.Self.GetComponents<PlayMakerFSM>()) {
                if (f.FsmName == "Circle Slash Catch") { return f; }
            }
            var t = BossKit.World.Borrow.Get<FsmTemplate>(CatchTemplate);
            if (t == null) {
                VespaPlugin.Log.LogWarning("catcher: no " + CatchTemplate + " borrowed: her catch points pull nothing");
                return null;
            }
            // The dummy child sits at her origin and is created only once across calls.
            if (k.Self.transform.Find(Dummy) == null) {
                var d = new GameObject(Dummy) { layer = 11 };
                d.transform.SetParent(k.Self.transform, false);
                d.transform.localPosition = Vector3.zero;
            }
            var fsm = k.Self.AddComponent<PlayMakerFSM>();
            fsm.SetFsmTemplate(t);
            fsm.FsmName = "Circle Slash Catch";
            var listen = fsm.FsmVariables.FindFsmBool("Listen For MultiHit");
            if (listen != null) { listen.Value = false; }
            // Lets the machine's states run physics-step actions; AddEventHandlerComponents then
            // adds the proxy components its events need, and the log checks for the fixed-update
            // one.
            if (fsm.Fsm != null) { fsm.Fsm.HandleFixedUpdate = true; }
            fsm.AddEventHandlerComponents();
            VespaPlugin.Log.LogInfo("catcher: her root carries Team Cherry's " + CatchTemplate + " (template " + (fsm.FsmTemplate != null ? fsm.FsmTemplate.name : "none") + ", " + (fsm.Fsm?.States?.Length ?? 0) + " states), Listen For MultiHit " + (listen != null ? listen.Value.ToString() : "MISSING") + ", physics step " + (fsm.Fsm != null && fsm.Fsm.HandleFixedUpdate) + ", PlayMakerFixedUpdate " + (k.Self.GetComponent<PlayMakerFixedUpdate>() != null));
            return fsm;
        }

        // Her swing pulls toward a catch point: a marker tagged TargetTag. A catcher's
        // markers hide whole under one inactive parent.
        public static GameObject Markers(Kit k, string set, Vector2[] points) {
            // Sets are cached by name under her root, so a second call with the same set returns
            // the first parent and ignores the new points.
            var n = "Catch Markers " + set;
            var found = k.Self.transform.Find(n);
            if (found != null) { return found.gameObject; }
            var go = new GameObject(n) { layer = 11 };
            go.transform.SetParent(k.Self.transform, false);
            go.transform.localPosition = Vector3.zero;
            for (var j = 0; j < points.Length; j++) {
                var m = new GameObject("Catch Marker " + (j + 1));
                m.transform.SetParent(go.transform, false);
                // The parent sits at zero offset, so each point is effectively local to her root;
                // markers are numbered from 1.
                m.transform.localPosition = points[j];
                m.tag = TargetTag;
            }
            // Deactivating the parent hides every marker at once; an empty points array yields an
            // empty parent.
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Records how Give set a box up, so that Light and Lit can pick collider or object
        /// switching.
        /// </summary>
        internal sealed class Box : MonoBehaviour { public bool ByObject; }

        /// <summary>
        /// Hands the sender of each MULTI HIT CONNECT event to Caught; the sender is null when the
        /// event carries no event data.
        /// </summary>
        internal sealed class Hear : FsmStateAction {
            public Action<GameObject> Caught;

            /// <summary>
            /// The flag is set both at construction and on each state entry, so the action keeps
            /// receiving events.
            /// </summary>
            public Hear() => HandlesOnEvent = true;
            public override void OnEnter() => HandlesOnEvent = true;

            public override bool Event(FsmEvent fsmEvent) {
                if (fsmEvent != null && fsmEvent.Name == "MULTI HIT CONNECT") { Caught?.Invoke(Fsm.EventData?.SentByGameObject); }
                // Returns false for every event, including the one it reports.
                return false;
            }
        }

        // Eases a body toward a point over a given time through MovePosition.
        internal sealed class Pull : MonoBehaviour {
            private Rigidbody2D body;
            private Vector2 from, to;
            private float time, run;
            private bool on;
            private bool finishNext;

            /// <summary>
            /// Reuses a Pull already on the object, so a new call restarts from the body's current
            /// position and drops the old target.
            /// </summary>
            public static void Start(GameObject on, Rigidbody2D body, Vector2 to, float time) {
                var p = on.GetComponent<Pull>() ?? on.AddComponent<Pull>();
                p.body = body;
                p.from = body.position;
                p.to = to;
                // The floor keeps run / time finite; with a zero time the first Update reaches
                // fraction 1 and lands on the target.
                p.time = Mathf.Max(0.0001f, time);
                p.run = 0f;
                p.on = true;
                p.finishNext = false;
            }

            public static void Stop(GameObject on) {
                var p = on.GetComponent<Pull>();
                if (p != null) { p.on = false; }
            }

            // Holds one more frame past its end before it stops.
            private void Update() {
                // After Stop, or once the body is destroyed, the component idles; Stop leaves the
                // body wherever it has reached.
                if (!on || body == null) { return; }
                if (finishNext) { on = false; return; }
                run += Time.deltaTime;
                var fraction = Mathf.Clamp01(run / time);
                if (fraction < 1f) {
                    // Sine ease-out: at half the time, sin(pi/4) is about 0.71, so the body has
                    // covered about 71% of the way and slows toward the end.
                    var eased = Mathf.Sin(fraction * Mathf.PI * 0.5f);
                    body.MovePosition(from + (to - from) * eased);
                    return;
                }
                // The last step lands exactly on the target, however far that frame's time
                // overshot the end.
                body.MovePosition(to);
                finishNext = true;
            }
        }
    }
}
