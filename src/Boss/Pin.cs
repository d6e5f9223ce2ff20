/*
 * Holds the hero still in a scripted pose during a boss move, and can strike the hero while held.
 * Each Hold creates a GameObject carrying a Runner that takes the hero: it relinquishes control,
 * turns gravity off, blocks input, adds every lock state and sets invincibility. Each frame the
 * Runner puts back any of these the game has undone and counts that in Leaks, while FixedUpdate
 * and LateUpdate keep writing the held point. Place, Pose, StrikeInHold and End all go through the
 * single static runner, so only one hold exists at a time. End restores the hero, and on a clean
 * resume the input blocker is removed one frame later.
 */
using BossKit.Core;
using GlobalEnums;
using UnityEngine;
using Silksong.FsmUtil;

namespace Vespa.Boss;

/// <summary>
/// Holds the hero at a point in a chosen pose while a verdict plays, and restores control,
/// gravity and animation when it ends.
/// </summary>
internal static class Pin
{
    /// <summary>
    /// The one live runner. A null runner or one that has Ended means no hold; End and OnDestroy
    /// clear this slot so a new Hold can start.
    /// </summary>
    private static Runner runner;

    /// <summary>
    /// How many times a frame found a piece of the hold had come undone and had to put it back.
    /// </summary>
    public static int Leaks;

    /// <summary>The seconds before a pin resumes on its own if nothing parted it: a safety, not the cap.</summary>
    public static float Cap = 4f;

    /// <summary>While a verdict holds: its clip ("verdict" between points), for the harness (and the log).</summary>
    public static string Now = "";

    public static bool Active => runner != null && !runner.Ended;

    /// The hero's position while a verdict holds (from the moment a point lands), for the harness.
    public static Vector2? HeldAt =>
        runner != null && !runner.Ended ? runner.HoldingAt : (Vector2?)null;

    /// A scripted hold: the hero is taken and held at the nail point, with the caller's clip playing
    /// (their recorded hold), without waiting for a hit. Returns false if a pin
    /// is already held.
    public static bool Hold(Kit k, string clip)
    {
        // -1 means no cap of its own: LateUpdate only honours a positive CapOwn, so this hold uses
        // Cap.
        return Hold(k, clip, -1f);
    }

    /// <summary>
    /// The same, with a resume cap of its own: a phase that owns the hero past four seconds
    /// names its own safety.
    /// </summary>
    public static bool Hold(Kit k, string clip, float cap)
    {
        HeroController H = HeroController.instance;
        if (H == null || Active) return false;
        if (H.cState.dead || H.cState.transitioning || H.cState.hazardDeath
            || H.cState.hazardRespawning) return false;  // nothing to hold during exits
        if (GameManager.instance == null || GameManager.instance.GameState != GlobalEnums.GameState.PLAYING)
            return false;  // the fall has handed control back; don't grab it again
        // A fresh object per hold; the runner destroys it when it ends, either at once or after
        // the deferred unblock.
        GameObject go = new GameObject("Vespa Pin");
        runner = go.AddComponent<Runner>();
        runner.BeginHeld(H, k, clip);
        // This is set after BeginHeld, which works because the cap is only read in LateUpdate.
        runner.CapOwn = cap;
        return true;
    }

