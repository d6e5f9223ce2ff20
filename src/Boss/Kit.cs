/*
 * Gives a PlayMaker-driven boss a rig of helpers that its states call. It turns and places the
 * body inside arena bounds, and switches renderer, collider, contact damage and gravity together.
 * It builds named trigger hitboxes once and reuses them, spawns tinted ground dust and a looping
 * dust trail, and plays sounds and a single vocal channel. When no Arena parent exists, limits
 * fall back to fixed offsets around the boss. Hitboxes are kept per rig, while the tinted dust
 * templates sit in static storage shared by every rig.
 */
using System.Collections.Generic;
using BossKit;
using BossKit.World;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Vespa.Boss;

// The Vespa rig
internal sealed class Kit : BossKit.Fight.Rig
{
    public readonly Motion Mover;
    /// <summary>
    /// Looked up on every access; null when no parent has an Arena, which switches Floor, Left and
    /// Right to their fallbacks.
    /// </summary>
    public Arena Arena => Self.GetComponentInParent<Arena>();

    /* ---------- space ---------- */

    public float Facing = 1f;       // 1 right, -1 left

    /// <summary>Turn the drawn art towards the hero.</summary>
    public void FaceHero(bool drawnRight = true) => Face(DX >= 0f ? 1f : -1f, drawnRight);

    /// <summary>Turn the drawn art.</summary>
    public void Face(float side, bool drawnRight = true)
    {
        // Only the sign of the x scale changes. With right-drawn art, side 1 gives +|x| and side
        // -1 gives -|x|, and left-drawn art swaps them. Facing records the side asked for.
        var s = Self.transform.localScale;
        var m = Mathf.Abs(s.x);
        var right = drawnRight ? side > 0f : side < 0f;
        Self.transform.localScale = new Vector3(right ? m : -m, s.y, s.z);
        Facing = side >= 0f ? 1f : -1f;
    }

    /* ---------- body ---------- */

    public readonly DamageHero Touch;
    /// <summary>
    /// Set in the constructor, so it refers to the most recently built rig.
    /// </summary>
    public static Kit Current;        // the live rig
    public bool LastWasAttack;        // last attack used is not to repeat
    public bool FlourishNext;
    private MeshRenderer mesh;
    private BoxCollider2D box;
    /// <summary>
    /// Hitboxes by name; a known name returns the stored object, so size, damage and clash from
    /// later calls are ignored.
    /// </summary>
    private readonly Dictionary<string, GameObject> hits = [];

    /// <summary>Keeps the boss invincible while set; Pass reads it.</summary>
    public bool Guarded;

    public Kit(PlayMakerFSM fsm) : base(fsm)
    {
        // Contact damage comes from a child named Body Damager when present, else from the boss
        // itself; Hide, Show and Pass toggle it.
        Touch = Self.transform.Find("Body Damager")?.GetComponent<DamageHero>() ?? Self.GetComponent<DamageHero>();
        DrawnFacingLeft = false;   // drawn right
        Mover = Self.GetComponent<Motion>() ?? Self.AddComponent<Motion>();
        Current = this;
    }

    /// <summary>
    /// Without an Arena this equals FeetY, so Grounded's height test then always passes.
    /// </summary>
    public float Floor => Arena ? Arena.Floor : Self.transform.position.y - 2f;
    public float FeetY => Self.transform.position.y - 2f;
    /// <summary>
    /// Example: Floor 0 and y 2.1 give FeetY 0.1, within the 0.12 tolerance; it still counts only
    /// while vertical speed is at most 0.01, so a rising body is never grounded.
    /// </summary>
    public bool Grounded => FeetY <= Floor + 0.12f && (Body == null || Body.linearVelocity.y <= 0.01f);

    /// <summary>
    /// Fallback bounds are 14 units either side of the current position, so they shift along with
    /// the boss.
    /// </summary>
    public float Left => Arena ? Arena.InnerLeft : Self.transform.position.x - 14f;
    public float Right => Arena ? Arena.InnerRight : Self.transform.position.x + 14f;
    /// <summary>
    /// Example: Left 0, Right 20 and margin 1 keep x within 1 to 19.
    /// </summary>
    public float ClampX(float x, float margin = 1f) => Mathf.Clamp(x, Left + margin, Right - margin);
    /// <summary>
    /// With no hero this is the boss's own position, so horizontal distance to the hero becomes
    /// zero.
    /// </summary>
    public Vector3 HeroPos => HeroController.instance ? HeroController.instance.transform.position : Self.transform.position;

