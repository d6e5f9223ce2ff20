/*
 * Chooses which follow-up move she chains into at a named seam. Bind reads the seam settings and
 * gives each non-Fixed Link its own mode and chance, so every such link must be in Links before
 * Bind runs, because Take reads those entries. Take walks Links in list order, takes the first
 * link at the seam that stands, lets its Script veto it, and returns the bridge plus entry text
 * with telegraph markers expanded through Tells and Boil. TookLast keeps a Read link from being
 * taken twice in a row at its seam.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace Vespa.Boss.Moves;

internal static class Flow
{
  // The shared threshold of the distance seams: a shot stands only where her spot is
  // clearly away from the hero.
  public static ConfigEntry<float> ShootClear;

  public static ConfigEntry<float> DPCutFrom;
  public static ConfigEntry<float> DoubleSlashAirFrom;
  public static ConfigEntry<int> ShootTell;
  public static ConfigEntry<bool> EndNow;
  /// <summary>
  /// Until it is bound, this counts as on.
  /// </summary>
  public static bool EndsNow => EndNow == null || EndNow.Value;

  public static readonly Dictionary<string, string> Entries = new();
  public static readonly List<Link> Links = new();

  /// The two facts a link reads beyond its own seam: did she take a hit this step, and is
  /// this the stagger's own wound.
  public readonly struct Now
  {
    public readonly bool Hurt;
    public readonly bool Wound;
    public Now(bool hurt, bool wound = false) { Hurt = hurt; Wound = wound; }
  }

  public static void Bind(ConfigFile c)
  {
    _ = SequenceLab.Presets; // the presets load on the bind, ahead of the first outcome
    TPOut.Register();
    ShootClear = c.Bind("5. Seams", "ShootClear", 5f, "");
    DoubleSlashAirFrom = c.Bind("5. Seams", "DoubleSlashAirFrom", 1f,
      new ConfigDescription("", new AcceptableValueRange<float>(0f, 10f)));
    DPCutFrom = c.Bind("5. Seams", "DPCutFrom", 8f, "");
    ShootTell = c.Bind("5. Seams", "ShootTell", 24, "");
    EndNow = c.Bind("5. Seams", "EndNow", true, "");
    foreach (Link l in Links)
      if (!l.Fixed)
      {
        l.Mode = c.Bind("5. Seams", l.Key, l.Default,
          new ConfigDescription("", new AcceptableValueList<string>("Off", "Read", "Gate", "Always")));
        l.Chance = c.Bind("5. Seams", l.Key + "Chance", l.DefaultChance,
          new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
      }
  }

  /// Picks the first link at the seam that stands (or the forced one) and returns its bridge
  /// followed by its entry, telegraphs filled in; null where none stands.
  public static string Take(string seam, Kit k, Now now, string forced = null)
  {
    Link pick = null;
    string scripted = null;
    foreach (Link l in Links)
    {
      if (l.Seam != seam) continue;
      string mode = l.Fixed ? "Gate" : l.Mode.Value;
      // A forced key wins even over Off. Fixed links always behave as Gate. Read also needs the
      // link not to have been taken last time and a random roll at or under Chance, so a Chance of
      // 1 always passes the roll.
      bool stands = forced == null
        ? mode != "Off" && (mode == "Always"
          || mode == "Gate" && (l.Gate == null || l.Gate(k, now))
          || mode == "Read" && !l.TookLast && (l.Gate == null || l.Gate(k, now))
            && UnityEngine.Random.value <= l.Chance.Value)
        : l.Key == forced;
      // Only the first candidate's Script runs, and a null from it drops that link so a later one
      // at the seam can still be picked.
      if (stands && pick == null && l.Script != null)
      {
        scripted = l.Script(k, now);
        if (scripted == null) stands = false;
      }
      // Every other link at this seam, stood or not, loses its TookLast mark, and links at other
      // seams keep theirs.
      if (stands && pick == null) pick = l;
      else l.TookLast = false;
    }
    if (pick == null) return null;
    pick.TookLast = true;
    return Tells(pick.Bridge + " " + (scripted ?? Entries[pick.Into]));
  }

  /// %TELL% is the move's own telegraph, timed to come out 3 frames ahead of her acting;
  /// %TELL:n% is the same, n frames shorter.
  public static string Tells(string s)
  {
    // With ShootTell 24, %TELL:5% becomes Boil(16) and %TELL% becomes Boil(21).
    s = Regex.Replace(s, @"%TELL:(\d+)%",
      m => Boil(ShootTell.Value - 3 - int.Parse(m.Groups[1].Value)));
    return s.Replace("%TELL%", Boil(ShootTell.Value - 3));
  }

  /// The shoot's telegraph spread over the given frames: the gathering frames in turn, four
  /// frames each, then the last one holding the rest (at least one frame).
  public static string Boil(int frames)
  {
    List<string> steps = new();
    string[] wave = { "sting_shot0002", "sting_shot0003", "sting_shot0004" };
    int left = frames;
    int beat = 0;
    // Boil(21) gives gathering frames 0002, 0003, 0004 and 0002 at 4 frames each, leaving 5, then
    // 0004 holds 5, 21 in all. Any count of 8 or less, zero and negatives included, gives only the
    // last frame, held at least 1.
    while (left > 8)
    {
      steps.Add($"{wave[beat++ % wave.Length]}!keep:4");
      left -= 4;
    }
    steps.Add($"sting_shot0004!keep:{Mathf.Max(1, left)}");
    return string.Join(" ", steps);
  }

  /// Whether her spot is far enough off the hero for a shoot at it to stand.
  public static bool ShotClear(Kit k, float from)
  {
    // The target is 0.3 units above the hero's position, measured from her transform.
    Vector2 spot = (Vector2)k.HeroPos + new Vector2(0f, 0.3f);
    return Vector2.Distance(k.Self.transform.position, spot) >= from;
  }

  /// <summary>One link of the chain: the Seam it is read at, the Entries key it leads Into,
  /// the Bridge put ahead of it, and its Gate and Script.</summary>
  internal sealed class Link
  {
    public string Key = "", Seam = "", Into = "", Bridge = "", About = "";
    public string Default = "Read";
    public float DefaultChance = 1f;
    public Func<Kit, Now, bool> Gate;
    public Func<Kit, Now, string> Script;
    public bool Fixed;
    public ConfigEntry<string> Mode;
    public ConfigEntry<float> Chance;
    /// <summary>
    /// Set by Take on the picked link and read only in Read mode.
    /// </summary>
    public bool TookLast;
  }
}