    /// Takes a strike while a verdict is held: TakeDamage on the held hero, optionally with the damage
    /// freeze zeroed (a native freeze yanks the hero out of the runner's control). True if the hit landed.
    public static bool StrikeInHold(Kit k, int masks, bool noFreeze)
    {
        HeroController H = HeroController.instance;
        // A runner that has ended counts as no hold, so a strike after the end does nothing and
        // returns false.
        Runner r = runner != null && !runner.Ended ? runner : null;
        if (H == null || r == null) return false;
        r.Loosen();  // take the lock's invincibility off the way TakeDamage checks it (per the strike)
        bool hurt = false;
        void Hit() => hurt = true;
        // The four freeze fields are saved here so the finally block can put them back even if
        // TakeDamage throws.
        float d0 = H.DAMAGE_FREEZE_DOWN, d1 = H.DAMAGE_FREEZE_WAIT, d2 = H.DAMAGE_FREEZE_UP, d3 = H.DAMAGE_FREEZE_SPEED;
        if (noFreeze)
        {
            H.DAMAGE_FREEZE_DOWN = 0f; H.DAMAGE_FREEZE_WAIT = 0f; H.DAMAGE_FREEZE_UP = 0f; H.DAMAGE_FREEZE_SPEED = 1f;
        }
        // hurt is set only if OnTakenDamage fires during this call. The result therefore reports
        // damage actually applied, and is false when CanTakeDamage refuses the hit.
        H.OnTakenDamage += Hit;
        try
        {
            if (H.CanTakeDamage())
                H.TakeDamage(k.Self, GlobalEnums.CollisionSide.top, masks, GlobalEnums.HazardType.NON_HAZARD,
                    GlobalEnums.DamagePropertyFlags.None);
        }
        finally
        {
            H.OnTakenDamage -= Hit;
            if (noFreeze)
            {
                H.DAMAGE_FREEZE_DOWN = d0; H.DAMAGE_FREEZE_WAIT = d1; H.DAMAGE_FREEZE_UP = d2; H.DAMAGE_FREEZE_SPEED = d3;
            }
        }
        // A lethal hit raises OnDeath, which calls End("death"); tightening after that would grab
        // a hero the pin has already released.
        if (r.Ended) return hurt;  // the hit killed the hero (death ended the pin): state is gone, no tighten
        // Puts back everything TakeDamage or Loosen undid, including the invincibility and lock
        // states.
        r.Tighten();
        return hurt;
    }

    /// Put the held pin (a nail point) to the hero, on a frame (realised where physics reads it).
    public static void Place(Vector2 at)
    {
        if (runner != null && !runner.Ended) runner.PlaceAt(at);
    }

    /// Play a pose (re-poses each frame, so the clip holds inside the pin).
    public static void Pose(string clip)
    {
        if (runner != null && !runner.Ended) runner.SetPose(clip);
    }

    /// End the pin, undoing each piece if it still holds (input blocker off, controls back when the state allows).
    public static void End(string why, bool toIdle = true)
    {
        // ToIdle is assigned first because End reads it to choose between
        // StartAnimationControlToIdle and StartAnimationControl. Calling this again on an ended
        // runner is harmless.
        if (runner != null) { runner.ToIdle = toIdle; runner.End(why); }
    }

    /// <summary>
    /// While a verdict holds: the hero frozen on the pin, pose and gravity the presentation's, with the
    /// per-frame grip the pattern holds (control handed back, animation control taken, invincibility up,
    /// input blocked, gravity off, lock states applied); restored cleanly when it ends (death, traversal,
    /// the cap, or the next point).
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        private string clip = "";
        public bool ToIdle = true;
        public float CapOwn = -1f;
        public bool Ended { get; private set; }
        private HeroController hero;
        private Kit k;
        private Rigidbody2D rb;
        private tk2dSpriteAnimator anim;
        private float t;
        private Vector2 at;
        private int controlVersion;
        private bool unblockNext;       // a second pass to remove the blocker after input processing

        public Vector2 HoldingAt => at;

        /// <summary>
        /// Repeats the grip from Take, but adds an input blocker only if none is present and does
        /// not subscribe to events again; it finishes by re-posing.
        /// </summary>
        public void Tighten()
        {
            if (Ended || hero == null) return;
            hero.CancelDamageRecoil();
            hero.RelinquishControl();
            hero.AffectedByGravity(false);
            if (rb != null) rb.linearVelocity = Vector2.zero;
            hero.StopAnimationControlVersioned();
            hero.SetCState("isInCancelableFSMMove", false);
            hero.ResetInputQueues();
            if (!hero.IsInputBlocked()) hero.AddInputBlocker(this);
            // Casting -1 sets every bit, so all lock states are added at once; End removes them
            // the same way.
            hero.AddLockStates((HeroLockStates)(-1));
            PlayerData.instance.isInvincible = true;
            controlVersion = HeroController.ControlVersion;
            Show();
        }