    /// <summary>Room ahead in the way the boss faces.</summary>
    public float RoomAhead => Facing > 0f ? Right - Self.transform.position.x : Self.transform.position.x - Left;

    /// <summary>Which side of the boss the hero is on.</summary>
    public float HeroSide => DX >= 0f ? 1f : -1f;

    public void PlaceOnFloor(float x)
    {
        // Feet end 0.02 above the floor, inside Grounded's tolerance, and x is clamped with a
        // 1-unit margin; velocity is cleared so earlier motion does not carry the body off.
        Self.transform.position = new Vector3(ClampX(x), Floor + 2f + 0.02f, Self.transform.position.z);
        if (Body != null) Body.linearVelocity = Vector2.zero;
    }

    public void Hide()
    {
        // Renderer and collider are fetched on first use and cached, shared with Show, Pass and
        // Drawn.
        mesh ??= Self.GetComponent<MeshRenderer>();
        box ??= Self.GetComponent<BoxCollider2D>();
        if (mesh != null) mesh.enabled = false;
        if (box != null) box.enabled = false;
        if (Touch != null) Touch.enabled = false;
        if (Body != null)
        {
            Body.linearVelocity = Vector2.zero;
            // Zero gravity with zero velocity keeps the hidden body in place; Show restores
            // gravity but does not restart Mover.
            Body.gravityScale = 0f;
        }

        Mover.Stop();
    }

    public void Show()
    {
        mesh ??= Self.GetComponent<MeshRenderer>();
        box ??= Self.GetComponent<BoxCollider2D>();
        if (mesh != null) mesh.enabled = true;
        if (box != null) box.enabled = true;
        if (Touch != null) Touch.enabled = true;
        if (Body != null) Body.gravityScale = Settings.Gravity.Value;
    }

    /// <summary>Restore gravity.</summary>
    public void Grounding()
    {
        if (Body != null) Body.gravityScale = Settings.Gravity.Value;
    }

    /// <summary>
    /// On turns collider, contact damage and gravity off and makes the boss invincible. Off
    /// restores them, but invincibility stays while Guarded is set, so set Guarded before
    /// Pass(false) to keep it. Velocity is left alone.
    /// </summary>
    public void Pass(bool on)
    {
        box ??= Self.GetComponent<BoxCollider2D>();
        if (box != null) box.enabled = !on;
        if (Touch != null) Touch.enabled = !on;
        if (Body != null) Body.gravityScale = on ? 0f : Settings.Gravity.Value;
        Health.IsInvincible = on || Guarded;
    }

    /// <summary>Recoil for wind-ups on or off, as the settings ask.</summary>
    public void WindUp(bool on)
    {
        var r = Self.GetComponent<Recoil>();
        if (r == null) return;
        // Knockback drops to 0 only while a wind-up is on and the setting forbids knockback in
        // wind-ups; WindUp(false) restores the configured value, and an unchanged speed skips
        // SetRecoilSpeed.
        var want = on && !Settings.KnockBackInWindUps.Value ? 0f : Settings.KnockBack.Value;
        if (Mathf.Approximately(r.RecoilSpeedBase, want)) return;
        r.SetRecoilSpeed(want);
    }

    /// <summary>The visible extent - the camera when it can be reached, else the room.</summary>
    public (float L, float R, float B, float T) View
    {
        get
        {
            var cam = GameCameras.instance ? GameCameras.instance.mainCamera : Camera.main;
            // Without a camera, fixed margins around the arena bounds and floor stand in.
            if (cam == null)
                return (Left - 2.1f, Right + 2.1f, Floor - 2.9f, Floor + 13.3f);
            // Distance along z from camera to boss, so the viewport corners are projected onto the
            // boss's plane.
            var depth = Self.transform.position.z - cam.transform.position.z;
            var lo = cam.ViewportToWorldPoint(new Vector3(0f, 0f, depth));
            var hi = cam.ViewportToWorldPoint(new Vector3(1f, 1f, depth));
            return (lo.x, hi.x, lo.y, hi.y);
        }
    }

    /* ---------- bounds of the drawn sprite ---------- */

    public Bounds Drawn
    {
        get
        {
            mesh ??= Self.GetComponent<MeshRenderer>();
            return mesh != null ? mesh.bounds : new Bounds(Self.transform.position, Vector3.zero);
        }
    }

    /* ---------- hitboxes ---------- */

