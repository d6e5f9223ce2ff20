/*
 * Builds the arena's ambient particle effects when Stage is handed the scene, the arena and a list
 * of strand tip positions. A comma-separated setting picks the effects, and each one clones a
 * template particle system from under the gameplay camera, parents the copy to the arena, retunes
 * it and starts it. Bee clouds are cloned from the scene's root objects instead and left untuned.
 * Clone returns a stopped, cleared copy, so Tune and Box run before Go plays it. The honey drips
 * have their own emission switched off and are emitted by a Dripper component at the given tips.
 */
using BossKit.World;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Vespa.World;

/// <summary>Ambient particle systems for the room. Most are copied off the gameplay
/// camera's SceneParticlesController and retuned; the Bee clouds are copied from the
/// scene's own objects. The drips are emitted at the given strand tips at a steady
/// rate instead of by the free simulation.</summary>
internal static class Ambience
{
    /// <summary>
    /// Relative path under the camera's transform; Clone appends the child name before calling
    /// Transform.Find.
    /// </summary>
    private const string Set = "SceneParticlesController/hive_drip_particles/";
    public const float DripZ = 8f;

    public static void Stage(Scene scene, Arena a, List<Vector3> tips)
    {
        // Entries are trimmed, blanks dropped and duplicates merged; matching below is exact and
        // case-sensitive.
        HashSet<string> picked = new();
        foreach (string item in Settings.Ambience.Value.Split(','))
            if (item.Trim().Length > 0) picked.Add(item.Trim());
        // An empty setting returns before anything is cloned or logged.
        if (picked.Count == 0) return;
        // Counts started systems: LampDust can add two and Bees one per matching system.
        int made = 0;

        if (picked.Contains("Motes"))
        {
            ParticleSystem m = Clone("immediate_BG (1)", "Vespa Far Motes", a, new Vector3(864.7f, 717.4f, 13f));
            if (m != null)
            {
                Tune(m, new Color(0.50f, 0.36f, 0.14f, 1f), 4f, 7f, 0.75f, 1.15f, -0.02f, 4.5f, 22);
                // With size over lifetime off, each mote keeps its start size of 0.75 to 1.15.
                var size = m.sizeOverLifetime; size.enabled = false;
                Box(m, new Vector3(46f, 24f, 0.2f));
                Go(m); made++;
            }
        }

        if (picked.Contains("Drips") || picked.Contains("DripsFast"))
        {
            ParticleSystem d = Clone("waterways_drips", "Vespa Honey Drips", a, new Vector3(864.7f, 717.4f, DripZ));
            // Without tips the copy stays in the arena unplayed and uncounted; this guard also
            // keeps Dripper from drawing an index from an empty list.
            if (d != null && tips.Count > 0)
            {
                // A rate of 0 turns off emission and prewarm, so only Dripper emits. When both
                // options are listed, DripsFast wins and gravity is 2.5 instead of 1.2.
                Tune(d, new Color(0.46f, 0.32f, 0.11f, 0.9f), 2.2f, 2.2f, 1.3f, 1.3f,
                     picked.Contains("DripsFast") ? 2.5f : 1.2f, 0f, 4);
                var box = d.shape; box.enabled = false;
                ParticleSystemRenderer r = d.GetComponent<ParticleSystemRenderer>();
                // The copy gets a new Sprites/Default material that keeps the source material's
                // texture.
                r.material = new Material(Shader.Find("Sprites/Default"))
                    { mainTexture = r.sharedMaterial.mainTexture };
                // About 1.5 drips per second; Dripper keeps a reference to this same list.
                d.gameObject.AddComponent<Dripper>().Set(d, tips, 1.5f);
                Go(d); made++;
            }
        }

        if (picked.Contains("Beads"))
        {
            ParticleSystem e = Clone("waterways_drips FG", "Vespa Honey Beads", a, new Vector3(864.7f, 712.5f, 14f));
            if (e != null)
            {
                Tune(e, new Color(0.52f, 0.52f, 0.52f, 1f), 6f, 9f, 0.6f, 1.1f, -0.03f, 1.4f, 11);
                Box(e, new Vector3(44f, 5f, 0.2f));
                Go(e); made++;
            }
        }

        // Each lamp position is cloned separately, so a missing source logs a warning and skips
        // both.
        if (picked.Contains("LampDust"))
            foreach ((float x, float z) in new[] { (852.44f, 1.95f), (853.19f, 4.15f) })
            {
                ParticleSystem p = Clone("immediate_BG (1)", "Vespa Lamp Dust", a, new Vector3(x, 714.3f, z));
                if (p == null) continue;
                Tune(p, new Color(0.85f, 0.62f, 0.25f, 1f), 2f, 6f, 0.30f, 0.30f, -0.005f, 3f, 7);
                Box(p, new Vector3(1.2f, 3f, 0.05f));
                Go(p); made++;
            }

        if (picked.Contains("Bees"))
        {
            // Copy the chosen Bee clouds found among the scene's root objects.
            foreach (GameObject o in scene.GetRootGameObjects())
                foreach (ParticleSystem s in o.GetComponentsInChildren<ParticleSystem>(true))
                    if (s.name is "Bees (6)" or "Bees (7)" or "Bees (11)")
                    {
                        // The true argument keeps the cloud's world position when it is parented
                        // to the arena.
                        ParticleSystem c = Object.Instantiate(s, a.transform, true);
                        c.name = "Vespa Far " + s.name;
                        c.gameObject.SetActive(true);
                        c.Play(true);
                        made++;
                    }
        }

        VespaPlugin.Log.LogInfo($"room: ambience: {made} systems from {Settings.Ambience.Value} " +
                                $"({tips.Count} strand tips)");
    }

