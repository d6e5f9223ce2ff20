/*
 * Reads an attack clip, which is a JSON resource embedded in the assembly, into one AttackClip, or
 * returns null through a single catch that turns any failure into a note. Load parses the whole
 * text with Newtonsoft's JObject. It first fills the per-frame poses and one effect bucket per
 * frame. It then reads the optional lanes and markers, sorts the hit, shake, sound and animation
 * timelines by start frame, and derives animation end frames in Anims. The preview ids must be
 * read before the baked effects, because they filter them. HornetAt relies on the sorted animation
 * list that Load leaves behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// An attack read out of its clip embedded in the mod: the frames of both fighters, the effects on
/// every frame, and the timed lanes of hits, shakes, sounds, animations and beats. The clip is
/// found by its name.
/// </summary>
internal sealed class AttackClip
{
    public string Name = "";
    /// <summary>
    /// Sets how many effect buckets Fx holds and the cap on the last animation's end frame.
    /// </summary>
    public int Frames;
    public Row[] Boss = System.Array.Empty<Row>();
    public Row[] Hornet = System.Array.Empty<Row>();
    /// <summary>
    /// Indexed by frame, with an empty list on frames without effects, so lookups for 0 to Frames-1
    /// never meet null.
    /// </summary>
    public List<FxRow>[] Fx = System.Array.Empty<List<FxRow>>();
    /// <summary>
    /// Each entry is a baked stop read as [at, till, ids]. Entries stay in file order, unsorted.
    /// </summary>
    public readonly List<(int at, int till, string[] ids)> Stops = new List<(int, int, string[])>();
    public readonly List<Hit> Hits = new List<Hit>();
    public readonly List<Cue> Sounds = new List<Cue>();
    public readonly List<Anim> BossAnims = new List<Anim>();
    public readonly List<Anim> HornetAnims = new List<Anim>();
    public readonly List<Beat> Beats = new List<Beat>();
    /// <summary>
    /// Start frames of boss moves whose kind is "put". The set keeps repeated frames once.
    /// </summary>
    public readonly HashSet<int> BossPuts = new HashSet<int>();
    public readonly List<(string id, string[] Ids)> Ties = new List<(string, string[])>();
    /// <summary>
    /// Distinct non-null Boss drawings, in the order of their first frame.
    /// </summary>
    public readonly List<string> BossDrawings = new List<string>();
    /// <summary>The effects of this attack, each at the first frame it appears on.</summary>
    public readonly Dictionary<string, int> FxFirst = new Dictionary<string, int>();
    /// <summary>
    /// Sorted by frame. Entries with a null or empty kind are never added.
    /// </summary>
    public readonly List<(int at, string kind)> Shakes = new List<(int, string)>();
    public string Release = "";
    /// <summary>
    /// Stays -1 when the file has no crossStitch object.
    /// </summary>
    public int CrossStitchAt = -1;
    public float CrossStitchX;
    public float CrossStitchY;
    /// <summary>
    /// Normalized to 1 or -1 when present.
    /// </summary>
    public float CrossStitchFace = -1f;
    /// <summary>The effects marked as preview only; they are left out of the per-frame effects.</summary>
    public readonly HashSet<string> PreviewIds = new HashSet<string>();
    /// <summary>
    /// Both stay -1 without embersOut. EmbersTo is never below EmbersFrom.
    /// </summary>
    public int EmbersFrom = -1;
    public int EmbersTo = -1;
    /// <summary>
    /// Missing fields become 0, "", 0 and "steady". Entries are not sorted.
    /// </summary>
    public readonly List<(int at, string kind, int frames, string ease)> HornetMoves = new List<(int, string, int, string)>();
    /// <summary>
    /// Ids of fx lane entries whose "on" is "hornet".
    /// </summary>
    public readonly HashSet<string> HornetFx = new HashSet<string>();

    /// <summary>
    /// One fighter's pose on one frame. Drawing is null when the array holds no string there.
    /// </summary>
    public sealed class Row
    {
        public float X, Y, Rot;
        public string Drawing;
        public float Sx = 1, Sy = 1;
        public int Face = 1;
    }

    public sealed class FxRow
    {
        public float X, Y, Rot;
        public string Id = "", Drawing = "";
        public float Sx = 1, Sy = 1, Alpha = 1;
    }

    public sealed class Hit
    {
        public int At, Stop;
        public string Id = "", Label = "";
        /// <summary>
        /// These default to "none" rather than the empty string when the key is absent.
        /// </summary>
        public string Mask = "none";
        public string Shake = "none";
        public string Burst = "", Flash = "";
        public string Freeze = "";
        public string[] Holds = System.Array.Empty<string>();
        public Vector2? Push, Way;
        /// <summary>
        /// Way wins whenever set. With Way null and Push (1, 0), Aim is (1, 0), and it is null when
        /// neither is set.
        /// </summary>
        public Vector2? Aim => Way ?? Push;
        /// <summary>
        /// These four flags are true unless the hit sets them false.
        /// </summary>
        public bool Voice = true;
        public bool Crash = true;
        public bool Sparks = true;
        public bool Bloom = true;
    }

    public sealed class Cue
    {
        public int At;
        public string Id = "", Name = "", Label = "";
        public float Vol = 1f, Rate = 1f;
    }

    public sealed class Anim
    {
        /// <summary>
        /// End is derived in Anims and is not read from the file.
        /// </summary>
        public int At, End;
        public string First;
        public string Id = "", Clip = "", Label = "";
    }

    public sealed class Beat
    {
        public int At, Len;
        public string Id = "", Label = "";
    }

    /// <summary>Reads the act out of the clip embedded in the mod, or returns null.</summary>
    public static AttackClip Load(string name, System.Action<string> note)
    {
        // Missing required keys such as baked, frames, boss or hornet, and bad casts, all throw
        // here and end as the "unreadable" note with null.
        try
        {
        using System.IO.Stream stream = typeof(AttackClip).Assembly.GetManifestResourceStream("Vespa.clips." + name + ".json");
        if (stream == null) { note("verdict: clip: no embedded clip " + name); return null; }
        using var reader = new System.IO.StreamReader(stream);
        {
        JObject file = JObject.Parse(reader.ReadToEnd());
        var c = new AttackClip { Name = name, Release = ((string)file["release"] ?? "").Trim().ToLowerInvariant() };
        JObject baked = (JObject)file["baked"];
        c.Frames = (int)baked["frames"];
        c.Boss = ((JArray)baked["boss"]).Select(t => RowOf((JArray)t)).ToArray();
        c.Hornet = ((JArray)baked["hornet"]).Select(t => RowOf((JArray)t)).ToArray();
        c.Fx = new List<FxRow>[c.Frames];
        for (int f = 0; f < c.Frames; f++) c.Fx[f] = new List<FxRow>();

        // This pass runs before the baked effects loop because PreviewIds decides which baked
        // effects are skipped.
        if (file["lanes"] is JObject fxEnds)
            foreach (JObject e in ((JArray)fxEnds["fx"] ?? new JArray()).OfType<JObject>())
            {
                if ((bool?)e["preview"] == true) { string pid = (string)e["id"]; if (pid != null) c.PreviewIds.Add(pid); }
                if ((string)e["on"] == "hornet") { string aid = (string)e["id"]; if (aid != null) c.HornetFx.Add(aid); }
            }
        if (file["lanes"] is JObject ml)
            foreach (JObject mv in ((JArray)ml["hornet_moves"] ?? new JArray()).OfType<JObject>())
                c.HornetMoves.Add(((int?)mv["at"] ?? 0, (string)mv["kind"] ?? "", (int?)mv["frames"] ?? 0, (string)mv["ease"] ?? "steady"));
        if (file["crossStitch"] is JObject cs)
        {
            c.CrossStitchAt = (int?)cs["at"] ?? -1;
            c.CrossStitchX = (float?)cs["x"] ?? 0;
            c.CrossStitchY = (float?)cs["y"] ?? 0;
            // Any face of 0 or more becomes 1. A negative face, or none, becomes -1.
            c.CrossStitchFace = ((float?)cs["face"] ?? -1) >= 0 ? 1 : -1;
        }
        if (file["embersOut"] is JObject eo)
        {
            c.EmbersFrom = (int?)eo["from"] ?? -1;
            // From 10 with to 5 gives EmbersTo 10, and a missing to also gives 10.
            c.EmbersTo = System.Math.Max(c.EmbersFrom, (int?)eo["to"] ?? c.EmbersFrom);
        }
        // Each baked effect row is [frame, id, drawing, x, y, rot, sx, sy, alpha].
        foreach (JArray o in ((JArray)baked["fx"]).OfType<JArray>())
        {
            int f = (int)o[0];
            // Rows outside 0 to Frames-1 are dropped silently.
            if (f < 0 || f >= c.Frames) continue;
            // A null id is tested as "" here.
            if (c.PreviewIds.Contains((string)o[1] ?? "")) continue;
            FxRow row = new FxRow { Id = (string)o[1] ?? "", Drawing = (string)o[2] ?? "",
                X = (float)o[3], Y = (float)o[4], Rot = (float)o[5],
                Sx = (float)o[6], Sy = (float)o[7], Alpha = (float)o[8] };
            c.Fx[f].Add(row);
            // Records the frame of the first row seen in file order for each id.
            if (!c.FxFirst.ContainsKey(row.Id)) c.FxFirst[row.Id] = f;
        }
        foreach (JArray s in ((JArray)baked["stops"] ?? new JArray()).OfType<JArray>())
            c.Stops.Add(((int)s[0], (int)s[1], ((JArray)s[2]).Select(x => (string)x).ToArray()));

        // From here on lanes is read without a null check, so a clip without a lanes object fails
        // to load.
        var lanes = (JObject)file["lanes"];
        foreach (JObject h in ((JArray)lanes["hits"] ?? new JArray()).OfType<JObject>())
        {
            var hit = new Hit { Id = (string)h["id"] ?? "", Label = (string)h["label"] ?? "",
                At = (int?)h["at"] ?? 0, Stop = (int?)h["stop"] ?? 0, Mask = (string)h["mask"] ?? "none", Shake = (string)h["shake"] ?? "none" };
            if (h["holds"] is JArray hs) hit.Holds = hs.Select(x => (string)x).ToArray();
            if (h["push"] is JObject p) hit.Push = new Vector2((float?)p["x"] ?? 0, (float?)p["y"] ?? 0);
            if (h["way"] is JObject w) hit.Way = new Vector2((float?)w["x"] ?? 0, (float?)w["y"] ?? 0);
            hit.Burst = ((string)h["burst"] ?? "").Trim().ToLowerInvariant();
            hit.Flash = ((string)h["flash"] ?? "").Trim().ToLowerInvariant();
            hit.Freeze = ((string)h["freeze"] ?? "").Trim();
            hit.Sparks = (bool?)h["sparks"] ?? true;
            hit.Bloom = (bool?)h["bloom"] ?? true;
            hit.Voice = (bool?)h["voice"] ?? true;
            hit.Crash = (bool?)h["crash"] ?? true;
            c.Hits.Add(hit);
        }
        // List.Sort is not stable, so hits sharing a frame may not keep their file order.
        c.Hits.Sort((x, y) => x.At.CompareTo(y.At));
        foreach (JObject sh in ((JArray)lanes["shakes"] ?? new JArray()).OfType<JObject>())
        {
            string kind = (string)sh["kind"];
            if (kind != null && kind.Length > 0) c.Shakes.Add(((int?)sh["at"] ?? 0, kind));
        }
        c.Shakes.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        foreach (JObject s in ((JArray)lanes["sounds"] ?? new JArray()).OfType<JObject>())
            c.Sounds.Add(new Cue { Id = (string)s["id"] ?? "", Name = (string)s["name"] ?? "",
                Label = (string)s["label"] ?? "", At = (int?)s["at"] ?? 0,
                Vol = (float?)s["vol"] ?? 1f, Rate = (float?)s["rate"] ?? 1f });
        c.Sounds.Sort((x, y) => x.At.CompareTo(y.At));

        // Both animation lanes are optional. A missing or non-array lane leaves its list empty.
        Anims(lanes["boss"] as JArray, c.BossAnims, c.Frames);
        Anims(lanes["hornet"] as JArray, c.HornetAnims, c.Frames);

        // Beats come from the top level, not from lanes, and stay in file order.
        foreach (JObject b in ((JArray)file["beats"] ?? new JArray()).OfType<JObject>())
            c.Beats.Add(new Beat { Id = (string)b["id"] ?? "", Label = (string)b["label"] ?? "",
                At = (int?)b["at"] ?? 0, Len = (int?)b["len"] ?? 0 });

        foreach (JObject m in ((JArray)lanes["boss_moves"] ?? new JArray()).OfType<JObject>())
            if ((string)m["kind"] == "put") c.BossPuts.Add((int?)m["at"] ?? 0);

        foreach (JObject tt in ((JArray)file["ties"] ?? new JArray()).OfType<JObject>())
            c.Ties.Add(((string)tt["id"] ?? "",
                ((JArray)tt["parts"] ?? new JArray()).Select(x => (string)x).ToArray()));

        // Scans every boss frame with a linear Contains, keeping first-seen order.
        foreach (Row r in c.Boss)
            if (r.Drawing != null && !c.BossDrawings.Contains(r.Drawing)) c.BossDrawings.Add(r.Drawing);

        // The two optional clauses appear only when their markers were set.
        note($"verdict: clip {name}: {c.Frames} frames, {c.Hits.Count} hits, {c.Sounds.Count} sounds, " +
             $"{c.BossDrawings.Count} of her drawings, {c.FxFirst.Count} effects ({c.PreviewIds.Count} preview only), {c.Stops.Count} stop(s), {c.Shakes.Count} shake(s)" +
             (c.CrossStitchAt >= 0 ? $", Hornet's own Cross Stitch on {c.CrossStitchAt}" : "") +
             (c.EmbersFrom >= 0 ? $", her embers out {c.EmbersFrom}-{c.EmbersTo}" : ""));
        return c;
        }
        }
        catch (System.Exception ex) { note("verdict: clip " + name + " unreadable (" + ex.Message + ")"); return null; }
    }

    /// <summary>
    /// Only x and y are required. For [1, 2], Drawing is null, Face 1, Rot 0 and scale 1. A
    /// non-string third item also gives a null Drawing, and a null fourth gives Face 1.
    /// </summary>
    static Row RowOf(JArray a) => new Row { X = (float)a[0], Y = (float)a[1], Drawing = a.Count > 2 && a[2].Type == JTokenType.String ? (string)a[2] : null,
                                            Face = a.Count > 3 && a[3].Type != JTokenType.Null ? (int)a[3] : 1,
                                            Rot = a.Count > 4 ? (float)a[4] : 0, Sx = a.Count > 5 ? (float)a[5] : 1, Sy = a.Count > 6 ? (float)a[6] : 1 };

    /// <summary>
    /// Builds the animations of one lane, then lets each animation run until the next one starts.
    /// For example, with Frames 20, an animation at 0 with seq lengths 5 and 5 (len 10) and another
    /// at 6 with loop and len 20 end at 6 and at min(20, 26) = 20.
    /// </summary>
    static void Anims(JArray lane, List<Anim> into, int frames)
    {
        if (lane == null) return;
        foreach (JObject a in lane.OfType<JObject>())
        {
            int len = 0; string first = null;
            // Each seq entry is [drawing, frames]. The lengths add up, and First keeps the first
            // drawing.
            if (a["seq"] is JArray seq) foreach (JArray p in seq.OfType<JArray>()) { len += (int)p[1]; first ??= (string)p[0]; }
            // A looping animation with an explicit len uses that len instead of the seq total.
            if ((bool?)a["loop"] == true && a["len"] != null) len = (int)a["len"];
            into.Add(new Anim { Id = (string)a["id"] ?? "", Clip = (string)a["clip"] ?? "", Label = (string)a["label"] ?? "",
                                 At = (int?)a["at"] ?? 0, End = ((int?)a["at"] ?? 0) + len, First = first });
        }
        into.Sort((x, y) => x.At.CompareTo(y.At));
        // This overwrites every End but the last with the next start, so a gap up to the next
        // animation is filled and an overlap is cut.
        for (int i = 0; i + 1 < into.Count; i++) into[i].End = into[i + 1].At;
        if (into.Count > 0) into[into.Count - 1].End = Mathf.Min(frames, into[into.Count - 1].End);
    }

    /// <summary>The last of her animations that has started by frame f, or null.</summary>
    public Anim HornetAt(int f)
    {
        // Depends on HornetAnims being sorted by At. With starts 0 and 6, f = 5 gives the first
        // animation and f = -1 gives null.
        Anim cur = null;
        foreach (Anim a in HornetAnims) if (a.At <= f) cur = a;
        return cur;
    }
}
