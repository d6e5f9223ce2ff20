/*
 * Moves her rigidbody each physics step from a set of optional rules that callers write into the
 * public fields. Step first runs any queued one-shot acts, seats her on the floor if she has sunk
 * below it, and counts down the hold and the delayed act. It then either forces the Held velocity
 * or applies lock, chase, brakes, curl and ramp, in that order. Push, Stop and Free reset most
 * rules at once. Snap and Smooth work as a pair that turns interpolation off and back on.
 */
using System;
using UnityEngine;

namespace Vespa.Boss;

// drives the current pass; nulls mean no rule
internal sealed class Motion : MonoBehaviour
{
    private Rigidbody2D body;
    /// <summary>
    /// Fetched lazily in Step and fetched again while it is still null; the rigidbody comes from
    /// Awake.
    /// </summary>
    private BoxCollider2D box;

    // what she is kept moving at
    public Vector2? Held;
    public float? TopBrake;    // off her way up: snap to a glide the instant she stops rising
    public float? FloorBrake;  // seated on her floor: brake her sideways while she rests there
    public float Curl; // deg/s the heading turns; 0 no turn
    public float CurlFloor;
    public float BrakeX = 1, BrakeY = 1; // eased off toward these each frame; 1 none
    public float ChaseMax = 5, ChaseAccel = 1; // toward ChaseX
    public Vector2? RampRate; // a 0 axis is not ramped
    public Vector2? RampTo;   // what the ramp runs toward
    public Func<float> ChaseX;  // the x she steers toward when set
    public Func<float> LockX;   // her position x when set

    private bool unsmoothed;
    /// <summary>
    /// Acts added here run once at the start of the next Step.
    /// </summary>
    private Action onStep;
    public void OnNextStep(Action act) => onStep += act;
    /// <summary>
    /// Defers Smooth to the next step instead of restoring interpolation immediately.
    /// </summary>
    public void SmoothSoon() => OnNextStep(Smooth);

    // where the eye reads her, once the renderer has her
    public Vector3 Drawn { get; private set; }
    private void LateUpdate() => Drawn = transform.position;

    // from where she was placed
    public Vector2 Placed;

    // Hold counts FixedUpdates, not the time scale: after that many steps the brake
    // given here takes over
    private int heldSteps;
    private float heldThen;
    /// <summary>
    /// The +1 is there because Step decrements before it compares. HoldFor(3, 0.9f) stores 4, so
    /// the counter goes 4→3→2→1→0 and both brakes become 0.9 on the fourth step.
    /// </summary>
    public void HoldFor(int steps, float brake) { heldSteps = steps + 1; heldThen = brake; }

    // runs the act once that many FixedUpdates have passed
    private int laterSteps;
    private Action later;
    public void AfterSteps(int steps, Action act)
    {
        // AfterSteps(0) fires on the next step, and AfterSteps(2) fires on the third. A negative
        // count acts like 0, and a new call replaces any pending act.
        laterSteps = Mathf.Max(0, steps) + 1;
        later = act;
    }
    public bool Later => later != null;
    public void CancelLater() => later = null;

    private void Awake() { body = GetComponent<Rigidbody2D>(); }
    /// <summary>
    /// True from Push until the next Step clears it. Queued onStep acts still see it as true.
    /// </summary>
    public bool Pending { get; private set; }

    private void FixedUpdate()
    {
        Step();
    }

