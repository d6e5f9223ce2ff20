/*
 * Her ultimate, played from a recorded clip. Want asks ahead for what the clip player borrows.
 * Build loads the clip and splices every drawing it names into one segment. The move's one state
 * faces her to Hornet, plays her flourish and starts a VerdictClipPlayer on its own object; the
 * player calls back at each beat (the needle up, the dark beat, the cut, the catch or the miss,
 * the hand back, the release, the embers and its end), and the state finishes when it is gone.
 * The room's plinth tiles dim with the tell and flare at the cut, a black overlay darkens the view
 * from the dark beat to the cut, and her charged glow burns until the clip's embers go out.
 */
using BepInEx.Configuration;
using BossKit.Core;
using BossKit.World;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// Queen's Verdict: her flourish, one cut through Hornet and, on a catch, the clip's hits on her
/// held body before she is let go.
/// </summary>
internal sealed class QueensVerdict : Move
{
    /// <summary>The embedded clip the move plays.</summary>
    public const string ClipName = "verdict";
    /// <summary>Her charged glow, from the needle up until the embers go out.</summary>
    private const string Glow = "vespa.charge.idle";

    public override string Label => "Queen's Verdict";
    public override string Event => "QUEENS VERDICT";
    public override string Kind => "clip (her ultimate's recorded cut and hits, played as drawn)";

    private ConfigEntry<bool> stage;
    private ConfigEntry<float> studyHold, dim, dimFrames, settleFrames, darkLevel;
    private ConfigEntry<int> tellExtra;

    /// <summary>Null when the clip could not be read; the state then finishes at once.</summary>
    private AttackClip clip;
    /// <summary>The rig the move was last built on; the clip's end finishes its state.</summary>
    private Kit kit;
    private VerdictClipPlayer player;
    private VerdictComb comb;
    private VerdictBlack black;
    private Recipe.Player glow;
    /// <summary>Set at the cut, cleared once she is hers again (the hand back, the miss or the end).</summary>
    private bool passing;

    /// <summary>Asks ahead for the clip's rig, its two libraries, the hit profile and the charge sound.</summary>
    public static void Want()
    {
        Shelf.WantObject(VerdictClipPlayer.RigPath, VerdictClipPlayer.RigRoom);
        Library.Ask(VerdictClipPlayer.SentinelLibrary);
        Library.Ask(VerdictClipPlayer.StrikesLibrary);
        Borrow.Ask<EnemyHitEffectsProfile>("Unthreaded Enemy Hit Effect", "profiles");
        Borrow.Ask<AudioClip>("lace_multi_slash_prepare", "sfxstatic_assets_laceboss");
    }

    protected override void BindMore(ConfigFile c)
    {
        stage = c.Bind(Section, "Stage", true, "Queen's Verdict: on a catch, the scene is moved under a white flash so it plays in the room's middle, within the camera. Off: it plays where the cut lands.");
        studyHold = F(c, "StudyHold", 0f, "Seconds her flourish's first drawing is held before the clip's clock moves.");
        tellExtra = c.Bind(Section, "TellExtra", 0, new ConfigDescription("Queen's Verdict: extra frames (60 a second) held after StudyHold before the clock moves.", new AcceptableValueRange<int>(0, 120)));
        dim = F(c, "Dim", 0.29f, "The level the room's plinth tiles dim to through the tell (0.58: their own level).");
        dimFrames = F(c, "DimFrames", 20f, "Frames (60 a second) the tiles take to dim; 0: at once.");
        settleFrames = F(c, "SettleFrames", 40f, "Frames (60 a second) the tiles take to settle back after the cut.");
        darkLevel = F(c, "DarkLevel", 0.6f, "How dark the view turns from the dark beat to the cut (0: not at all, 1: black).");
    }

