/*
 * Reads a built-in text table and an optional JSON voice package once, on first use, into static
 * maps of moments, groups, levels and per-clip pitch, gain and EQ, then plays a boss's spoken
 * lines on request. Want reads the table, binds the settings and asks for each grouped clip from
 * its assets file. Say takes a moment through the setting or the table to a group, applies the
 * hurt silence, the moment's chance and cooldown and the shared minimum gap, then picks a clip.
 * The clip plays on one child Source per boss, whose audio-thread filter runs the line's EQ stages
 * and gain. An Air component records fast falls so Landing can tell whether a landing line should
 * sound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Vespa.Boss
{
    /// <summary>
    /// Her voice: each moment of the fight names a group of lines in the built-in table, and the
    /// line picked from it plays through its own peaking EQ and gain from the voice package,
    /// scaled per group and by the volume setting. If the table is missing she is silent.
    /// </summary>
    internal static class Voice
    {
        /// <summary>
        /// One clip's numbers from the voice package: Gain is linear (converted from gain_db at
        /// read time), and EqDb holds one dB value per EqHz band in the same order; a clip with no
        /// package entry gets an empty EqDb, so no EQ stages run.
        /// </summary>
        private sealed class Line
        {
            public string Clip = "";
            public float Pitch = 1f;
            public float Gain = 1f;
            public float[] EqDb = Array.Empty<float>();
        }
        /// <summary>
        /// Added once per boss by Watch; it keeps FallAt as the last frame time her downward speed
        /// reached landingFall, and Landing compares that time against landingWithin.
        /// </summary>
        private sealed class Air : MonoBehaviour
        {
            public Kit K;
            public float FallAt = -10f;
            private void Update()
            {
                var k = K;
                if (k == null || k.Self == null || k.Body == null) return;
                // With landingFall at 10, a vertical velocity of -10 or lower counts as falling;
                // FallAt keeps moving forward for as long as the fall lasts, so it ends up at the
                // last fast frame before touchdown.
                if (k.Body.linearVelocity.y <= -landingFall) FallAt = Time.time;
            }
        }
        private sealed class Source : MonoBehaviour
        {
            public AudioSource Src;
            /// <summary>
            /// Play runs on the main thread and OnAudioFilterRead on the audio thread, so new
            /// coefficients are handed over through this volatile field and taken up only at the
            /// start of the next filter call, never mid-buffer.
            /// </summary>
            private volatile float[] pending;
            private float[] coef;
            private int stages;
            /// <summary>
            /// Filter state, two values per EQ stage per channel, laid out channel by channel.
            /// </summary>
            private float[] z = Array.Empty<float>();
            private float gain = 1f;
            public void Play(AudioClip c, Line line, float vol, float groupGain = 1f)
            {
                if (Src == null) return;
                Src.Stop();
                // The game object is renamed with the EQ values and the combined gain, so the
                // active settings show in the scene hierarchy.
                var final = line.Gain * groupGain;
                var shown = new string[line.EqDb.Length];
                for (var i = 0; i < shown.Length; i++) shown[i] = line.EqDb[i].ToString("0.#", CultureInfo.InvariantCulture);
                gameObject.name = "Vespa Voice ~tone " + string.Join(",", shown)
                                 + " x" + final.ToString("0.####", CultureInfo.InvariantCulture);
                // The coefficient array carries line.Gain times groupGain as its last entry, so
                // group level is applied in the filter rather than through Src.volume and escapes
                // the 0..1 clamp below.
                pending = Coefficients(line, AudioSettings.outputSampleRate, groupGain);
                Src.clip = c;
                Src.pitch = line.Pitch;
                Src.volume = Mathf.Clamp01(vol);
                Src.loop = false;
                Src.Play();
            }
            private void OnAudioFilterRead(float[] data, int channels)
            {
                // Taking a new coefficient set clears the filter state, so each new line starts
                // from silence in the filter rather than carrying the previous line's tail.
                var p = pending;
                if (p != null)
                {
                    pending = null;
                    coef = p;
                    // The array is five coefficients per stage plus one trailing gain: a length of
                    // 11 means two stages, and a length of 1 (no EQ bands) means zero stages and
                    // gain only.
                    stages = (p.Length - 1) / 5;
                    gain = p[p.Length - 1];
                    z = new float[Mathf.Max(1, channels) * stages * 2];
                }
                if (coef == null || channels <= 0) return;
                // Reallocates if the channel count differs from what the state was sized for, such
                // as the mono-sized state from a call that reported zero channels.
                if (z.Length != channels * stages * 2) z = new float[channels * stages * 2];
                // Samples are interleaved, so sample i of channel c sits at i * channels + c.
                var n = data.Length / channels;
                for (var c = 0; c < channels; c++)
                {
                    for (var i = 0; i < n; i++)
                    {
                        var k = i * channels + c;
                        var x = data[k];
                        for (var s = 0; s < stages; s++)
                        {
                            var a = s * 5;
                            var b = (c * stages + s) * 2;
                            // Transposed direct form II biquad: y = b0·x + s1, then s1 = b1·x −
                            // a1·y + s2 and s2 = b2·x − a2·y, where coef holds b0, b1, b2, a1, a2
                            // with a0 already divided out.
                            var y = coef[a] * x + z[b];
                            z[b] = coef[a + 1] * x - coef[a + 3] * y + z[b + 1];
                            z[b + 1] = coef[a + 2] * x - coef[a + 4] * y;
                            x = y;
                        }
                        data[k] = x * gain;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a clip-name prefix to the assets file the clip is asked from; FileOf checks them in
        /// this order and takes the first prefix that matches.
        /// </summary>
        private static readonly (string PackagePrefix, string Where)[] Files =
        {
            ("Vespa_", "sfxstatic_assets_areamemoryareatutorial"),
            ("Last_Judge_", "sfxstatic_assets_areacoral_"),
            ("CW_", "sfxstatic_assets_areacoralareamemory_"),
            ("Shakra_", "sfxstatic_assets_mapper_"),
            ("SS_", "sfxstatic_assets_areashellwood_"),
            ("P2_", "sfxstatic_assets_pilgrimslower_"),
            ("BM_", "sfxstatic_assets_areaslab_"),
            ("Greyroot_", "sfxstatic_assets_areadocks_"),
            ("farmer_centipede_", "sfxstatic_assets_areagreymoor_"),
        };

        /// <summary>
        /// Clips that must never play; Read strips them from every group after parsing.
        /// </summary>
        private static readonly HashSet<string> never = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The settings entry per moment, keyed case-insensitively; a value of "Table" or empty
        /// defers to the table's group.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> picked =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);
        private static ConfigEntry<float> level;
        private const string Section = "8. Voice";

        /// <summary>
        /// Moment name to its group name as written in the table's moments section.
        /// </summary>
        private static readonly Dictionary<string, string> moments =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<string>> groups =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Package data per clip; the first pool entry for a clip wins and later duplicates are
        /// skipped.
        /// </summary>
        private static readonly Dictionary<string, Line> lines = new Dictionary<string, Line>(StringComparer.Ordinal);
        /// <summary>
        /// The clip last picked in each group, used by Pick to avoid playing it twice in a row.
        /// </summary>
        private static readonly Dictionary<string, string> lastOf =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The centre frequencies of the EQ bands; package bands are matched against these values
        /// exactly, and the index links EqDb entries to frequencies.
        /// </summary>
        private static readonly float[] EqHz = { 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f, 11300f };
        private const float EqQ = 1.4f;
        /// <summary>
        /// The table's base volume, multiplied by the Volume setting before Play clamps the result
        /// to 0..1; 0.85 × 1.15 gives 0.9775.
        /// </summary>
        private static float volume = 0.85f;
        /// <summary>
        /// Set before parsing begins, so Read parses only once even if the table is missing or a
        /// line fails.
        /// </summary>
        private static bool read;

        public const string LandingClip = "Vespa_land";

        /// <summary>
        /// Reads and binds first, so every group is known before each of its clips is asked for; a
        /// clip with no known file is logged and skipped rather than stopping the loop.
        /// </summary>
        public static void Want()
        {
            Read();
            Bind();
            foreach (var group in groups.Values)
            {
                foreach (var c in group)
                {
                    var file = FileOf(c);
                    if (file == null)
                    {
                        VespaPlugin.Log.LogWarning("voice: " + c + ": no file known for it (Voice.Files)");
                        continue;
                    }
                    BossKit.World.Borrow.Ask<AudioClip>(c, file);
                }
            }
        }

        /// <summary>Which assets file a line lives in: the bundle the package names for it, else
        /// the file its clip prefix belongs to.</summary>
        private static readonly Dictionary<string, string> bundles =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A package bundle name wins and gets "_" appended; otherwise the first Files prefix the
        /// clip starts with decides, and null means no file is known.
        /// </summary>
        private static string FileOf(string clip)
        {
            if (bundles.TryGetValue(clip, out var f) && f.Length > 0) return f + "_";
            foreach (var (prefix, where) in Files)
            {
                if (clip.StartsWith(prefix, StringComparison.Ordinal)) return where;
            }
            return null;
        }

        private static void Bind()
        {
            // Binds only once and only when the settings file exists; until then level and picked
            // stay empty, so volume comes from the table alone and groups come from the table.
            var file = Settings.Enabled?.ConfigFile;
            if (file == null || level != null) return;
            // The choices offered per moment are "Table", "none" and every group name from the
            // table, so groups must be read before this runs.
            var groupNames = new List<string> { "Table", "none" };
            groupNames.AddRange(groups.Keys);
            level = file.Bind(Section, "Volume", 1f,
                new ConfigDescription("", new AcceptableValueRange<float>(0f, 1.15f)));
            foreach (var m in moments.Keys)
            {
                picked[m] = file.Bind(Section, m, "Table",
                    new ConfigDescription("", new AcceptableValueList<string>(groupNames.ToArray())));
            }
        }

        private static string Note(string m)
        {
            // Falls back to the moment name when the table line had no text after '#'.
            return notes.TryGetValue(m, out var n) && n.Length > 0 ? n : m;
        }

        /// <summary>Never throws: if the line can't be played for any reason, she stays silent.</summary>
        public static void Say(Kit k, string moment, string line = null, bool cut = false)
        {
            // Any exception from lookup or playback is logged with the moment and swallowed.
            try { SayNow(k, moment, line, cut); }
            catch (Exception ex) { VespaPlugin.Log.LogWarning($"voice: {moment}: {ex.GetType().Name}: {ex.Message}"); }
        }

        private static void SayNow(Kit k, string moment, string line = null, bool cut = false)
        {
            Read();
            if (k.Self == null) return;
            Watch(k);
            var group = GroupOf(moment);
            if (group == null) return;
            if (group.Equals("none", StringComparison.OrdinalIgnoreCase)) return;
            if (!groups.TryGetValue(group, out var pool) || pool.Count == 0) return;
            // After Hurt, nothing is said for AfterHurt seconds: with AfterHurt at 0.3, a line
            // asked 0.2 s after a hit is dropped.
            if (Time.time - hurtAt < AfterHurt) return;
            if (odds.TryGetValue(moment, out var odd))
            {
                // Every is a per-moment cooldown in seconds and Chance a play probability: with
                // (0.5, 3), the moment is ignored within 3 s of its last line and otherwise plays
                // about half the time.
                if (odd.Every > 0f && lastAt.TryGetValue(moment, out var last) && Time.time - last < odd.Every)
                    return;
                if (odd.Chance < 1f && UnityEngine.Random.value >= odd.Chance) return;
            }
            // The minimum gap between any two lines applies unless cut is set, in which case a new
            // line may start inside the gap and Play stops the current one.
            if (!(cut && Time.time - lineAt < minGap) && Time.time - lineAt < minGap) return;
            // Both times are stamped here, before the clip is looked up, so a moment whose clip
            // then fails to load still starts its cooldown and the gap.
            lastAt[moment] = Time.time;
            lineAt = Time.time;
            // A requested line is honoured only if it belongs to the group; otherwise Pick
            // chooses, and a honoured request does not update lastOf.
            var clip = line != null && pool.Contains(line) ? line : Pick(group, pool);

            lines.TryGetValue(clip, out var l);
            l ??= new Line { Clip = clip };
            // Her cleaned talk lines first; else the clip borrowed at Want, else one the game has loaded.
            var c = clip.StartsWith("Vespa_talk", StringComparison.Ordinal) ? VoiceLines.Cleaned(clip) : null;
            c ??= BossKit.World.Borrow.Get<AudioClip>(clip) ?? BossKit.Core.Sound.Loaded(clip);
            if (c == null) return;
            var source = SourceOn(k, c);
            if (source == null) return;
            // Group levels are in dB: -6 dB becomes 10^(-6/20) ≈ 0.50 as the filter gain.
            var levelDb = groupDb.TryGetValue(group, out var v) ? v : 0f;
            source.Play(c, l, volume * (level != null ? level.Value : 1f),
                Mathf.Pow(10f, levelDb / 20f));
        }

        /// <summary>The landing line's gain, from the table's landing_db.</summary>
        private static float landingDb;
        public static float LandingGain
        {
            get
            {
                Read();
                // Converts dB to a linear factor: a landing_db of -3 gives about 0.708, and 0
                // gives 1.
                return Mathf.Pow(10f, landingDb / 20f);
            }
        }

        private const string SourceName = "Vespa Voice";

        /// <summary>Whether a clip is kept from play: on the never list or under a spoken prefix.</summary>
        public static bool Never(string clip)
        {
            // Read fills the never list and spoken prefixes, so it must run before either is
            // checked.
            Read();
            if (never.Contains(clip)) return true;
            foreach (var p in spoken)
            {
                if (clip.StartsWith(p, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Which group a moment plays: the one picked in the settings, else the table's.</summary>
        public static string GroupOf(string moment)
        {
            Read();
            // Moments not in the table give null, which SayNow treats as nothing to say.
            if (!moments.TryGetValue(moment, out var g)) return null;

            return picked.TryGetValue(moment, out var p) && p.Value != "Table" && p.Value.Length > 0 ? p.Value : g;
        }

        public static float Landing(Kit k)
        {
            Read();
            Watch(k);
            var air = k.Self != null ? k.Self.GetComponent<Air>() : null;
            // Returns 0 when no Air is on her or the last fast fall ended more than landingWithin
            // seconds ago; with 0.25, a landing 0.1 s after the fall gets LandingGain.
            return air == null || Time.time - air.FallAt > landingWithin ? 0f : LandingGain;
        }

        /// <summary>Puts the fall watcher on her once.</summary>
        public static void Watch(Kit k)
        {
            // A second call finds the existing Air and does nothing, so only one watcher is ever
            // added per boss.
            if (k.Self == null || k.Self.GetComponent<Air>() != null) return;
            k.Self.AddComponent<Air>().K = k;
        }

        /// <summary>Being hit: for a short while after it she says nothing.</summary>
        public static void Hurt() { hurtAt = Time.time; }

        /// <summary>She stops speaking at once: whatever line is playing stops.</summary>
        public static void Hush(Kit k)
        {
            if (k.Self == null) return;
            // Searches inactive children too, so a source under a disabled child is still found
            // and stopped.
            var source = k.Self.GetComponentInChildren<Source>(true);
            if (source != null && source.Src != null) source.Src.Stop();
        }

        private static string Pick(string group, List<string> pool)
        {
            lastOf.TryGetValue(group, out var last);
            // If the random pick repeats the last clip, shifting its index by 1 to Count−1 modulo
            // Count always lands on a different clip: in a pool of 4, index 2 shifted by 3 gives
            // index 1.
            var i = UnityEngine.Random.Range(0, pool.Count);
            var clip = pool[i];
            if (pool.Count > 1 && clip == last)
            {
                var j = (pool.IndexOf(clip) + UnityEngine.Random.Range(1, pool.Count)) % pool.Count;
                clip = pool[j];
            }
            lastOf[group] = clip;
            return clip;
        }

        private static Source SourceOn(Kit k, AudioClip first)
        {
            // One source is reused per boss, so a new line always replaces the one playing rather
            // than overlapping it.
            var existing = k.Self.GetComponentInChildren<Source>(true);
            if (existing != null) return existing;
            var child = new GameObject(SourceName);
            child.transform.SetParent(k.Self.transform, false);
            var src = BossKit.Core.Sound.Loop(first, child);
            // If no AudioSource comes back, the empty child is removed so a later call can try
            // again.
            if (src == null) { Object.Destroy(child); return null; }
            src.Stop();
            src.loop = false;
            var s = child.AddComponent<Source>();
            s.Src = src;
            return s;
        }

        /// <summary>The peaking-EQ coefficients of one line: Audio EQ Cookbook form, a0 divided out.</summary>
        private static float[] Coefficients(Line line, int rate, float groupGain = 1f)
        {
            var v = new List<float>();
            for (var i = 0; i < line.EqDb.Length && i < EqHz.Length; i++)
            {
                var db = line.EqDb[i];
                // Bands set near 0 dB are dropped as no-ops, and bands at or above 0.49 of the
                // sample rate are dropped because the filter design breaks down near the Nyquist
                // limit.
                if (Mathf.Abs(db) < 0.05f || EqHz[i] >= rate * 0.49f) continue;
                // A = 10^(dB/40): a 6 dB boost gives A ≈ 1.413, and at 1000 Hz and 48000 Hz, w ≈
                // 0.131 and alpha ≈ 0.0466, so b0 ≈ 1.032.
                var a = Math.Pow(10.0, db / 40.0);
                var w = 2.0 * Math.PI * EqHz[i] / rate;
                var al = Math.Sin(w) / (2.0 * EqQ);
                var cw = Math.Cos(w);
                var a0 = 1.0 + al / a;
                v.Add((float)((1.0 + al * a) / a0));
                v.Add((float)(-2.0 * cw / a0));
                v.Add((float)((1.0 - al * a) / a0));
                // For a peaking filter the feedforward b1 and feedback a1 are the same value,
                // hence the repeat.
                v.Add((float)(-2.0 * cw / a0));
                v.Add((float)((1.0 - al / a) / a0));
            }
            // Appended last, where OnAudioFilterRead expects the output gain.
            v.Add(line.Gain * groupGain);
            return v.ToArray();
        }


        private static void Read()
        {
            if (read) return;
            read = true;
            var text = Text("Vespa.voice.voices.txt");
            if (text == null)
            {
                VespaPlugin.Log.LogWarning("voice: the table (Vespa.voice.voices.txt) isn't built in: she is silent");
                return;
            }
            var section = "";
            // Each line is "key = words", with '#' starting a note; bare "moments", "groups" or
            // "levels" switch sections, and keys before any section set the global numbers.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw;
                var note = "";
                var hash = line.IndexOf('#');
                if (hash >= 0) { note = line.Substring(hash + 1).Trim(); line = line.Substring(0, hash); }
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "moments" || line == "groups" || line == "levels") { section = line; continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) { VespaPlugin.Log.LogWarning($"voice: table line not read: {raw.Trim()}"); continue; }
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                var words = value.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                var inv = CultureInfo.InvariantCulture;
                float Num(int at, float or)
                    => words.Length > at && float.TryParse(words[at].TrimEnd('s', '%'), NumberStyles.Float, inv, out var n) ? n : or;
                if (section == "" && key == "volume") { volume = Num(0, volume); continue; }
                if (section == "" && key == "never") { foreach (var w in words) never.Add(w); continue; }
                if (section == "" && key == "spoken") { spoken.AddRange(words); continue; }
                if (section == "" && key == "quiet_after_hurt") { AfterHurt = Mathf.Max(0f, Num(0, AfterHurt)); continue; }
                if (section == "" && key == "landing_db") { landingDb = Num(0, 0f); continue; }
                if (section == "" && key == "landing_fall") { landingFall = Mathf.Max(0f, Num(0, landingFall)); landingWithin = Mathf.Max(0f, Num(1, landingWithin)); continue; }
                if (section == "" && key == "min_gap") { minGap = Mathf.Max(0f, Num(0, minGap)); continue; }
                // A moment line reads "name = group chance cooldown": "hit = pain 0.5 3s" maps hit
                // to pain with odds (0.5, 3); a moment with no words gets "none", and odds exist
                // only when more than the group is given.
                if (section == "moments") { moments[key] = words.Length > 0 ? words[0] : "none"; notes[key] = note;
                    if (words.Length > 1) odds[key] = (Mathf.Clamp01(Num(1, 1f)), Mathf.Max(0f, Num(2, 0f))); continue; }
                if (section == "groups") { groups[key] = new List<string>(words); continue; }
                if (section == "levels") { groupDb[key] = Num(0, 0f); continue; }
            }
            var packageText = Text("Vespa.voice.package.json");
            if (packageText != null)
            {
                try
                {
                    // Only the "pool" array is read; a missing one reads as empty, and a parse or
                    // cast error skips the whole package, leaving clips with their unchanged
                    // sound.
                    var pool = (JArray)JObject.Parse(packageText)["pool"] ?? new JArray();
                    foreach (var t in pool)
                    {
                        var clip = (string)t["clip"] ?? "";
                        if (clip.Length == 0 || lines.ContainsKey(clip)) continue;
                        var l = new Line
                        {
                            Clip = clip,
                            Pitch = (float?)t["pitch"] ?? 1f,
                            Gain = Mathf.Pow(10f, ((float?)t["gain_db"] ?? 0f) / 20f),
                        };
                        var eq = new float[EqHz.Length];
                        foreach (var band in (JArray)t["eq"] ?? new JArray())
                        {
                            // Band frequencies must equal an EqHz value exactly; other frequencies
                            // are silently ignored and their band stays at 0 dB.
                            var at = Array.IndexOf(EqHz, (float)band[0]);
                            if (at >= 0) eq[at] = (float)band[1];
                        }
                        l.EqDb = eq;
                        lines[clip] = l;
                        var bundle = (string)t["bundle"];
                        if (!string.IsNullOrEmpty(bundle)) bundles[clip] = bundle;
                    }
                }
                catch (Exception ex) { VespaPlugin.Log.LogWarning($"voice: the package not read ({ex.Message}): lines play as the game has them"); }
            }
            foreach (var g in groups)
            {
                // Removing never-listed clips here lets Say and Want treat groups as already
                // cleaned.
                if (g.Value.RemoveAll(c => never.Contains(c)) > 0)
                    VespaPlugin.Log.LogWarning($"voice: group {g.Key} named a line on the never list: left out");
            }
            var have = 0;
            var missing = 0;
            foreach (var g in groups.Values)
            {
                foreach (var c in g)
                {
                    have++;
                    if (!lines.ContainsKey(c))
                    {
                        missing++;
                        VespaPlugin.Log.LogWarning($"voice: {c} isn't in the voice package: played as the game has it");
                    }
                }
            }
            VespaPlugin.Log.LogInfo($"voice: the table read: {moments.Count} moments, {groups.Count} groups, {have} lines ({missing} without the library's numbers), volume {volume:0.00}");
        }

        private static string Text(string resource)
        {
            // Reads an embedded resource as text, or returns null when the assembly doesn't
            // contain it.
            using (var s = typeof(Voice).Assembly.GetManifestResourceStream(resource))
            {
                if (s == null) return null;
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }
        /// <summary>
        /// Defaults that the landing_fall line can override: the fall speed that counts, and how
        /// many seconds after it a landing still earns the landing gain.
        /// </summary>
        private static float landingFall = 10f;
        private static float landingWithin = 0.25f;

        /// <summary>
        /// Start far in the past so neither the hurt silence nor the gap blocks the first line.
        /// </summary>
        private static float hurtAt = -10f;
        private static float lineAt = -10f;
        private static float minGap = 0.25f;
        private static float AfterHurt = 0.3f;

        /// <summary>
        /// Per-moment chance (0..1) and cooldown in seconds; moments without an entry always pass
        /// both checks.
        /// </summary>
        private static readonly Dictionary<string, (float Chance, float Every)> odds =
            new Dictionary<string, (float Chance, float Every)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last time each moment actually started a line, read by the cooldown check.
        /// </summary>
        private static readonly Dictionary<string, float> lastAt = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> notes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-group level in dB from the levels section; groups not listed play at 0 dB.
        /// </summary>
        private static readonly Dictionary<string, float> groupDb =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clip-name prefixes that Never reports as kept from play, read from the table's spoken
        /// line.
        /// </summary>
        private static readonly List<string> spoken = new List<string>();
    }
}