    /// <remarks>
    /// Copies a particle system from under the gameplay camera into the arena at the
    /// given position. The copy is stopped and cleared; <see cref="Go"/> starts it.
    /// </remarks>
    private static ParticleSystem Clone(string child, string name, Arena a, Vector3 at)
    {
        // Either missing camera object falls through to the warning and a null result.
        Transform src = GameCameras.instance != null && GameCameras.instance.tk2dCam != null
            ? GameCameras.instance.tk2dCam.transform.Find(Set + child) : null;
        if (src == null || src.GetComponent<ParticleSystem>() == null)
        {
            VespaPlugin.Log.LogWarning($"room: ambience: no {Set}{child} under the camera");
            return null;
        }
        GameObject o = Object.Instantiate(src.gameObject, a.transform);
        o.name = name;
        o.transform.position = at;
        o.transform.rotation = Quaternion.identity;
        o.transform.localScale = Vector3.one;
        ParticleSystem ps = o.GetComponent<ParticleSystem>();
        // Clears particles carried over from the source, including those of child systems.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return ps;
    }

    /// <summary>
    /// Start speed is zeroed, so gravity alone moves particles: negative values make them rise. A
    /// positive rate also turns on prewarm, so the effect starts already filled.
    /// </summary>
    private static void Tune(ParticleSystem ps, Color colour, float lifeLow, float lifeHigh,
                               float sizeLow, float sizeHigh, float gravity, float rate, int cap)
    {
        var main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.startColor = colour;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeLow, lifeHigh);
        main.startSize = new ParticleSystem.MinMaxCurve(sizeLow, sizeHigh);
        main.startSpeed = 0f;
        main.gravityModifier = gravity;
        main.maxParticles = cap;
        main.prewarm = rate > 0f;
        var emission = ps.emission; emission.enabled = rate > 0f; emission.rateOverTime = rate;
    }

    /// <summary>
    /// The size becomes the box's scale, centred on the object with no rotation.
    /// </summary>
    private static void Box(ParticleSystem ps, Vector3 size)
    {
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.position = Vector3.zero;
        shape.rotation = Vector3.zero;
        shape.scale = size;
    }

    private static void Go(ParticleSystem ps)
    {
        ps.gameObject.SetActive(true);
        ps.Play(true);
        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        // The cast to object compares plain references rather than using UnityEngine.Object's
        // equality operator.
        string material = (object)renderer != null && renderer.sharedMaterial != null
            ? renderer.sharedMaterial.name : "none";
        VespaPlugin.Log.LogInfo($"room: ambience: {ps.name} at {ps.transform.position}, " +
            $"rate {ps.emission.rateOverTime.constant:0.#}, cap {ps.main.maxParticles}, " +
            $"layer {ps.gameObject.layer}, material {material}");
    }

    /// <summary>Emits single drips at randomly chosen strand tips at a steady rate.</summary>
    private sealed class Dripper : MonoBehaviour
    {
        /// <summary>
        /// Clock holds the fraction of a drip still owed between frames.
        /// </summary>
        private ParticleSystem ps; private List<Vector3> tips; private float rate, clock;
        public void Set(ParticleSystem system, List<Vector3> at, float perSecond)
        { ps = system; tips = at; rate = perSecond; }
        private void Update()
        {
            // At rate 1.5 and 60 frames per second, each frame adds 0.025, so a drip falls about
            // every 40 frames. A long frame can owe several drips, which the loop emits together.
            clock += Time.deltaTime * rate;
            while (clock >= 1f)
            {
                clock -= 1f;
                // Each drip starts exactly on a random tip with no velocity; gravity from Tune
                // pulls it down.
                var p = new ParticleSystem.EmitParams
                {
                    position = tips[Random.Range(0, tips.Count)],
                    velocity = Vector3.zero,
                    applyShapeToPosition = false,
                };
                ps.Emit(p, 1);
            }
        }
    }
}
