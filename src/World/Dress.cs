/*
 * Builds a boss room's scenery out of renderers already in the loaded scene. Stage first disables
 * a few clashing renderers, then indexes one source renderer per sprite name, then turns lists of
 * P records into new SpriteRenderers under the arena that copy each source's material and sorting.
 * The wall, ceiling, lamp, study and pin lists are built from fixed coordinates on the fighters'
 * plane and pushed to their depth with one perspective scale about a camera sitting CameraDepth in
 * front of z 0. The wall list is re-depthed by Back, topped by WallTop and then mirrored. Two
 * sprites, a cut wall unit and a join shape, are drawn at run time and cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BossKit.Core;
using BossKit.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vespa.Boss.Moves;

namespace Vespa.World;

// Dresses Vespa's room with the hive's own scenery, pulled from the scene
// that is loaded: each piece is a new SpriteRenderer that copies the scene
// renderer holding that sprite (its sprite, material and sorting). Pieces are
// placed by depth, seen from one camera estimate, and the walls are mirrored
// about the arena's axis.
internal static class Dress
{
    /// <summary>
    /// Sprite names looked up among the scene's renderers; Chevron also lends its material, layer
    /// and sorting to every sprite placed through PlaceSprite.
    /// </summary>
    private const string Chevron = "hive_extras_living_0018_Layer-38", Honey = "hive_scenery_0033_h", Rafter = "hive_charm_plinth_0002_3",
                         Post = "hive_scenery_0021_h", Glow = "hive_light_effect"; // the scene's standing lamps: post + pulsing glow

    /// <summary>
    /// SeenFromX and the camera's y mark the point on the z 0 plane straight ahead of the camera,
    /// and CameraDepth is its distance in front of that plane: a piece at depth z is scaled by (z +
    /// CameraDepth) / CameraDepth about that point, so at z 38.1 it doubles. StudyAt is the study's
    /// x on that plane.
    /// </summary>
    private const float StudyAt = 854.7f, SeenFromX = 864.68f, SeenFromY = 716.2f, CameraDepth = 38.1f;

    // The wall units' depths behind the fighters, as "near,far".
    private const string BehindFighters = "0.6,0.87";

    /// <summary>
    /// Names of the two sprites drawn at run time; Place sends pieces with these names to Made
    /// instead of looking them up in the scene.
    /// </summary>
    private const string CutUnit = "hive_scenery_0012_h_cut", Join = "wall_top_join";

    /// <summary>
    /// Hiding runs before Sources, and disabled renderers can still be picked through Sources'
    /// fallback, so a hidden post can still lend its sprite to the new lamps. Walls, ceiling and
    /// lamps are gated here; Study and Pins check their own settings and return 0 when off.
    /// </summary>
    public static void Stage(Scene scene, Arena a)
    {
        int hidden = HideRevealed(scene);
        Dictionary<string, SpriteRenderer> sources = Sources(scene);
        int pieces = 0;
        if (Settings.Walls.Value)
        {
            foreach (P p in Walls())
                pieces += Place(p, sources, a);
        }
        if (Settings.Ceiling.Value)
        {
            foreach (P p in CeilingPieces())
                pieces += Place(p, sources, a);
        }
        if (Settings.Lamps.Value)
        {
            foreach (P p in LampPieces())
                pieces += Place(p, sources, a);
        }
        int props = Study(sources, a) + Pins(sources, a);
        // The counts add up the 1s returned by Place and PlaceSprite, so a missing sprite lowers
        // them rather than stopping the staging.
        VespaPlugin.Log.LogInfo(string.Format("room: dress: {0} pieces, {1} hidden, {2} props (walls {3}, ceiling {4} {5}/{6}, raised {7:0.##} + {8:0.##}, camera y {9:0.##}, lamps {10}, study {11}, needles {12})",
            pieces, hidden, props, Settings.Walls.Value, Settings.Ceiling.Value, Settings.CeilingWall.Value, Settings.CeilingLook.Value,
            Settings.CeilingRaise.Value, Settings.CeilingHoneyRaise.Value, Settings.CameraY.Value, Settings.Lamps.Value, Settings.StudyLook.Value, Settings.Pins.Value));
        // The honey tips go to Ambience only when the ceiling is shown, otherwise an empty list.
        Ambience.Stage(scene, a, Settings.Ceiling.Value ? HoneyTips() : new List<Vector3>());
    }

    // Where a point seen at (seenX, seenY) on the fighters' plane lands at depth z.
    private static Vector2 AtDepth(float seenX, float seenY, float z)
    {
        // k grows linearly with distance from the camera: z 0 gives 1, leaving the point
        // unchanged, while z 18 gives 56.1 / 38.1 ≈ 1.47, so a point 4 units right of SeenFromX
        // lands about 5.89 units right. x scales about SeenFromX, y about the CameraY setting.
        float k = (z + CameraDepth) / CameraDepth;
        return new Vector2(SeenFromX + (seenX - SeenFromX) * k, Settings.CameraY.Value + (seenY - Settings.CameraY.Value) * k);
    }

    /// <summary>
    /// The ceiling used when the CeilingWall setting names a wall: the honeycombs pulled forward, a
    /// row of nine chevrons, two rafters, and for "FarWallBeam" a black beam. "CombWall" sets the
    /// chevrons and rafters at depth 34.5, any other value at 18.
    /// </summary>
    private static IEnumerable<P> WallCeiling(string wall)
    {
        float honey = Settings.CeilingRaise.Value + Settings.CeilingHoneyRaise.Value;
        float grey = Settings.CeilingWallGrey.Value;
        foreach (P p in Ceiling)
        {
            // Honeycombs at 8.82 move to 7 and those at 10.2 to 7.4 (7 + 1.38 × 0.29), raised by
            // both raise settings and drawn 1.25 times larger; the chevrons in Ceiling are not
            // used here.
            if (p.Sprite == Honey)
                yield return Seat(p, 7f + (p.Z - 8.82f) * 0.29f, honey, 0.95f, 1f, 1.25f);
        }

        float z = wall == "CombWall" ? 34.5f : 18f;
        // k runs from -4 to 4, spacing the chevrons 4 units apart on the fighters' plane; odd k
        // sit 0.3 deeper and 0.25 higher to stagger the row. Multiplying by ck keeps each
        // chevron's apparent size after AtDepth pushes it back.
        for (int k = -4; k <= 4; k++)
        {
            float cz = z + (k & 1) * 0.3f;
            float ck = (cz + CameraDepth) / CameraDepth;
            Vector2 at = AtDepth(SeenFromX + k * 4f, 725.05f + (k & 1) * 0.25f, cz);
            yield return new P(Chevron, at.x, at.y, cz, 1.21f * ck, 1.06f * ck, 180f, grey);
        }

        float rz = z + 0.15f;
        float rk = (rz + CameraDepth) / CameraDepth;
        Vector2 right = AtDepth(877.78f, 723.5f, rz);
        Vector2 left = AtDepth(851.58f, 723.5f, rz);
        yield return new P(Rafter, right.x, right.y, rz, 0.86f * rk, 0.86f * rk, 0f, grey);
        // A negative Sx mirrors the left rafter.
        yield return new P(Rafter, left.x, left.y, rz, -0.86f * rk, 0.86f * rk, 0f, grey);

        if (wall == "FarWallBeam")
        {
            // bk is precomputed as 56.7 / 38.1. Dividing by 1.396, which WallTop treats as this
            // sprite's length at scale 1, turns a width of 40 on the fighters' plane into an x
            // scale; grey 0 draws it black.
            float bk = 1.488189f; // (18.6 + CameraDepth) / CameraDepth
            Vector2 beam = AtDepth(SeenFromX, 726.8f, 18.6f);
            yield return new P("hive_extras_living_0014_Layer-34", beam.x, beam.y, 18.6f, 40f * bk / 1.396f, 3f * bk / 3.72f, 0f, 0f);
        }
    }

    // The honeycombs' tips, as seen on the fighters' plane.
    internal static List<Vector3> HoneyTips()
    {
        var tips = new List<Vector3>();
        Vector2[] offsets =
        [
            new Vector2(-1.82f, 1.61f), new Vector2(-1.16f, -3.7f), new Vector2(-0.59f, -0.95f),
            new Vector2(0.17f, 0.19f), new Vector2(0.95f, -4.05f), new Vector2(1.73f, -0.09f),
        ];
        // Built from CeilingPieces, so the tips follow whichever CeilingWall and CeilingLook
        // settings are in force.
        foreach (P p in CeilingPieces())
        {
            if (p.Sprite != Honey)
                continue;
            // 46.1 is 8 plus CameraDepth, so k carries each point from its piece's depth to z 8,
            // where every tip is placed; a honeycomb at 7 gets k = 46.1 / 45.1 ≈ 1.022.
            float k = 46.1f / (p.Z + CameraDepth);
            // Each offset is scaled by the piece's Sx and Sy, so a resized honeycomb moves its six
            // tips with it.
            foreach (Vector2 o in offsets)
            {
                tips.Add(new Vector3(SeenFromX + (p.X + o.x * p.Sx - SeenFromX) * k,
                    Settings.CameraY.Value + (p.Y + o.y * p.Sy - Settings.CameraY.Value) * k, 8f));
            }
        }
        return tips;
    }

    /// <summary>
    /// Returns how many pieces were placed. "Memory" builds the desk from the scene's own sprites
    /// via Place; any other value but "Off" draws the "hive_study" sprites of the same names from
    /// Pack through PlaceSprite, with a different shelf layout.
    /// </summary>
    private static int Study(Dictionary<string, SpriteRenderer> from, Arena a)
    {
        string look = Settings.StudyLook.Value;
        if (look == "Off")
            return 0;

        float x = 0f, y = 0f;
        P[] pieces = look == "Memory"
            ?
            [
                new P("hive_extras_living_0010_Layer-30", x, y, 0.17f, 1.03f, 1.03f),
                new P("hive_extras_living_0011_Layer-31", x + 3.73f, y + 0.4f, 0.86f, 1f, 1f),
                new P("hive_extras_living_0011_Layer-31", x - 3.73f, y + 0.4f, 0.62f, -1f, 1f),
                new P("hive_extra_book", x + 0.61f, y + 0.58f, 0.7f, -1.16f, 0.88f),
                new P("hive_extra_book", x + 0.07f, y + 0.81f, 0.47f, 1.03f, 1.03f),
                new P("hive_extra_book", x + 1.39f, y + 0.68f, 0.4f, -1.16f, 0.88f),
                new P("hive_extra_book", x - 1.32f, y + 0.62f, 0.35f, -1.04f, 0.88f),
            ]
            :
            [
                new P("hive_extras_living_0010_Layer-30", x, y, 0.17f, 1.03f, 1.03f),
                new P("hive_extras_living_0011_Layer-31", x + 2.72f, y + 0.03f, 0.86f, 1.01f, 1.01f),
                new P("hive_extras_living_0012_Layer-32", x - 3.33f, y + 0.05f, 0.62f, 1f, 1f),
                new P("hive_extra_book", x + 0.61f, y + 0.58f, 0.7f, -1.16f, 0.88f),
                new P("hive_extra_book", x + 0.07f, y + 0.81f, 0.47f, 1.03f, 1.03f),
                new P("hive_extra_book", x + 1.39f, y + 0.68f, 0.4f, -1.16f, 0.88f),
                new P("hive_extra_book", x - 1.32f, y + 0.62f, 0.35f, -1.04f, 0.88f),
            ];

        // k is (2.97 + 38.1) / 38.1. Dividing the 1.58 lift by k before AtDepth multiplies by k
        // leaves the desk exactly 1.58 above where y 711 lands at depth 2.97.
        float k = 1.0779527f; // (2.97 + CameraDepth) / CameraDepth
        Vector2 at = AtDepth(StudyAt, 711f + 1.58f / k, 2.97f);
        int placed = 0;
        foreach (P p in pieces)
        {
            // Offsets are added after projection and are not scaled, and every depth gains 2.8, so
            // the desk at 0.17 sits at the anchor's 2.97 and the books fall between 3.15 and 3.5.
            var seated = new P(p.Sprite, at.x + p.X, at.y + p.Y, p.Z + 2.8f, p.Sx, p.Sy);
            placed += look == "Memory" ? Place(seated, from, a) : PlaceSprite(Pack.Sprite("hive_study", p.Sprite), seated, from, a);
        }
        return placed;
    }

    private static IEnumerable<P> LampPieces()
    {
        // Two lamps, each a post and a glow: with the study off they stand close together at x
        // 853.02 and 854.31, otherwise they flank the study at 850.05 and 858.75.
        var (x1, z1, x2, z2) = Settings.StudyLook.Value == "Off"
            ? (853.02f, 1.9f, 854.31f, 4.1f)
            : (850.05f, 3.8f, 858.75f, 4.1f);
        foreach (var (x, z) in new[] { (x1, z1), (x2, z2) })
        {
            float k = (z + CameraDepth) / CameraDepth;
            // The glow sits 0.05 nearer the camera than its post and gets its own scale gk for
            // that depth.
            float gk = (z - 0.05f + CameraDepth) / CameraDepth;
            Vector2 post = AtDepth(x, 713.1f, z);
            Vector2 glow = AtDepth(x, 714.47f, z - 0.05f);
            yield return new P(Post, post.x, post.y, z, 0.84f * k, 1.08f * k);
            yield return new P(Glow, glow.x, glow.y, z - 0.05f, 0.6f * gk, 1.35f * gk);
        }
    }

    public static void Want()
    {
        // Pins later fetches this same name with Borrow.Get; if nothing comes back, PlaceSprite
        // logs it and that pin is skipped.
        Borrow.Ask<Sprite>("needle_throw_in_place0005", "hornet.spriteatlas", Array.Empty<string>());
    }

    private static int Pins(Dictionary<string, SpriteRenderer> from, Arena a)
    {
        if (!Settings.Pins.Value)
            return 0;
        // Two pins, one from Needle.Make and one borrowed, each with a uniform size, a rotation in
        // degrees and a tint that replaces the grey.
        Sprite own = Needle.Make();
        Sprite thrown = Borrow.Get<Sprite>("needle_throw_in_place0005");
        var light = new Color(0.72f, 0.56f, 0.42f);
        var dark = new Color(0.45f, 0.33f, 0.26f);
        return Pin(own, 857.5f, 1.15f, 106f, 3.2f, 1f, dark) + Pin(thrown, 857.25f, 1.3f, 78f, 3.3f, 0.85f, light);

        int Pin(Sprite s, float x, float h, float rot, float z, float size, Color tint)
        {
            // h is the height above y 711 on the fighters' plane; AtDepth then pushes the point to
            // depth z, but the pin's size is not scaled by depth.
            Vector2 at = AtDepth(x, 711f + h, z);
            return PlaceSprite(s, new P("needle", at.x, at.y, z, size, size, rot, 1f, 1f, tint), from, a);
        }
    }

    /// <summary>
    /// Places a sprite that does not come from the scene. Material, layer and sorting come from the
    /// scene's Chevron renderer, so without one nothing is placed and 0 is returned; a null sprite
    /// also returns 0.
    /// </summary>
    private static int PlaceSprite(Sprite s, P p, Dictionary<string, SpriteRenderer> from, Arena a)
    {
        if (s == null)
        {
            VespaPlugin.Log.LogWarning("room: dress: no sprite for " + p.Sprite);
            return 0;
        }
        if (!from.TryGetValue(Chevron, out SpriteRenderer source))
        {
            VespaPlugin.Log.LogWarning("room: dress: no hive_extras_living_0018_Layer-38 to take a material from");
            return 0;
        }
        var go = new GameObject("Vespa Dress " + s.name) { layer = source.gameObject.layer };
        go.transform.SetParent(a.transform, false);
        // Position is set in world space after parenting, so the arena's own transform does not
        // offset the piece.
        go.transform.position = new Vector3(p.X, p.Y, p.Z);
        go.transform.rotation = Quaternion.Euler(0f, 0f, p.Rot);
        go.transform.localScale = new Vector3(p.Sx, p.Sy, 1f);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.sharedMaterial = source.sharedMaterial;
        sr.sortingLayerID = source.sortingLayerID;
        sr.sortingOrder = source.sortingOrder;
        // A Tint replaces the grey entirely; without one, Grey scales all three channels equally
        // and Alpha sets the transparency.
        sr.color = p.Tint ?? new Color(p.Grey, p.Grey, p.Grey, p.Alpha);
        return 1;
    }

    // Moves a piece to depth z along the line from the camera, keeping its look.
    private static P Seat(P p, float z, float raise, float grey, float alpha = 1f, float scale = 1f)
    {
        // k is the ratio of distances from the camera, so the piece keeps its apparent position
        // and size: moving a honeycomb from 8.82 to 7 gives k = 45.1 / 46.92 ≈ 0.961. The raise is
        // added as if measured on the fighters' plane, multiplied up to the new depth, and scale
        // enlarges on top of k.
        float k = (z + CameraDepth) / (p.Z + CameraDepth);
        return new P(p.Sprite, SeenFromX + (p.X - SeenFromX) * k, Settings.CameraY.Value + (p.Y - Settings.CameraY.Value) * k + raise * (z + CameraDepth) / CameraDepth,
            z, p.Sx * k * scale, p.Sy * k * scale, p.Rot, grey, alpha);
    }

    private static IEnumerable<P> CeilingPieces()
    {
        // A CeilingWall other than "Off" replaces the whole ceiling with WallCeiling's version.
        if (Settings.CeilingWall.Value != "Off")
        {
            foreach (P p in WallCeiling(Settings.CeilingWall.Value))
                yield return p;
            yield break;
        }

        string look = Settings.CeilingLook.Value;
        float raise = Settings.CeilingRaise.Value;
        float honey = raise + Settings.CeilingHoneyRaise.Value;
        float back = Settings.CeilingGrey.Value;
        // Chevrons always stay at their own depth with the CeilingGrey setting; only honeycombs
        // move. "R23" leaves them too, "SoftSpikes" pulls them to 6.2–6.6 at grey 0.7, and every
        // other look pulls them to 7–7.4, larger and at grey 0.95.
        foreach (P p in Ceiling)
        {
            bool isHoney = p.Sprite == Honey;
            if (look == "R23" || !isHoney)
                yield return Seat(p, p.Z, raise, back);
            else if (look == "SoftSpikes")
                yield return Seat(p, 6.2f + (p.Z - 8.82f) * 0.29f, honey, 0.7f);
            else
                yield return Seat(p, 7f + (p.Z - 8.82f) * 0.29f, honey, 0.95f, 1f, 1.25f);
        }
        // Front pieces stay at depth with the CeilingFrontGrey setting for "R23", move back 2 at
        // grey 0.7 for "SoftSpikes", and otherwise move back 1.1 at grey 0.5 with alpha 0.7.
        foreach (P p in CeilingFront)
        {
            if (look == "R23")
                yield return Seat(p, p.Z, raise, Settings.CeilingFrontGrey.Value);
            else if (look == "SoftSpikes")
                yield return Seat(p, p.Z + 2f, raise, 0.7f);
            else
                yield return Seat(p, p.Z + 1.1f, raise, 0.5f, 0.7f);
        }
        // HazedBand also gets a wide black band at 7.6; it is not seated, so the raise is added to
        // its height unscaled.
        if (look == "HazedBand")
            yield return new P("hive_extras_living_0014_Layer-34", 864.7f, 728.6f + raise, 7.6f, 46f, 1.1f, 0f, 0f);
    }

    // One renderer per sprite name: a lit, enabled one under the hive's scenery
    // first, else the first one found anywhere in the scene.
    private static Dictionary<string, SpriteRenderer> Sources(Scene scene)
    {
        // hive holds the preferred renderers and any the first renderer seen per name; the loop
        // after the scan fills hive's gaps from any, giving one entry per sprite name found.
        var hive = new Dictionary<string, SpriteRenderer>();
        var any = new Dictionary<string, SpriteRenderer>();
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            foreach (SpriteRenderer sr in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr.sprite == null)
                    continue;
                string name = sr.sprite.name;
                // The red-channel test passes over renderers tinted dark; the first qualifying
                // renderer per name wins.
                if (InHiveScenery(sr.transform) && sr.enabled && sr.color.r > 0.5f && !hive.ContainsKey(name))
                    hive[name] = sr;
                if (sr.color.r > 0.5f && !any.ContainsKey(name))
                    any[name] = sr;
                else if (!any.ContainsKey(name))
                    any[name] = sr;
            }
        }
        foreach (KeyValuePair<string, SpriteRenderer> kv in any)
        {
            if (!hive.ContainsKey(kv.Key))
                hive[kv.Key] = kv.Value;
        }
        return hive;
    }

    private static bool InHiveScenery(Transform t)
    {
        // Walks up through every ancestor, so the object itself or any ancestor named "Hive
        // Scenery" counts, however deep the nesting.
        for (Transform at = t; at != null; at = at.parent)
        {
            if (at.name == "Hive Scenery")
                return true;
        }
        return false;
    }

    private static int Place(P p, Dictionary<string, SpriteRenderer> from, Arena a)
    {
        // Returns 1 for a placed piece and 0 when its sprite is missing; the two run-time sprites
        // are built or fetched by Made and placed through PlaceSprite.
        if (p.Sprite == CutUnit || p.Sprite == Join)
            return PlaceSprite(Made(p.Sprite, from), p, from, a);

        if (!from.TryGetValue(p.Sprite, out SpriteRenderer source))
        {
            VespaPlugin.Log.LogWarning("room: dress: no sprite " + p.Sprite + " in the scene");
            return 0;
        }
        var go = new GameObject("Vespa Dress " + p.Sprite) { layer = source.gameObject.layer };
        go.transform.SetParent(a.transform, false);
        go.transform.position = new Vector3(p.X, p.Y, p.Z);
        go.transform.rotation = Quaternion.Euler(0f, 0f, p.Rot);
        go.transform.localScale = new Vector3(p.Sx, p.Sy, 1f);
        var sr = go.AddComponent<SpriteRenderer>();
        // Sprite, material, layer and sorting all come from the scene renderer, so the piece draws
        // among the scenery as that renderer would; only its transform and colour are set here.
        sr.sprite = source.sprite;
        sr.sharedMaterial = source.sharedMaterial;
        sr.sortingLayerID = source.sortingLayerID;
        sr.sortingOrder = source.sortingOrder;
        // The glow keeps the source's colour, ignoring grey and alpha, and moves to the Default
        // sorting layer while keeping the source's order.
        sr.color = p.Sprite == Glow ? source.color : new Color(p.Grey, p.Grey, p.Grey, p.Alpha);
        if (p.Sprite == Glow)
            sr.sortingLayerID = SortingLayer.NameToID("Default");
        return 1;
    }

    // Hides the end scenery's own lamps, books and tents, which the dress replaces.
    private static int HideRevealed(Scene scene)
    {
        // Only renderers under "End Scenery" and not under "Hive Scenery" are touched; matches are
        // disabled, not destroyed, and counted.
        int hidden = 0;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            foreach (SpriteRenderer sr in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr.sprite == null || InHiveScenery(sr.transform) || !InEndScenery(sr.transform))
                    continue;
                string name = sr.sprite.name;
                if (name == Post || name == "hive_extra_book" || name.StartsWith("hornet_tent_"))
                {
                    sr.enabled = false;
                    hidden++;
                }
            }
        }
        return hidden;
    }

    private static bool InEndScenery(Transform t)
    {
        for (Transform at = t; at != null; at = at.parent)
        {
            if (at.name == "End Scenery")
                return true;
        }
        return false;
    }

    // The right wall, then each piece again mirrored onto the left.
    private static IEnumerable<P> Walls()
    {
        // The right wall at the fighters' plane: the first entry is the crust, a black band turned
        // 90 degrees, and the rest are stacked units at small negative depths, in front of z 0.
        var right = new List<P>
        {
            new P("hive_extras_living_0014_Layer-34", 883.55f, 719f, 0.04f, 11.973f, 1.912f, 90f, 0f),
            new P("hive_scenery_0004_h", 882.01f, 710.73f, -0.1f, 0.718f, 1.047f),
            new P("hive_scenery_0012_h", 880.74f, 709.69f, -0.03f, 1.151f, 1.281f),
            new P("hive_scenery_0016_h", 881.28f, 708.77f, -0.04f, 1.101f, 1.221f),
            new P("hive_scenery_0016_h", 881.19f, 711.65f, -0.04f, 1.101f, 1.181f),
            new P("hive_scenery_0012_h", 880.69f, 715.12f, -0.1f, 1.147f, 1.277f),
            new P("hive_scenery_0016_h", 881.18f, 714.2f, -0.24f, 1.093f, 1.212f),
            new P("hive_scenery_0016_h", 881.09f, 717.06f, -0.24f, 1.093f, 1.173f),
            new P("hive_scenery_0012_h", 880.69f, 720.53f, -0.12f, 1.146f, 1.276f),
            new P("hive_scenery_0016_h", 881.17f, 719.59f, -0.26f, 1.092f, 1.212f),
            new P("hive_scenery_0016_h", 881.08f, 722.45f, -0.26f, 1.092f, 1.172f),
            new P("hive_scenery_0012_h", 880.68f, 725.92f, -0.14f, 1.146f, 1.275f),
            new P("hive_scenery_0016_h", 881.17f, 724.97f, -0.28f, 1.092f, 1.211f),
            new P("hive_scenery_0016_h", 881.08f, 727.82f, -0.28f, 1.092f, 1.171f),
            new P("hive_scenery_0012_h", 880.67f, 731.32f, -0.16f, 1.145f, 1.275f),
            new P("hive_scenery_0016_h", 881.16f, 730.34f, -0.3f, 1.091f, 1.21f),
            new P("hive_scenery_0016_h", 881.07f, 733.2f, -0.3f, 1.091f, 1.171f),
        };

        float far = Settings.WallFarGrey.Value;
        // Three rows of far units, 16.86 apart in height, at depth about 17, turned 180 degrees
        // and drawn at the WallFarGrey setting.
        for (int row = 0; row < 3; row++)
        {
            float up = 16.86f * row;
            right.Add(new P("hive_scenery_0012_h", 884.95f, 702f + up, 17.57f, 1.12f, 1.282f, 180f, far));
            right.Add(new P("hive_scenery_0012_h", 885.84f, 702.99f + up, 16.81f, 1.12f, 1.282f, 180f, far));
            right.Add(new P("hive_scenery_0016_h", 885.44f, 706.52f + up, 17.42f, 1.066f, 1.217f, 180f, far));
            right.Add(new P("hive_scenery_0012_h", 884.94f, 707.45f + up, 17.56f, 1.12f, 1.282f, 180f, far));
            right.Add(new P("hive_scenery_0016_h", 885.35f, 709.4f + up, 17.42f, 1.066f, 1.175f, 180f, far));
            right.Add(new P("hive_scenery_0016_h", 885.23f, 711.9f + up, 17.15f, 1.066f, 1.282f, 180f, far));
            right.Add(new P("hive_scenery_0012_h", 884.94f, 712.87f + up, 17.53f, 1.12f, 1.282f, 180f, far));
            right.Add(new P("hive_scenery_0018_h", 886.02f, 713.08f + up, 17.39f, 0.864f, 1.073f, 180f, far));
            right.Add(new P("hive_scenery_0016_h", 885.23f, 714.75f + up, 17.15f, 1.066f, 1.198f, 180f, far));
            right.Add(new P("hive_scenery_0018_h", 886.02f, 716f + up, 17.39f, 0.864f, 1.073f, 180f, far));
        }

        // In the style WallStyle selects, depths is empty and Back returns the list unchanged,
        // since splitting "" gives a single part; the crust is instead re-seated from 0.04 to
        // -0.02. Otherwise the near pieces go behind the fighters through Back.
        string depths = TeamCherry ? "" : BehindFighters;
        right = Back(right, depths);
        if (TeamCherry && WallLayerTryEmpty())
        {
            right = right.Select(p => p.Sprite == "hive_extras_living_0014_Layer-34" && p.Z > 0f && p.Z < 1f ? Reseat(p, -0.02f) : p).ToList();
        }
        // WallTop runs after Back so it sees the re-seated units; its new tiles go through Back
        // themselves.
        right = WallTop(right, depths);

        // 1729.4 is twice 864.7, so each copy lies as far left of x 864.7 as the original lies
        // right, e.g. 883.55 becomes 845.85. The 90-degree band keeps Sx and rotation, since its
        // local x runs vertically and negating it would flip it top to bottom.
        foreach (P p in right)
        {
            yield return p;
            bool upright = p.Sprite == "hive_extras_living_0014_Layer-34" && p.Rot == 90f;
            yield return new P(p.Sprite, 1729.4f - p.X, p.Y, p.Z, upright ? p.Sx : -p.Sx, p.Sy, upright ? p.Rot : -p.Rot, p.Grey, p.Alpha);
        }
    }

    private static bool TeamCherry => Settings.WallStyle.Value == "TeamCherry";

    // Tops the near wall: drops its units above the top, cuts the top cell off
    // the highest unit left, stretches the crust up to the camera's height and
    // stacks floor tiles and a join up the wall.
    private static List<P> WallTop(List<P> right, string depths)
    {
        // Only near units above y 716.7 are dropped; far rows and other sprites stay whatever
        // their height.
        List<P> kept = right.Where(p => !Unit(p) || !(p.Y > 716.7f)).ToList();

        // top indexes the highest remaining near 0012 unit; with none, nothing is cut.
        int top = -1;
        for (int i = 0; i < kept.Count; i++)
        {
            if (Unit(kept[i]) && kept[i].Sprite == "hive_scenery_0012_h" && (top < 0 || kept[i].Y > kept[top].Y))
                top = i;
        }
        if (top >= 0)
        {
            P t = kept[top];
            kept[top] = new P(CutUnit, t.X, t.Y, t.Z, t.Sx, t.Sy, t.Rot, t.Grey, t.Alpha, t.Tint);
        }

        for (int i = 0; i < kept.Count; i++)
        {
            P m = kept[i];
            if (m.Sprite != "hive_extras_living_0014_Layer-34" || m.Rot != 90f || m.Z > 1f)
                continue;
            // Turned 90 degrees, the band's length runs along Y and equals Sx × 1.396. Its bottom
            // is held and its top moved to SeenFromY: a band at 719 with Sx 11.973 has its bottom
            // at 710.64, spans 5.56 and becomes Sx 3.98 centred at 713.42.
            float bottom = m.Y - m.Sx * 1.396f / 2f;
            float span = SeenFromY - bottom;
            kept[i] = new P(m.Sprite, m.X, bottom + span / 2f, m.Z, span / 1.396f, m.Sy, m.Rot, m.Grey, m.Alpha, m.Tint);
        }

        // Five-entry patterns vary each tile's size, tilt, sideways shift, flip and gap, repeating
        // every five tiles.
        float[] sizes = [1f, 0.9f, 1.08f, 0.94f, 1.04f];
        float[] tilts = [0f, 2.5f, -2f, 1.2f, -1.5f];
        float[] shifts = [0f, 0.14f, -0.08f, 0.1f, 0.03f];
        float[] flips = [1f, -1f, 1f, 1f, -1f];
        float[] gaps = [-0.15f, 0.04f, -0.06f, 0.08f, -0.1f];
        var tiles = new List<P>();
        float y = 716.95f;
        // Tiles stack from 716.95 until the next would start at 728 or above: the first is 3.8125
        // long, centred at 718.86, and the next starts at 720.61 after its -0.15 gap. Each tile
        // sits 0.01 nearer the camera than the one below.
        for (int n = 0; y < 728f; n++)
        {
            int r = n % sizes.Length;
            float size = sizes[r];
            float length = 3.8125f * size;
            tiles.Add(new P("hive_floor_03", 879.675f + 0.7421875f * size + shifts[r], y + length / 2f, -0.32f - 0.01f * n, size * flips[r], size, 90f + tilts[r]));
            y += length + gaps[r];
        }
        tiles.Add(new P(Join, 879.9572f, 716.0127f, -0.05f, 1f, 1f));
        kept.AddRange(Back(tiles, depths));
        return kept;

        // Near wall units: either unit sprite at depth below 1.
        static bool Unit(P p) => p.Z < 1f && (p.Sprite == "hive_scenery_0012_h" || p.Sprite == "hive_scenery_0016_h");
    }

    private static Sprite Made(string name, Dictionary<string, SpriteRenderer> from)
    {
        // A destroyed Unity object compares equal to null, so a cached sprite that no longer
        // exists is rebuilt.
        if (made.TryGetValue(name, out Sprite have) && have != null)
            return have;

        // The cut unit needs the scene's 0012 unit as a source; without it null is returned and
        // PlaceSprite logs the missing sprite.
        Sprite sprite = name == CutUnit
            ? (from.TryGetValue("hive_scenery_0012_h", out SpriteRenderer unit) ? CutTopCell(unit.sprite) : null)
            : JoinSprite();
        if (sprite == null)
            return null;
        sprite.name = name;
        // DontUnloadUnusedAsset keeps the texture and sprite from being freed by Unity's unload of
        // unused assets.
        sprite.texture.hideFlags = sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        made[name] = sprite;
        return sprite;
    }

    // A copy of the unit's sprite with its top cell cleared.
    private static Sprite CutTopCell(Sprite s)
    {
        // The cell's outline in pixels of the sprite's rect, with y measured from the bottom.
        Vector2[] cell =
        [
            new Vector2(0f, 0f), new Vector2(40f, 0f), new Vector2(40f, 92f), new Vector2(40.5f, 94f), new Vector2(21f, 116f),
            new Vector2(18f, 118f), new Vector2(13f, 114f), new Vector2(6f, 111f), new Vector2(0f, 109f),
        ];
        Texture texture = s.texture;
        Rect rect;
        Vector2 offset;
        // textureRect throws for tightly packed sprites; the full rect with no offset is used
        // then.
        try
        {
            rect = s.textureRect;
            offset = s.textureRectOffset;
        }
        catch (Exception)
        {
            rect = s.rect;
            offset = Vector2.zero;
        }
        int w = Mathf.RoundToInt(rect.width);
        int h = Mathf.RoundToInt(rect.height);
        // Fewer than 2 pixels on a side gives null, so Made caches nothing.
        if (w < 2 || h < 2)
            return null;

        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        // Blit's scale and offset pick out just the sprite's rect, in UV terms, into a w by h
        // target.
        Graphics.Blit(texture, rt, new Vector2(rect.width / texture.width, rect.height / texture.height), new Vector2(rect.x / texture.width, rect.y / texture.height));
        Color32[] pixels = GpuCopy.ReadNow(rt, GpuCopy.Encode(texture));

        int cut = 0;
        for (int row = 0; row < h; row++)
        {
            for (int col = 0; col < w; col++)
            {
                // The test point is the pixel's centre, with y taken as h - row - 0.5; only pixels
                // with some alpha inside the cell are cleared and counted.
                if (Inside(cell, col + 0.5f, h - row - 0.5f) && pixels[row * w + col].a > 0)
                {
                    pixels[row * w + col] = default;
                    cut++;
                }
            }
        }

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = CutUnit };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = texture.filterMode;
        tex.SetPixels32(pixels);
        tex.Apply(false, false);

        // The pivot is measured from the sprite's full rect; subtracting offset re-measures it
        // from the texture rect that was read, then it is normalised by w and h.
        Vector2 pivot = s.pivot - offset;
        Sprite result = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(pivot.x / w, pivot.y / h), s.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
        Vector2[] vertices = s.vertices;
        var geometry = new Vector2[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // Vertices are in units about the pivot; times pixelsPerUnit plus the pivot gives
            // pixels, clamped to the new texture, so the cut sprite keeps the original's mesh and
            // triangles.
            geometry[i] = new Vector2(Mathf.Clamp(vertices[i].x * s.pixelsPerUnit + pivot.x, 0f, w),
                Mathf.Clamp(vertices[i].y * s.pixelsPerUnit + pivot.y, 0f, h));
        }
        result.OverrideGeometry(geometry, s.triangles);
        VespaPlugin.Log.LogInfo(string.Format("room: walls' top: {0} read back {1} x {2} px, its top cell cut ({3} px)", s.name, w, h, cut));
        return result;
    }

    // A black shape joining the wall's top to the tiles above it.
    private static Sprite JoinSprite()
    {
        // The outline is in units: four straight points, then 24 points along a quadratic Bézier
        // from start through bend to end, then three more near the bottom left.
        var outline = new List<Vector2>
        {
            new Vector2(1.024f, 0.016f), new Vector2(1.024f, 1.006f), new Vector2(0.275f, 1.006f), new Vector2(0.275f, 0.707f),
        };
        var start = new Vector2(0.275f, 0.707f);
        var bend = new Vector2(0.275f, 0.546f);
        var end = new Vector2(0.171f, 0.396f);
        for (int i = 1; i <= 24; i++)
        {
            float t = i / 24f;
            outline.Add((1f - t) * (1f - t) * start + 2f * (1f - t) * t * bend + t * t * end);
        }
        outline.AddRange([new Vector2(0.008f, 0.186f), new Vector2(0.024f, 0.131f), new Vector2(0.056f, 0.016f)]);
        // Multiplying by 128 converts to pixels at the sprite's 128 pixels per unit; 133 by 129
        // pixels covers the widest x of 131.1 and top y of 128.8.
        Vector2[] poly = outline.Select(v => v * 128f).ToArray();

        var pixels = new Color32[133 * 129];
        for (int y = 0; y < 129; y++)
        {
            for (int x = 0; x < 133; x++)
            {
                // Each pixel is sampled on a 4 by 4 grid, and alpha is 255 times the covered share
                // with integer division, so 8 of 16 samples give 127.
                int covered = 0;
                for (int sy = 0; sy < 4; sy++)
                {
                    for (int sx = 0; sx < 4; sx++)
                    {
                        if (Inside(poly, x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f))
                            covered++;
                    }
                }
                pixels[y * 133 + x] = new Color32(0, 0, 0, (byte)(255 * covered / 16));
            }
        }

        var tex = new Texture2D(133, 129, TextureFormat.RGBA32, false) { name = Join };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels32(pixels);
        tex.Apply(false, false);
        // A zero pivot puts the sprite's origin at its bottom-left corner.
        return Sprite.Create(tex, new Rect(0f, 0f, 133f, 129f), Vector2.zero, 128f, 0u, SpriteMeshType.FullRect);
    }

    private static bool Inside(Vector2[] poly, float x, float y)
    {
        // Even-odd test counting crossings of a ray from (x, y) to the right. The first condition
        // holds only when an edge's ends lie on opposite sides of y, so the division after it
        // never has a zero denominator.
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if (poly[i].y > y != poly[j].y > y && x < (poly[j].x - poly[i].x) * (y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        }
        return inside;
    }

    private static bool WallLayerTryEmpty()
    {
        return true;
    }

    private static P Reseat(P p, float z)
    {
        float cx = 864.7f;
        float cy = Settings.CameraY.Value;
        // Scales about (864.7, CameraY) by the ratio of camera distances, as Seat does, keeping
        // the tint.
        float k = (z + CameraDepth) / (p.Z + CameraDepth);
        return new P(p.Sprite, cx + (p.X - cx) * k, cy + (p.Y - cy) * k, z, p.Sx * k, p.Sy * k, p.Rot, p.Grey, p.Alpha, p.Tint);
    }

    // Moves the wall's near pieces back to the depths in spec ("near,far" or
    // "near,far,front"), re-seated so they look the same from the camera.
    private static List<P> Back(List<P> pieces, string spec)
    {
        // A null spec counts as empty; fewer than two parts or an unparsable number returns the
        // list as given.
        string[] parts = (spec ?? "").Split(',');
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (parts.Length < 2
            || !float.TryParse(parts[0].Trim(), NumberStyles.Float, inv, out float lo)
            || !float.TryParse(parts[1].Trim(), NumberStyles.Float, inv, out float hi))
            return pieces;

        bool front = parts.Length > 2 && parts[2].Trim() == "front";
        float cx = 864.7f;
        float cy = Settings.CameraY.Value;
        var result = new List<P>(pieces.Count);
        foreach (P p in pieces)
        {
            float z;
            // Near pieces from -0.3 to -0.03 map linearly onto lo to hi, so with "0.6,0.87" a unit
            // at -0.1 goes to 0.8. With "front", the 0004 piece at a negative depth stays where it
            // is.
            if (p.Z < 0f && !(front && p.Sprite == "hive_scenery_0004_h"))
                z = lo + (p.Z + 0.3f) * (hi - lo) / 0.27f;
            else if (p.Z >= 0f && p.Z < 1f && hi >= p.Z - 0.004f)
                z = hi + 0.03f;
            else
            {
                result.Add(p);
                continue;
            }
            float k = (z + CameraDepth) / (p.Z + CameraDepth);
            result.Add(new P(p.Sprite, cx + (p.X - cx) * k, cy + (p.Y - cy) * k, z, p.Sx * k, p.Sy * k, p.Rot, p.Grey, p.Alpha, p.Tint));
        }
        VespaPlugin.Log.LogInfo(string.Format("room: walls behind the fighters ({0}): the column's units{1} onto z {2:0.###}..{3:0.###}{4}, re-seated about ({5:0.##}, {6:0.##})",
            spec, front ? "" : " and crust", lo, hi, hi >= 0.036f ? string.Format(", the panel to {0:0.###}", hi + 0.03f) : "", cx, cy));
        return result;
    }

    /// <summary>
    /// Cache of run-time sprites by name, filled by Made.
    /// </summary>
    private static readonly Dictionary<string, Sprite> made = [];

    /// <summary>
    /// Back ceiling: four chevrons turned 180 degrees at 12.05 and six honeycombs between 8.82 and
    /// 10.2, placed roughly symmetrically about x 864.7.
    /// </summary>
    private static readonly P[] Ceiling =
    [
        new P(Chevron, 843.7f, 727.4f, 12.05f, 1.593f, 1.395f, 180f),
        new P(Chevron, 854.6f, 727.4f, 12.05f, 1.593f, 1.395f, 180f),
        new P(Chevron, 874.66f, 727.4f, 12.05f, 1.593f, 1.395f, 180f),
        new P(Chevron, 885.72f, 727.4f, 12.05f, 1.593f, 1.395f, 180f),
        new P(Honey, 852.15f, 723.34f, 8.82f, 0.764f, 0.757f),
        new P(Honey, 856.64f, 724.48f, 9.35f, 0.722f, 0.506f),
        new P(Honey, 862.43f, 725.01f, 10.2f, 0.659f, 0.421f),
        new P(Honey, 867.4f, 724.86f, 9.35f, 0.648f, 0.415f),
        new P(Honey, 873.08f, 724.63f, 10.2f, 0.735f, 0.515f),
        new P(Honey, 877.57f, 723.22f, 8.82f, 0.764f, 0.788f),
    ];

    /// <summary>
    /// Front ceiling pieces at 5.1 to 5.6, nearer the camera than the back ceiling; the sign of Sx
    /// mirrors the two rafters.
    /// </summary>
    private static readonly P[] CeilingFront =
    [
        new P(Chevron, 850.93f, 725.29f, 5.2f, 1.375f, 1.205f, 180f),
        new P(Chevron, 860.19f, 725.21f, 5.35f, 1.38f, 1.209f, 180f),
        new P(Chevron, 864.71f, 726.28f, 5.6f, 1.388f, 1.216f, 180f),
        new P(Chevron, 869.23f, 725.21f, 5.35f, 1.38f, 1.209f, 180f),
        new P(Chevron, 878.48f, 725.29f, 5.2f, 1.375f, 1.205f, 180f),
        new P(Rafter, 879.54f, 723.57f, 5.1f, 0.975f, 0.975f),
        new P(Rafter, 849.88f, 723.57f, 5.1f, -0.975f, 0.975f),
    ];

    /// <summary>
    /// One placement: sprite name, world position and depth, scale (negative to mirror), rotation
    /// in degrees about z, grey, alpha, and an optional tint that only PlaceSprite applies.
    /// </summary>
    private readonly struct P
    {
        public readonly string Sprite;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float Sx;
        public readonly float Sy;
        public readonly float Rot;
        public readonly float Grey;
        public readonly float Alpha;
        public readonly Color? Tint;

        public P(string sprite, float x, float y, float z, float sx, float sy, float rot = 0f, float grey = 1f, float alpha = 1f, Color? tint = default)
        {
            Sprite = sprite;
            X = x;
            Y = y;
            Z = z;
            Sx = sx;
            Sy = sy;
            Rot = rot;
            Grey = grey;
            Alpha = alpha;
            Tint = tint;
        }
    }
}