    private void Step()
    {
        if (onStep != null)
        {
            Action q = onStep;
            // Cleared before invoking, so acts that queue more acts push them to the following
            // step.
            onStep = null;
            q();
        }

        Pending = false;

        if (body == null) return;

        if (box == null) box = GetComponent<BoxCollider2D>();

        // the rim is colliders only; seat her on her floor if she drifts under it
        float seat = 713f;
        // Only a drop of more than 1 triggers this. At y 711.5 she is set to 713, while at 712.5
        // she is left alone. Downward velocity and a downward Held are dropped so she is not
        // driven back under.
        if (box != null && box.enabled && body.position.y < seat - 1f)
        {
            body.position = new Vector2(body.position.x, seat);
            if (body.linearVelocity.y < 0f) body.linearVelocity = new Vector2(body.linearVelocity.x, 0f);
            if (Held.HasValue && Held.Value.y < 0f) Held = null;
            VespaPlugin.Log.LogInfo($"motion: under her floor at x {body.position.x:0.0}: seated on it");
        }

        // These counters tick even on steps where Held returns early.
        if (heldSteps > 0 && --heldSteps == 0) BrakeX = BrakeY = heldThen;
        if (later != null && --laterSteps <= 0) { Action q = later; later = null; q(); }
        // Held overrides everything below it, so no brake, chase, curl or ramp applies.
        if (Held.HasValue) { body.linearVelocity = Held.Value; return; }

        // her way up spent: settle into the glide rather than riding the gravity halt
        // down through a rest in her hands
        if (TopBrake.HasValue && body.linearVelocity.y <= 0.5f)
        {
            body.gravityScale = 0f;
            BrakeX = BrakeY = TopBrake.Value;
            TopBrake = null;
        }

        // settled on her floor: bleed the sideways off then, while the rigidbody is
        // still simulating her, so the rest lands on the rigidbody and nothing fights it
        if (FloorBrake.HasValue && body.position.y <= 713.12f
            && body.linearVelocity.y <= 0.01f)
        {
            BrakeX = FloorBrake.Value;
            BrakeY = 1f;
        }

        if (LockX != null)
        {
            body.position = new Vector2(LockX(), body.position.y);
            // A ChaseX set alongside this rule adds horizontal velocity back from 0.
            body.linearVelocity = new Vector2(0f, body.linearVelocity.y);
        }

        if (ChaseX != null)
        {
            // With a target 2 units right, 2×8=16 is clamped to ChaseMax 5. Velocity x then moves
            // at most ChaseAccel per step, so 0→1→2 with the default of 1.
            float want = Mathf.Clamp((ChaseX() - body.position.x) * 8f, -ChaseMax, ChaseMax);
            body.linearVelocity = new Vector2(
                Mathf.MoveTowards(body.linearVelocity.x, want, ChaseAccel), body.linearVelocity.y);
        }

        // Brakes at or above 1 count as none. A RampRate without a RampTo gets past this check but
        // ramps nothing.
        if (BrakeX >= 1f && BrakeY >= 1f && Curl == 0f && !RampRate.HasValue) return;

        Vector2 v = body.linearVelocity;
        // Brakes compound per step: BrakeX 0.9 takes 10 to 9, then 8.1.
        v = new Vector2(v.x * BrakeX, v.y * BrakeY);

        if (Curl != 0f)
        {
            // Turns counterclockwise for positive Curl. At 90 deg/s and a 0.02 s step, that is
            // 1.8° per step.
            float a = Curl * Time.fixedDeltaTime * Mathf.Deg2Rad;
            float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
            float was = v.magnitude;
            v = new Vector2(v.x * cs - v.y * sn, v.x * sn + v.y * cs);
            // while she turns, keep her at least as fast as CurlFloor
            if (CurlFloor > 0f && was > 0.0001f && was < CurlFloor) v *= CurlFloor / was;
        }

        if (RampRate.HasValue && RampTo.HasValue)
        {
            Vector2 rate = RampRate.Value, to = RampTo.Value;
            // The rate's sign is ignored. A rate of -3 still moves v.x up to 3 toward to.x each
            // step.
            if (rate.x != 0f) v.x = Mathf.MoveTowards(v.x, to.x, Mathf.Abs(rate.x));
            if (rate.y != 0f) v.y = Mathf.MoveTowards(v.y, to.y, Mathf.Abs(rate.y));
        }

        body.linearVelocity = v;
    }

    private void Smooth()
    {
        // Only undoes what Snap(true) turned off, leaving interpolation set elsewhere alone.
        if (!unsmoothed || body == null) return;
        body.interpolation = RigidbodyInterpolation2D.Interpolate;
        unsmoothed = false;
    }

    // Puts her transform on the rigidbody at once; still turns interpolation off
    // until Smooth puts it back.
    public void Snap(bool still = false)
    {
        if (body == null) return;
        transform.position = new Vector3(body.position.x, body.position.y, transform.position.z);
        if (still && body.interpolation != RigidbodyInterpolation2D.None)
        {
            body.interpolation = RigidbodyInterpolation2D.None;
            unsmoothed = true;
        }
    }

    public void Free()
    {
        // Free keeps her velocity and Placed. Stop zeroes both, and Push replaces the velocity,
        // sets brakes and raises Pending. None of the three touch CurlFloor or the chase limits.
        Smooth();
        TopBrake = FloorBrake = null;
        ChaseX = null; LockX = null; Held = null;
        heldSteps = 0;
        later = null;
        Curl = 0f;
        RampTo = RampRate = null;
        BrakeX = BrakeY = 1f;
    }

    public void Push(float x, float y, float brakeX = 1f, float brakeY = 1f)
    {
        Smooth();
        TopBrake = FloorBrake = null;
        ChaseX = null; LockX = null; Held = null;
        heldSteps = 0;
        later = null;
        Curl = 0f;
        RampTo = RampRate = null;
        Placed = Vector2.zero;
        body.linearVelocity = new Vector2(x, y);
        BrakeX = brakeX;
        BrakeY = brakeY;
        Pending = true;
    }

    public void Brake(float x, float y = 1f)
    {
        Held = null;
        heldSteps = 0;
        BrakeX = x;
        BrakeY = y;
    }

    public void Stop()
    {
        Smooth();
        TopBrake = FloorBrake = null;
        ChaseX = null; LockX = null; Held = null;
        heldSteps = 0;
        later = null;
        Curl = 0f;
        RampTo = RampRate = null;
        BrakeX = BrakeY = 1f;
        Placed = Vector2.zero;
        if (body != null) body.linearVelocity = Vector2.zero;
    }
}