    /// <summary>Trigger hitbox; local space, so it follows the way the boss faces.</summary>
    public GameObject Hit(string name, Vector2 centre, Vector2 size, int damage = 2, bool clash = true)
    {
        if (hits.TryGetValue(name, out var existing)) return existing;

        var go = new GameObject("Hit " + name);
        // Built inactive; this method never activates it.
        go.SetActive(false);
        go.layer = 22;
        // Local parenting keeps it moving with the boss and flipping with the x scale that Face
        // sets.
        go.transform.SetParent(Self.transform, false);
        go.transform.localPosition = Vector3.zero;

        var b = go.AddComponent<BoxCollider2D>();
        b.isTrigger = true;
        b.offset = centre;
        b.size = size;

        var d = go.AddComponent<DamageHero>();
        d.damageDealt = damage;
        d.hazardType = GlobalEnums.HazardType.ENEMY;
        d.canClashTink = clash;
        Vespa.Boss.Body.FillEvents(d);

        if (clash) go.AddComponent<BladeBreak.Blade>().K = this;

        hits[name] = go;
        // Each new hitbox registers one interrupt callback that passes it to Catcher.Light with
        // false, skipped once the object is destroyed.
        OnInterrupt(() => { if (go != null) Catcher.Light(go, false); });
        return go;
    }