    public override void Build(Kit k)
    {
        kit = k;
        clip = AttackClip.Load(ClipName, VespaPlugin.Log.LogInfo);
        // Every drawing of hers the clip names, in one segment; VerdictClipPlayer holds them by
        // their index in BossDrawings.
        if (clip != null && clip.BossDrawings.Count > 0)
        {
            Clips.Splice(k.Self, VerdictClipPlayer.Splice, 60, false, new Clips.Segment { Drawings = clip.BossDrawings.ToArray(), Fps = 60 });
        }
        FsmState run = S(k, "Verdict Clip");
        FsmUtil.AddAction(run, new Do
        {
            What = "her verdict, played from its clip",
            Enter = () =>
            {
                Begin(k);
                if (clip == null)
                {
                    VespaPlugin.Log.LogWarning($"verdict: no clip {ClipName}; left out");
                    k.Fsm.SendEvent("FINISHED");
                    return;
                }
                k.Mover.Stop();
                k.FaceHero(true);
                // The clip player waits for her flourish's first drawing before its clock starts.
                k.Play("Flourish");
                var go = new GameObject("Vespa Verdict Clip Player");
                player = go.AddComponent<VerdictClipPlayer>();
                player.Begin(this, k, clip, new VerdictClipPlayer.Opts
                {
                    Stage = stage.Value,
                    StudyHold = studyHold.Value,
                    TellExtra = tellExtra.Value,
                    BaseScale = Mathf.Abs(k.Self.transform.localScale.x),
                });
            },
            // The state is left by ClipGone, which sends FINISHED.
            Update = () => { },
            Exit = () => Drop("the state left"),
        });
        End(k, run);
        // A cut-short move ends its clip, which gives back her body and any pinned Hornet.
        k.OnInterrupt(() => Drop("cut short"));
        First = run;
    }

    /// <summary>Ends a clip still playing and puts out what the move lit.</summary>
    private void Drop(string why)
    {
        var p = player;
        player = null;
        if (p != null) p.End(why);
        Clear(kit);
    }

    /// <summary>The overlay, the tiles and her glow put out; her body made hers again.</summary>
    private void Clear(Kit k)
    {
        black?.Destroy(); black = null;
        comb?.Restore(); comb = null;
        glow?.Stop(); glow = null;
        if (passing && k != null && k.Self != null) k.Pass(false);
        passing = false;
    }

    /// <summary>The clock starts: the tiles dim and her glow lights.</summary>
    public void ClipNeedleUp(Kit k, float waited, int cutAt)
    {
        VespaPlugin.Log.LogInfo($"verdict: needle up after {waited:0.00} s; the cut on frame {cutAt}");
        comb?.Restore();
        comb = VerdictComb.Begin(k, dim.Value, dimFrames.Value, settleFrames.Value);
        glow?.Stop();
        glow = Recipe.Play(Glow, k.Self.transform, k.Facing > 0f);
    }

    /// <summary>The dark beat: the view darkens and the tiles reach their dim level.</summary>
    public void ClipDarkBeat(Kit k)
    {
        comb?.Dark();
        black ??= VerdictBlack.Make();
        black.Set(darkLevel.Value);
    }

    /// <summary>
    /// The cut, from <paramref name="from"/> to <paramref name="to"/>: the view clears, the tiles
    /// flare, and she passes through Hornet untouchable until she is handed back.
    /// </summary>
    public void ClipCut(Kit k, Vector2 from, Vector2 to, float dir, bool wallShort)
    {
        black?.Destroy(); black = null;
        comb?.Cut();
        k.Pass(true);
        passing = true;
        VespaPlugin.Log.LogInfo($"verdict: the cut from {from.x:0.00} to {to.x:0.00} ({(dir > 0f ? "right" : "left")}{(wallShort ? ", the wall stopping it short" : "")})");
    }

    public void ClipCaught(Kit k) => VespaPlugin.Log.LogInfo("verdict: Hornet caught");

    /// <summary>A miss: her body is hers again while the cut's marks play out.</summary>
    public void ClipMissed(Kit k)
    {
        VespaPlugin.Log.LogInfo("verdict: missed");
        glow?.Stop(); glow = null;
        if (passing) k.Pass(false);
        passing = false;
    }

    /// <summary>Handed back: the player has already made her solid and hittable.</summary>
    public void ClipIdle(Kit k) => passing = false;

    public void ClipPoseOver(Kit k) => VespaPlugin.Log.LogInfo("verdict: her pose at the floor hit");

    public void ClipReleased() => VespaPlugin.Log.LogInfo("verdict: Hornet let go");

    /// <summary>Her glow goes out once the clip's embers have: <paramref name="left"/> falls to 0.</summary>
    public void ClipEmbersOut(Kit k, float left, int f)
    {
        if (left > 0f) return;
        glow?.Stop(); glow = null;
    }

    /// <summary>The clip is over: what the move lit is put out and the state finishes.</summary>
    public void ClipGone(VerdictClipPlayer p)
    {
        // A clip ended by Drop has already been let go.
        if (p != player) return;
        player = null;
        Clear(kit);
        if (kit != null && kit.Fsm != null) kit.Fsm.SendEvent("FINISHED");
    }
}