        /// Lifts the invincibility and the lock states so a strike can land.
        public void Loosen()
        {
            // Leaves control, gravity and the input blocker in place, so the hero stays held;
            // StrikeInHold always follows it with Tighten.
            if (Ended || hero == null) return;
            PlayerData.instance.isInvincible = false;
            hero.RemoveLockStates((HeroLockStates)(-1));
        }

        /// <summary>Take the hero and hold a clip at a point, without waiting for a hit.</summary>
        public void BeginHeld(HeroController h, Kit kit, string pose)
        {
            Take(h, kit);
            // The harness reads this marker, and End clears it back to empty.
            Pin.Now = "verdict";
            clip = pose;
            Show();
        }

        public void PlaceAt(Vector2 p)
        {
            at = p;
            // Writes both the rigidbody and the transform so the new point takes effect this
            // frame; FixedUpdate and LateUpdate then keep re-applying it.
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector2.zero; }
            if (hero != null) hero.transform.position = new Vector3(at.x, at.y, hero.transform.position.z);
        }

        public void SetPose(string c)
        {
            clip = c;
            Show();  // re-pose
        }

        /// <summary>
        /// The FsmCancel event goes out before the grip so running FSM moves do not take the hero
        /// back. The death and leaving-scene handlers make either exit end the pin, and End removes
        /// them.
        /// </summary>
        private void Take(HeroController h, Kit kit)
        {
            hero = h;
            k = kit;
            rb = hero.GetComponent<Rigidbody2D>();
            anim = hero.GetComponent<tk2dSpriteAnimator>();
            // Cancel any running FSM moves first.
            EventRegister.SendEvent(EventRegisterEvents.FsmCancel, null);
            hero.CancelDamageRecoil();
            hero.RelinquishControl();
            hero.AffectedByGravity(false);
            if (rb != null) rb.linearVelocity = Vector2.zero;
            hero.StopAnimationControlVersioned();
            hero.SetCState("isInCancelableFSMMove", false);
            hero.ResetInputQueues();
            hero.AddInputBlocker(this);
            hero.AddLockStates((HeroLockStates)(-1));
            PlayerData.instance.isInvincible = true;
            controlVersion = HeroController.ControlVersion;

            hero.OnDeath += OnDeath;
            hero.HeroLeavingScene += OnLeaving;
            // With no Place call, the hero stays frozen where it stood when taken.
            at = hero.transform.position;  // everything holds here until a point is placed
        }

        private void Show()
        {
            // An empty clip means no pose is asserted, so the animation is left as it is.
            if (clip.Length == 0) return;
            // Falls back to "Prostrate" when the controller lacks the clip. If AnimCtrl is null,
            // the call on the next line is skipped.
            string c = (hero.AnimCtrl != null && hero.AnimCtrl.GetClip(clip) != null) ? clip : "Prostrate";
            hero.AnimCtrl?.PlayClipForced(c);
        }

        private void Leak(string what)
        {
            Pin.Leaks++;
        }
        
        private void FixedUpdate()
        {
            if (Ended || rb == null) return;
            // Frozen at the point, including the frames the animation doesn't play.
            rb.position = at;
            rb.linearVelocity = Vector2.zero;
        }

        private void LateUpdate()
        {
            // End sets this flag on a clean resume. The runner lives one more LateUpdate so the
            // blocker comes off after that frame's input, then the object is destroyed.
            if (unblockNext)
            {
                if (hero != null) hero.RemoveInputBlocker(this);
                unblockNext = false;
                Destroy(gameObject);
                return;
            }
            if (Ended || hero == null) return;
            t += Time.deltaTime;

            // Each check below compares one piece of the grip with the hero's live state,
            // re-applies it if it has slipped, and counts it.
            if (!hero.controlReqlinquished || hero.acceptingInput) { hero.RelinquishControl(); Leak("control"); }
            if (hero.AnimCtrl != null && hero.AnimCtrl.controlEnabled)
            {
                hero.StopAnimationControlVersioned();
                Show();
                Leak("animation");
            }
            if (rb != null && rb.gravityScale > 0.01f) { hero.AffectedByGravity(false); Leak("gravity"); }
            if (!PlayerData.instance.isInvincible) { PlayerData.instance.isInvincible = true; Leak("invincible"); }
            if (!hero.IsInputBlocked()) { hero.AddInputBlocker(this); Leak("input"); }
            // If any of the three locks is missing, all lock states are added again.
            if ((hero.HeroLockState & HeroLockStates.ControlLocked) == 0 || (hero.HeroLockState & HeroLockStates.AnimationLocked) == 0
                || (hero.HeroLockState & HeroLockStates.GravityLocked) == 0)
            { hero.AddLockStates((HeroLockStates)(-1)); Leak("lock"); }
            if (anim != null && clip.Length > 0)
            {
                string want = (hero.AnimCtrl != null && hero.AnimCtrl.GetClip(clip) != null) ? clip : "Prostrate";
                if (anim.CurrentClip == null || anim.CurrentClip.name != want) Show();  // re-assert (skip if already the pose)
            }
            // Re-assert the point in update (after other transform writes this frame),
            // so the hero genuinely rides on the point.
            if (rb != null) hero.transform.position = new Vector3(at.x, at.y, hero.transform.position.z);

            // For example, Hold(k, clip) ends by itself once t reaches 4 s, while Hold(k, clip,
            // 7f) waits 7 s. A cap of zero or below falls back to Cap.
            if (!Ended && t >= (CapOwn > 0f ? CapOwn : Pin.Cap)) End("timer");  // the fallback resume (own seconds if a hold set it)
        }

        private void OnDeath() => End("death");
        private void OnLeaving() => End("gone");

        public void End(string why)
        {
            // Idempotent: a later End or OnDestroy on the same runner returns here.
            if (Ended) return;
            Ended = true;
            Pin.Now = "";
            // The hero is null only if Take never ran, so there is nothing to restore.
            if (hero == null) { Destroy(gameObject); return; }
            hero.OnDeath -= OnDeath;
            hero.HeroLeavingScene -= OnLeaving;
            // Invincibility and locks are cleared on every exit, death included.
            PlayerData.instance.isInvincible = false;
            hero.RemoveLockStates((HeroLockStates)(-1));
            if (anim != null && anim.Paused) anim.Resume();
            // Control is handed back only when the hero is alive, not transitioning or leaving,
            // and the game is PLAYING. Otherwise the blocker is removed and the object destroyed
            // right away.
            if (why != "death" && why != "gone" && !hero.cState.dead && !hero.cState.transitioning
                && GameManager.instance != null && GameManager.instance.GameState == GlobalEnums.GameState.PLAYING)
            {
                hero.RegainControl();  // the input blocker stays; release it on the next frame
                hero.AffectedByGravity(true);
                if (rb != null && rb.gravityScale < 0.01f) hero.ResetGravity();
                if (ToIdle) hero.StartAnimationControlToIdle(); else hero.StartAnimationControl();
                hero.ResetInputQueues();
                unblockNext = true;
            }
            else { hero.RemoveInputBlocker(this); Destroy(gameObject); }
            if (Pin.runner == this) Pin.runner = null;
        }

        private void OnDestroy()
        {
            // If the object is destroyed from outside, for example by a scene unload, the pin ends
            // as "gone", which restores state without giving control back.
            if (!Ended) End("gone");
            if (Pin.runner == this) Pin.runner = null;
        }
    }
}