    /// <summary>Elliptic hitbox: the box is replaced by a polygon.</summary>
    public GameObject HitRing(string name, Vector2 centre, Vector2 radii, int damage = 2, bool clash = true)
    {
        // Built as a box of twice the radii, then the box is swapped for a 16-point polygon. For
        // an existing name the box is already gone, so the old collider returns untouched and new
        // radii are ignored.
        var go = Hit(name, centre, radii * 2f, damage, clash);
        var b = go.GetComponent<BoxCollider2D>();
        if (b == null) return go;

        Object.DestroyImmediate(b);
        const int n = 16;
        var pts = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            // Example: i 4 gives a quarter turn, the point centre + (0, radii.y).
            var a = i * Mathf.PI * 2f / n;
            pts[i] = centre + new Vector2(Mathf.Cos(a) * radii.x, Mathf.Sin(a) * radii.y);
        }
        var poly = go.AddComponent<PolygonCollider2D>();
        poly.isTrigger = true;
        poly.points = pts;
        return go;
    }

    /// <summary>Polygon hitbox.</summary>
    public GameObject HitPoly(string name, Vector2[] points, int damage = 2, bool clash = true,
        bool quiet = false)
    {
        // Hit supplies the object, DamageHero and blade, then every non-polygon collider is
        // removed. A repeated name keeps its polygon, and only points, damage and clash are
        // rewritten.
        var go = Hit(name, Vector2.zero, Vector2.one, damage, clash);
        foreach (var c in go.GetComponents<Collider2D>())
            if (c is not PolygonCollider2D) Object.DestroyImmediate(c);

        var found = go.GetComponent<PolygonCollider2D>();
        var poly = found ?? go.AddComponent<PolygonCollider2D>();
        if (found == null) poly.isTrigger = true;
        poly.offset = Vector2.zero;
        poly.points = points;

        var d = go.GetComponent<DamageHero>();
        if (d != null)
        {
            d.damageDealt = damage;
            d.canClashTink = clash;
            // Quiet hitboxes set both no-terrain flags; otherwise clashing ones get a single
            // OneThunk.
            if (quiet)
            {
                d.noTerrainThunk = true;
                d.noTerrainRecoil = true;
            }
            else if (clash && go.GetComponent<OneThunk>() == null)
                go.AddComponent<OneThunk>();
        }
        return go;
    }

    public void AllHitsOff()
    {
        foreach (var h in hits.Values)
            if (h != null) Catcher.Light(h, false);
    }

    /* ---------- feet ---------- */

    private static readonly Dictionary<string, GameObject> whites = [];
    /// <summary>
    /// Inactive parent, so the tinted templates stay inactive in the hierarchy; shared by all rigs,
    /// like whites.
    /// </summary>
    private static GameObject whiteHolder;

    /// <summary>Ground dust at the feet, only when she stands on the floor.</summary>
    public void Dust(float forward = 0f, bool big = false)
    {
        // Skipped when feet are more than 0.5 above the floor; forward is multiplied by Facing, so
        // positive values land ahead of the boss.
        if (Self == null || FeetY > Floor + 0.5f) return;
        DustAt(Self.transform.position.x + forward * Facing, big);
    }

    /// <summary>Ground dust at x on the floor, in the white tint.</summary>
    public void DustAt(float x, bool big = false)
    {
        if (Self == null) return;
        var key = big ? "Dust Hit Med Down R" : "Dust Land Small R";
        var prefab = White(key);
        if (prefab == null) return;
        // Placed on the floor line at a z 0.02 below the boss's, whatever the boss's height.
        ObjectPool.Spawn(prefab, new Vector3(x, Floor + 0.1f, Self.transform.position.z - 0.02f));
    }

    /// <summary>A continuous dust line at the feet for the given seconds.</summary>
    public void Trail(float seconds)
    {
        if (Self == null) return;
        var prefab = White("Dust Land Small R");
        if (prefab == null) return;

        // One trail per rig, rebuilt when White returns a different template, such as after the
        // cached one was destroyed. A failed build leaves trailer null, so the next call retries.
        if (trailer == null || trailFrom != prefab)
        {
            if (trailer != null) Object.Destroy(trailer.gameObject);
            trailer = MakeTrail(prefab);
            trailFrom = prefab;
            if (trailer == null) return;
        }
        trailer.K = this;
        // Overwritten, not extended: Trail(0.5) at time 10 then Trail(0.2) at 10.1 ends at 10.3.
        trailer.Until = Time.time + seconds;
    }

    /// <summary>A looping emitter built from the prefab's particle system, without its children and scripts.</summary>
    private static DustTrail MakeTrail(GameObject prefab)
    {
        var source = prefab.GetComponentInChildren<ParticleSystem>(true);
        if (source == null) return null;

        // The copy is made under an inactive holder so its scripts never run before they are
        // stripped; then it is detached and the holder destroyed.
        var holder = new GameObject("Vespa dust trail holder");
        holder.SetActive(false);
        var go = Object.Instantiate(source.gameObject, holder.transform);
        go.name = "Vespa dust trail";
        for (var i = go.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
        foreach (var m in go.GetComponents<MonoBehaviour>())
            Object.DestroyImmediate(m);
        go.transform.SetParent(null, false);
        Object.Destroy(holder);
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = UnityEngine.Vector3.one;

        var ps = go.GetComponent<ParticleSystem>();
        var main = ps.main;
        // World-space emission by distance only (5 per unit moved, none over time, no bursts) lays
        // dust along the path; emission starts disabled and DustTrail switches it.
        main.loop = true;
        main.playOnAwake = false;
        main.startDelay = 0f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.maxParticles = 200;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 3f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
        var emission = ps.emission;
        emission.enabled = false;
        emission.rateOverTime = 0f;
        emission.rateOverDistance = 5f;
        emission.SetBursts([]);
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.SingleSidedEdge;
        shape.radius = 1.18f;
        shape.position = UnityEngine.Vector3.zero;
        shape.rotation = UnityEngine.Vector3.zero;
        shape.scale = UnityEngine.Vector3.one;
        go.SetActive(true);
        ps.Play();
        // Added to an active object, so its Awake picks up this particle system at once.
        return go.AddComponent<DustTrail>();
    }

    private UnityEngine.GameObject White(string name)
    {
        // Cached per name; a destroyed template is rebuilt.
        if (whites.TryGetValue(name, out var w) && w != null) return w;

        var source = BossKit.World.Borrow.Get<GameObject>(name);
        if (source == null) return null;
        if (whiteHolder == null)
        {
            whiteHolder = new GameObject("Vespa white dust");
            whiteHolder.SetActive(false);
        }

        // The borrowed source is copied, not edited, so its other users keep their colours.
        var go = Object.Instantiate(source, whiteHolder.transform);
        go.name = name + " White";
        foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = p.main;
            // The start colour becomes DustTint and keeps the maximum alpha of the original start
            // colour.
            main.startColor = new UnityEngine.Color(DustTint.r, DustTint.g, DustTint.b, main.startColor.colorMax.a);
            var r = p.GetComponent<ParticleSystemRenderer>();
            var src = r != null ? r.sharedMaterial : null;
            if (r != null && src != null && src.HasProperty("_Color"))
            {
                // The duplicated material's _Color becomes white at the original alpha, so only
                // the start colour tints.
                var m = new UnityEngine.Material(src) { name = src.name + " White" };
                m.SetColor("_Color", new UnityEngine.Color(1f, 1f, 1f, src.GetColor("_Color").a));
                r.sharedMaterial = m;
            }
        }
        whites[name] = go;
        return go;
    }

    /* ---------- sound ---------- */

    public void Sfx(string clip, float pitch = 1f, float volume = 1f)
    {
        if (Vespa.Boss.Voice.Never(clip)) return;
        Vespa.Boss.Voice.Watch(this);

        // Landing volume is scaled by Voice.Landing's factor; zero or less drops both sound and
        // dust, otherwise small dust is added at the feet.
        if (clip == "Vespa_land")
        {
            var factor = Vespa.Boss.Voice.Landing(this);
            if (factor <= 0f) return;
            volume *= factor;
            Dust(0f, false);
        }

        var a = BossKit.World.Borrow.Get<AudioClip>(clip) ?? BossKit.Core.Sound.Loaded(clip);
        if (a == null) return;
        // Plays at the boss, else at the hero, else at the origin.
        var at = Self != null ? Self.transform.position : HeroController.instance != null ? HeroController.instance.transform.position : Vector3.zero;
        BossKit.Core.Sound.Play(a, at, pitch, volume);
    }

    private AudioSource voiceSrc;

    /// <summary>A vocal stops the one still playing.</summary>
    public void Voice(string clip, float pitch = 1f, float volume = 1f)
    {
        if (Vespa.Boss.Voice.Never(clip)) return;
        var a = BossKit.World.Borrow.Get<AudioClip>(clip) ?? BossKit.Core.Sound.Loaded(clip);
        if (a == null || Self == null) return;
        // The first vocal creates the one source and turns looping off; later ones stop it and
        // reuse it, so at most one vocal plays per rig.
        if (voiceSrc == null)
        {
            voiceSrc = BossKit.Core.Sound.Loop(a, Self, pitch, volume);
            if (voiceSrc == null) return;
            voiceSrc.loop = false;
            return;
        }
        voiceSrc.Stop();
        voiceSrc.clip = a;
        voiceSrc.pitch = pitch;
        voiceSrc.volume = Mathf.Clamp01(volume);
        voiceSrc.loop = false;
        voiceSrc.Play();
    }

    public float VoiceNextUntil = -1f;

    public bool TakeVoiceNext(string clip)
    {
        // A negative value means no window. Example: until 12, time 11.5 and Vespa_attack_02 give
        // true and reset it, so a second call gives false.
        if (VoiceNextUntil < 0f || Time.time > VoiceNextUntil) return false;
        if (!clip.StartsWith("Vespa_talk") && !clip.StartsWith("Vespa_attack")) return false;
        VoiceNextUntil = -1f;
        return true;
    }

    /// <summary>
    /// Shared by CryVoice and Cry; cycles 1, 2, 3, 1 from the first call.
    /// </summary>
    private int cry;

    public void CryVoice(float volume = 0.9f)
    {
        cry = cry % 3 + 1;
        Voice($"Vespa_attack_0{cry}", 1f, volume);
    }

    public void Cry(float volume = 0.9f)
    {
        cry = cry % 3 + 1;
        Sfx($"Vespa_attack_0{cry}", 1f, volume);
    }

    /* ---------- the clip ---------- */

    /// <summary>-1 when no clip plays.</summary>
    public int Frame => Anim != null && Anim.CurrentClip != null ? Anim.CurrentFrame : -1;
    public string ClipNow => Anim != null && Anim.CurrentClip != null ? Anim.CurrentClip.name : "";

    /* ---------- constants ---------- */

    /// <summary>The dust tint.</summary>
    private static readonly UnityEngine.Color DustTint = new(1f, 0.965f, 0.908f);

    /// <summary>A continuous shot of the dust prefab at her feet.</summary>
    private sealed class DustTrail : MonoBehaviour
    {
        public Kit K;
        public float Until;
        private ParticleSystem ps;

        private void Awake()
        {
            ps = GetComponent<ParticleSystem>();
        }

        private void LateUpdate()
        {
            if (ps == null) return;
            var emission = ps.emission;
            if (K == null || K.Self == null)
            {
                emission.enabled = false;
                return;
            }
            var p = K.Self.transform.position;
            transform.position = new UnityEngine.Vector3(p.x, K.Floor + 0.1f, p.z - 0.02f);
            // Follows the boss's x on the floor line, emitting before Until and while feet are
            // within 0.5 of the floor, as in Dust.
            emission.enabled = Time.time < Until && K.FeetY <= K.Floor + 0.5f;
        }
    }

    /// <summary>
    /// The trail and its template, compared in Trail to decide on a rebuild.
    /// </summary>
    GameObject trailFrom;
    DustTrail trailer;
}
