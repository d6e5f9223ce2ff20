/*
 * Pushes the particles of three named particle systems outward from a point in a ring that grows
 * each frame, then puts them back as they were. Go adds the component to a holder and collects the
 * matching systems once. LateUpdate then reads each system's particles into a shared buffer. The
 * first time the ring reaches a particle, its seed, the time, its velocity, its push, its size and
 * its color are recorded in met, and every frame after that its velocity, size and tint are
 * rebuilt from that record. Once Life is over, or there is no main camera, the holder GameObject
 * is destroyed, and OnDestroy writes the recorded values back onto the particles still alive.
 */
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// A wave out of a spot through the standing mote clouds (Far Motes, Honey Beads, Lamp Dust).
/// Each mote the wave reaches is pushed away from the spot, weaker the farther off it is and
/// scaled by its depth against the wave's plane. It swells and is tinted gold, and both fade by
/// <see cref="HalfLife"/>. Past <see cref="BlurPlaneZ"/> the gold is dimmed. After
/// <see cref="Life"/> seconds the wave goes, and the motes it touched get their own speed, size
/// and color back.
/// </summary>
internal sealed class SlamOrbWave : MonoBehaviour
{
    private const float BlurPlaneZ = 6.8f;
    private const float BlurGain = 1.8f;
    private const float Wave = 2f;
    private const float Push = 26f;
    private const float PushFar = 11f;
    private const float Swell = 1.5f;
    private const float HalfLife = 0.25f;
    private const float Life = 2f;
    private const float PushDecay = 3.25f;

    private Vector2 from;
    private float offZ;
    private float t;
    private Kit k;

    /// <summary>
    /// The systems are gathered only here, by exact name, so a mote system created after this call
    /// is never reached by the wave.
    /// </summary>
    public static void Go(Kit k, GameObject holder, Vector2 at, float zFight)
    {
        var w = holder.AddComponent<SlamOrbWave>();
        w.k = k;
        w.from = at;
        w.offZ = zFight;
        foreach (var ps in FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            if (System.Array.IndexOf(Names, ps.name) >= 0) w.systems.Add(ps);
    }

    private static readonly string[] Names =
    {
        "Vespa Far Motes",
        "Vespa Honey Beads",
        "Vespa Lamp Dust"
    };
    private static readonly Color Gold = new(1f, 0.93f, 0.66f, 1f);
    private readonly System.Collections.Generic.List<ParticleSystem> systems = new();

    /// <summary>Each mote the wave has reached, keyed by its seed: when the wave reached it,
    /// its speed then, the push it got, its own size and color. A mote without an entry is
    /// untouched.</summary>
    private readonly System.Collections.Generic.Dictionary<uint, (float at, Vector3 met, Vector3 push, float size, Color32 color)> met = new();

    /// <summary>
    /// Scratch buffer shared by every system and by both LateUpdate and OnDestroy; its contents
    /// hold only until the next Read.
    /// </summary>
    private ParticleSystem.Particle[] buf = new ParticleSystem.Particle[128];
    /// <summary>A system's live particles read into <see cref="buf"/>, its array grown to
    /// fit.</summary>
    private int Read(ParticleSystem ps)
    {
        var n = ps.particleCount;
        if (n == 0) return 0;
        // Grows to the next power of two, so 130 live particles get a 256 slot array and small
        // rises in count do not reallocate.
        if (buf.Length < n) buf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
        // The count actually copied is returned, and the loops below use that instead of
        // particleCount.
        return ps.GetParticles(buf, n);
    }

    private void LateUpdate()
    {
        t += Time.deltaTime;
        var cam = Camera.main;
        if (cam == null || t > Life)
        {
            Destroy(gameObject);
            enabled = false;
            return;
        }
        // how far out the wave has come on its plane
        var want = (t * 60f + 1f) * Wave;
        var line = cam.transform.position.z;
        foreach (var ps in systems)
        {
            if (ps == null) continue;
            var n = Read(ps);
            if (n == 0) continue;
            for (var i = 0; i < n; i++)
            {
                var p = buf[i];
                if (!met.TryGetValue(p.randomSeed, out var m))
                {
                    // the mote as seen on the wave's plane
                    var sp = cam.WorldToScreenPoint(p.position);
                    // The screen point's z is taken as the distance from the camera's z to offZ,
                    // so ScreenToWorldPoint projects the mote onto the wave's plane.
                    sp.z = offZ - line;
                    var off = (Vector2)cam.ScreenToWorldPoint(sp) - from;
                    var d = off.magnitude;
                    // past the wave: untouched
                    if (d > want) continue;
                    // pushed straight out from the spot, weaker farther off, scaled by its depth
                    var depth = (p.position.z - line) / Mathf.Max(0.01f, offZ - line);
                    // A mote exactly on the spot has no direction of its own and is pushed
                    // straight up.
                    var dir = d > 0.001f ? off / d : Vector2.up;
                    // Falls off by e per PushFar units: at d = 11 and depth 1 the push is 26 / e,
                    // about 9.6.
                    var push = (Vector3)(dir * (Push * Mathf.Exp(-d / PushFar) * depth));
                    m = (t, p.velocity, push, p.startSize, p.startColor);
                    met[p.randomSeed] = m;
                }
                var since = t - m.at;
                // The velocity is rebuilt each frame from the speed recorded at contact; the push
                // falls by e every 1 / 3.25, about 0.31 s.
                p.velocity = m.met + m.push * Mathf.Exp(-PushDecay * since);
                // 1 at contact, 0.5 after 0.25 s and 0.25 after 0.5 s; the swell and the tint
                // share it.
                var fade = Mathf.Pow(0.5f, since / HalfLife);
                // past the blur plane the gold is dimmed
                var lit = p.position.z > BlurPlaneZ ? new Color(Gold.r / BlurGain, Gold.g / BlurGain, Gold.b / BlurGain, Gold.a) : Gold;
                var start = (Color)m.color;
                // At contact the size is 2.5 times its own, and it eases back toward it as fade
                // drops.
                p.startSize = m.size * (1f + Swell * fade);
                p.startColor = new Color(
                    Mathf.Lerp(start.r, lit.r, fade),
                    Mathf.Lerp(start.g, lit.g, fade),
                    Mathf.Lerp(start.b, lit.b, fade),
                    start.a);
                // Particle is a struct, so the changed copy has to be stored back before
                // SetParticles.
                buf[i] = p;
            }
            ps.SetParticles(buf, n);
        }
    }
    /// <summary>
    /// Only particles still alive and found in met are restored; those that died in the meantime
    /// need nothing.
    /// </summary>
    private void OnDestroy()
    {
        // every mote the wave touched gets its own speed, size and color back
        foreach (var ps in systems)
        {
            if (ps == null) continue;
            var n = Read(ps);
            for (var i = 0; i < n; i++)
                if (met.TryGetValue(buf[i].randomSeed, out var m))
                {
                    buf[i].velocity = m.met;
                    buf[i].startSize = m.size;
                    buf[i].startColor = m.color;
                }
            if (n > 0) ps.SetParticles(buf, n);
        }
    }
}
