/*
 * Drives the boss's choice of her next move by wiring extra PlayMaker states into her FSM. Build
 * adds a List state on the decide state's event, whose Decide action counts picks, reads the phase
 * and sends the ultimate, mask bind or PICK NEW event. From Pick, a row is chosen by overdue
 * count, run caps and weighted roll, and its Pick Go state finds a form whose distance band she
 * can reach: as she stands, by evade, by step or by teleport hop. The chosen move is queued in
 * k.ForcedNext behind whichever way she uses. The idle state's Rest update may parry or evade, or
 * cut back to decide. Static fields carry state between these callbacks and the teleport-out hooks
 * that WireTP assigns, so Bind must run before Build, and Build resets them per fight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BossKit.Core;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using Vespa.Boss.Moves;
using Random = UnityEngine.Random;


namespace Vespa.Boss;


/// <summary>
/// The brain's list pick: her rest between moves (parry, evade or a cut into the next decision),
/// her ultimate and mask bind turns, the weighted roll over the list's rows with their distance
/// bands, and the evade, step or hop that puts her into a row's band. Also routes her TP out at
/// the seams her moves report.
/// </summary>
static class BrainList
{
    /// <summary>
    /// Sent in the decide state, this event moves the FSM into the List state that Build adds.
    /// </summary>
    public const string Event = "BRAIN LIST";
    /// <summary>
    /// Idle goes back to decide on Cut, a Pick Go state goes back to Pick on Again, Pick drops to
    /// idle on None, and Rise routes through the teleport's rise state.
    /// </summary>
    private const string Cut = "LIST CUT";
    private const string Again = "LIST AGAIN";
    private const string None = "LIST NONE";
    private const string Rise = "LIST RISE";
    /// <summary>
    /// The parry in Rest is taken only while Hornet's feet are at most this many units above the
    /// floor, as measured by FeetUp.
    /// </summary>
    private const float ParryHigh = 8.7f;
    /// <summary>
    /// The least rest after a roll that offered nothing; it is also the floor of RestSeconds' range
    /// and EvadeAfter's default.
    /// </summary>
    private const float NoneRest = 0.1f;
    /// <summary>
    /// Sent from List, this enters Pick; Decide sends it for a fresh pick, a re-pick or a pick
    /// while gone.
    /// </summary>
    private const string PickNew = "PICK NEW";
    /// <summary>
    /// Once Pick has been entered more than MaxRepicks + 1 times (7) in one decision, Roll takes
    /// the first row with a Plain form before anything else.
    /// </summary>
    private const int MaxRepicks = 6;
    private const string AirThrowRow = "Somersault";

    /// <summary>
    /// Decisions made while present, plus the one that opens the fight from gone; Opening is true
    /// while it is 0, and the ultimate schedule counts in it.
    /// </summary>
    private static int picks;
    /// <summary>
    /// Rests counted once per idle visit; rests % PhaseEvadeEvery picks the evade turns.
    /// </summary>
    private static int rests;
    /// <summary>
    /// Set when a rest was answered by parry, evade or teleport; GoesOnNow reads it when
    /// StraightOnAfterMoves is off.
    /// </summary>
    private static bool restAnswer;
    /// <summary>
    /// Latch so that Rest rolls its evade turn and parry chance once per idle visit; the idle enter
    /// action clears it.
    /// </summary>
    private static bool rested;
    private static bool evadeTurn;
    private static bool willParry;
    private static float restT;
    /// <summary>
    /// Build's quiet predicate; while it is null or true the brain cuts, routes and goes on with
    /// nothing.
    /// </summary>
    private static Func<bool> quietNow;
    /// <summary>
    /// Set by MoveEnded or OpenFromGone; on the next idle entry CutNow clears it and sends Cut at
    /// once.
    /// </summary>
    private static bool goOn;
    /// <summary>
    /// True after Pick found nothing; RestSeconds then rests at least NoneRest, and FarNow stays
    /// off.
    /// </summary>
    private static bool noneLast;
    /// <summary>
    /// Set when no row passes its run cap; from then until the next Decide, PickWeight ignores run
    /// caps and the top-throw bar.
    /// </summary>
    private static bool runsWaived;
    /// <summary>
    /// True from OpenFromGone until a listed move is played or she is present at Decide; while gone
    /// it limits rows to OpeningPool.
    /// </summary>
    private static bool openingIn;
    /// <summary>
    /// In phased mode, the pick number at which the ultimate becomes due; 0 means none is
    /// scheduled.
    /// </summary>
    private static int ultAt;
    /// <summary>
    /// Read once per Pick entry; when true only rows and forms marked High are offered.
    /// </summary>
    private static bool pickHigh;
    /// <summary>
    /// True only when the row in play was rolled rather than set by inWay or TPOut.Next, so Played
    /// counts skips only for rolled rows.
    /// </summary>
    private static bool deciding;
    /// <summary>
    /// Pick entries since the last NewDecision; Roll compares it with MaxRepicks.
    /// </summary>
    private static int entries;
    /// <summary>
    /// Asks the next Decide to skip all counting and go straight back to Pick; set by Remeasure,
    /// AfterIn and MoveEnded's caller chain.
    /// </summary>
    private static bool repick;
    /// <summary>
    /// The placed move and the form it was placed for, checked once by Remeasure when that move is
    /// forced.
    /// </summary>
    private static Placing placing;
    /// <summary>
    /// Set by DPTopThrew; while true an air throw row capped at 1 in a row is not offered.
    /// </summary>
    private static bool topThrew;
    /// <summary>
    /// While true the teleport routes keep her in through the seams; Decide sets it for picks made
    /// while gone.
    /// </summary>
    private static bool committed;
    private static string committedFor;
    private static int tpOuts;
    private static int tpRoutes;
    private static AfterInCheck afterIn;
    /// <summary>
    /// A way to a floor band found by AfterIn after she came in; PickNow and PickGo replay it on
    /// the re-pick.
    /// </summary>
    private static InWay inWay;
    /// <summary>
    /// Kept from BuildPick so FloorWay, which has no parameters for them, can test the same evade
    /// and step.
    /// </summary>
    private static Evade evadeMove;
    private static StepForward stepMove;

    /// <summary>
    /// Bound in BindPick under "5. Brain" and internal so code outside this class can read them;
    /// the flags switch single rules on or off.
    /// </summary>
    internal static ConfigEntry<bool> N5DoubleSlashLand;
    internal static ConfigEntry<bool> N6ChargeSure6;
    internal static ConfigEntry<bool> N18RestEvadeOpen;
    internal static ConfigEntry<bool> VolleyOldRules;
    internal static ConfigEntry<bool> DashSameWayRoom;
    internal static ConfigEntry<bool> DashFlipWallCap;
    internal static ConfigEntry<bool> FarTPIn;
    internal static ConfigEntry<bool> VolleyTopIn4;

    /// <summary>Her first rest of the fight, before her first pick.</summary>
    private static ConfigEntry<float> openerRest;

    /// <summary>
    /// Idle rest when phases are off; with phases on, restIn for the phase is used instead.
    /// </summary>
    private static ConfigEntry<float> rest;
    /// <summary>
    /// Margin kept from each arena wall for teleport targets and every TPSpot ask.
    /// </summary>
    private static ConfigEntry<float> wall;
    /// <summary>
    /// The box Hornet must be inside for a rest evade: within EvadeBoxAcross sideways and no higher
    /// than EvadeBoxUp above her.
    /// </summary>
    private static ConfigEntry<float> evadeAcross;
    private static ConfigEntry<float> evadeUp;
    private static ConfigEntry<float> evadeAfter;
    /// <summary>
    /// Distance from Hornet of the teleport Rest uses when her evade has no room.
    /// </summary>
    private static ConfigEntry<float> evadeHopTo;
    private static ConfigEntry<float> parryAcross;
    /// <summary>
    /// Chance, rolled once per rest, that she will parry when Hornet comes within ParryAcross.
    /// </summary>
    private static ConfigEntry<float> parryChance;
    /// <summary>
    /// Unphased ultimate schedule: first on pick UltFirstPick, then every UltEveryPicks; 0 for the
    /// first turns it off.
    /// </summary>
    private static ConfigEntry<int> ultFirst;
    private static ConfigEntry<int> ultEvery;
    /// <summary>
    /// Unphased evade cadence: every Nth rest is an evade turn; 0 turns rest evades off.
    /// </summary>
    private static ConfigEntry<int> evadeEvery;
    /// <summary>
    /// When true every move that ends without attacking hands straight over to the next decision.
    /// </summary>
    private static ConfigEntry<bool> straightOn;
    /// <summary>
    /// Distance from Hornet past which a rest is cut short; 0 turns the far cut off.
    /// </summary>
    private static ConfigEntry<float> farRest;
    /// <summary>
    /// When her evade has no room and the room behind her is below this, Rest teleports her instead
    /// of cutting; at the default 0 any non-negative room cuts.
    /// </summary>
    private static ConfigEntry<float> corneredPickFrom;
    /// <summary>
    /// Rows struck out for the current decision; cleared by each fresh Decide, kept through
    /// re-picks.
    /// </summary>
    private static readonly HashSet<string> dropped = new HashSet<string>();
    /// <summary>
    /// Label of the move that last ended, or "challenge" after OpenFromGone.
    /// </summary>
    private static string ended = "";
    private static ConfigEntry<bool> phasesOn;
    private static ConfigEntry<bool> ultOpens;
    private static ConfigEntry<bool> tpInEvery;
    /// <summary>
    /// Indexed by phase 1 to 3, the slots BindPhases fills; PhaseRest and PhaseEvadeEvery clamp the
    /// phase into that range.
    /// </summary>
    private static readonly ConfigEntry<float>[] restIn = new ConfigEntry<float>[4];
    private static readonly ConfigEntry<int>[] evadeIn = new ConfigEntry<int>[4];
    private static ConfigEntry<int> tpOutFrom;
    private static ConfigEntry<int> tpInFrom;
    private static ConfigEntry<int> ultFrom;
    private static ConfigEntry<int> ultMin;
    private static ConfigEntry<int> ultMax;
    /// <summary>
    /// The phase the brain acts on, a clamped mirror of k.Phase updated by ReadPhase.
    /// </summary>
    private static int phase = 1;
    private static ConfigEntry<bool> highOn;
    private static ConfigEntry<float> highFeet;
    /// <summary>
    /// The near end of a step's landing when the gap is too short for a full step.
    /// </summary>
    private static ConfigEntry<float> brakedStop;
    /// <summary>
    /// Least distance from Hornet at which any teleport in may land.
    /// </summary>
    private static ConfigEntry<float> tpInGuard;
    /// <summary>
    /// Stands in for the phase in TPOutPhase while phases are off.
    /// </summary>
    private static ConfigEntry<int> phaseStandIn;
    private static ConfigEntry<bool> n16CountAtPlay;
    private static ConfigEntry<bool> n14VolleyStepFire;
    private static ConfigEntry<bool> n8DashCornered;
    private static ConfigEntry<bool> n17NeedleHopOnly;
    private static ConfigEntry<bool> n3FollowUpEdges;
    private static ConfigEntry<bool> n19AirThrowCornered;
    /// <summary>
    /// How far past a band's top she may end up before the row is dropped and re-picked; 0 disables
    /// the drop.
    /// </summary>
    private static ConfigEntry<float> n12FailMaxPlus;
    /// <summary>
    /// Rows in the order BindPick adds them; that order decides the roll's cumulative bands, ties
    /// in the overdue pass, and which plain row the re-pick cap finds.
    /// </summary>
    private static readonly List<PickRow> Picks = new List<PickRow>();
    /// <summary>
    /// Rows allowed while she opens the fight from gone.
    /// </summary>
    private static readonly HashSet<string> OpeningPool = new HashSet<string> { "Double Slash", "Somersault", "Dash", "Volley" };
    private static ConfigEntry<bool> n15NeedleSearch;
    private static ConfigEntry<bool> tpCommitFollowUps;
    private static ConfigEntry<bool> p3ForkFresh;
    /// <summary>
    /// Passed as Self and SelfLast in every TPSpot ask.
    /// </summary>
    private static ConfigEntry<float> tpSelf;
    private static ConfigEntry<float> tpSelfLast;
    /// <summary>
    /// The move last reported through MoveBeganForTP; the som.top seam reads it to tell a volley
    /// from an air throw.
    /// </summary>
    private static string tpMove = "?";

    /// <summary>
    /// Seconds she rests in idle before the next decision.
    /// </summary>
    public static float RestSeconds
    {
        get
        {
            // Before the first pick she always rests the opener rest, whatever the phase.
            if (Opening) return openerRest.Value;
            // After a pick that offered nothing the rest is at least NoneRest: in phase 3 with its
            // default idle of 0, she rests 0.1 s instead.
            return noneLast ? Mathf.Max(PhaseRest, NoneRest) : PhaseRest;
        }
    }

    /// <summary>
    /// Builds a description with empty text whose acceptable range limits the setting to from..to.
    /// </summary>
    private static ConfigDescription Range<T>(T from, T to) where T : IComparable
        => new ConfigDescription("", new AcceptableValueRange<T>(from, to));

    /// <summary>
    /// Binds every setting of the brain list, including the pick rows, phase marks and teleport
    /// settings; Build and the properties read these entries, so this must run first.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        rest = c.Bind("5. Brain list", "RestSeconds", 0.3f, Range(NoneRest, 3f));
        ultFirst = c.Bind("5. Brain list", "UltFirstPick", 8, Range(0, 99));
        ultEvery = c.Bind("5. Brain list", "UltEveryPicks", 16, Range(0, 99));
        wall = c.Bind("5. Brain list", "WallMargin", 1.5f, Range(0.5f, 5f));
        evadeAcross = c.Bind("5. Brain list", "EvadeBoxAcross", 6f, Range(0f, 15f));
        evadeUp = c.Bind("5. Brain list", "EvadeBoxUp", 6.5f, Range(0f, 15f));
        evadeAfter = c.Bind("5. Brain list", "EvadeAfter", NoneRest, Range(0f, 2f));
        evadeEvery = c.Bind("5. Brain list", "EvadeEvery", 2, Range(0, 10));
        evadeHopTo = c.Bind("5. Brain list", "EvadeHopTo", 8f, Range(3f, 20f));
        corneredPickFrom = c.Bind("5. Brain list", "CorneredPickFrom", 0f, Range(0f, 15f));
        parryAcross = c.Bind("5. Brain list", "ParryAcross", 4f, Range(0f, 15f));
        parryChance = c.Bind("5. Brain list", "ParryChance", 0.5f, Range(0f, 1f));
        straightOn = c.Bind("5. Brain list", "StraightOnAfterMoves", true, "");
        farRest = c.Bind("5. Brain list", "FarRestCutAt", 0f, Range(0f, 30f));
        // BindPick clears and refills Picks, so binding again rebuilds the row list.
        BindPick(c);
        BindPhases(c);
        BindTP(c);
    }

    /// <summary>
    /// True whenever the brain has been built and is not quiet.
    /// </summary>
    public static bool OpensFromGone => quietNow != null && !quietNow();

    /// <summary>
    /// Starts the fight from gone: records her out at her current x and sets openingIn and goOn, so
    /// the next idle entry cuts straight into a decision limited to the opening pool.
    /// </summary>
    public static bool OpenFromGone(Kit k)
    {
        // Does nothing and returns false before Build or while quiet.
        if (quietNow == null || quietNow()) return false;
        TPOut.WentOut(k.Self.transform.position.x);
        openingIn = true;
        goOn = true;
        ended = "challenge";
        return true;
    }

    private static bool FarNow(Kit k)
    {
        // With FarRestCutAt 10 and Hornet 12 u away she cuts her rest short; never during the
        // opening or right after a pick that offered nothing.
        return farRest.Value > 0f && !noneLast && !Opening && Mathf.Abs(k.DX) > farRest.Value;
    }

    public static bool GoesOnNow(Kit k)
    {
        // A queued forced move always goes on; otherwise only while live, and then either by the
        // setting or because this rest was answered.
        return k.ForcedNext != null || (quietNow != null && !quietNow() && (straightOn.Value || restAnswer));
    }

    public static bool HandsOver(Kit k)
    {
        // Live, and either a move ended asking to go on, or Hornet is far and nothing is queued.
        return quietNow != null && !quietNow() && (goOn || (k.ForcedNext == null && FarNow(k)));
    }

    public static bool NextIsSpecial(Kit k)
    {
        // Checks picks + 1 because Decide raises picks before it tests UltDue; the bind test
        // repeats Decide's.
        Move bind = Find("Mask Bind");
        return UltDue(picks + 1) || (Usable(bind) && bind.Offered(k) && k.Allows(bind.Label, 1));
    }

    private static Move Find(string label)
    {
        // First move with this label, or null when none has it.
        return Brain.Moves.FirstOrDefault(m => m.Label == label);
    }

    private static bool Usable(Move m)
    {
        // A move counts only if it exists, is switched on and is in Brain's current set.
        return m != null && m.On.Value && Brain.InSet(m);
    }

    internal static float FeetUp(Kit k)
    {
        // Height of Hornet's feet above the floor: the bottom of her collider when one is found,
        // else her position's y.
        HeroController hero = HeroController.instance;
        Collider2D box = hero != null ? hero.GetComponent<Collider2D>() : null;
        return (box != null ? box.bounds.min.y : k.HeroPos.y) - k.Floor;
    }

    /// <summary>
    /// Resets all per-fight state, hooks the teleport routes, then adds List, List Mask Bind and
    /// the pick states and hooks idle and MoveEnd.
    /// </summary>
    public static void Build(Kit k, FsmState decide, FsmState idle, Func<bool> quiet)
    {
        picks = 0;
        rests = 0;
        dropped.Clear();
        phase = 1;
        ultAt = phasesOn.Value && ultFrom.Value <= 1 ? (ultOpens.Value ? 1 : UltGap()) : 0;
        willParry = evadeTurn = rested = restAnswer = false;
        openingIn = runsWaived = noneLast = goOn = false;
        ended = "";
        restT = 0f;
        ResetDecision(k);
        ChargeSlash.ResetChain();
        // The lambda reads quiet and the phase each time it runs, so phase changes reach the
        // teleport code with no rewiring.
        TPOut.BrainLive = () => !quiet() && TPOutPhase;
        TPOut.CameIn();
        quietNow = quiet;
        WireTP(k);
        // Each helper is the first move of its type, or null; every use below checks for null.
        Evade evade = Brain.Moves.OfType<Evade>().FirstOrDefault();
        StepForward step = Brain.Moves.OfType<StepForward>().FirstOrDefault();
        Tele tele = Brain.Moves.OfType<Tele>().FirstOrDefault();
        Riposte parry = Brain.Moves.OfType<Riposte>().FirstOrDefault();
        Move ult = Find("Queen's Verdict");
        Move bind = Find("Mask Bind");

        // The List state's enter action: one decision of the brain.
        void Decide()
        {
            // A re-pick keeps this decision's count, phase and dropped rows and only goes back to
            // Pick.
            if (repick)
            {
                repick = false;
                SomersaultMove.BrainWay = null;
                k.Fsm.SendEvent(PickNew);
                return;
            }
            bool gone = TPOut.Gone;
            // Once she is present the opening-from-gone case ends.
            if (!gone) openingIn = false;
            // Picks are counted only while present or when opening in, so the pick that brings her
            // back in from a teleport out does not advance the ultimate schedule.
            if (!gone || openingIn)
            {
                picks++;
                committed = false;
                committedFor = null;
            }
            // ReadPhase runs before UltDue so that a phase crossing can make the ultimate due on
            // this very pick.
            ReadPhase(k, gone);
            dropped.Clear();
            restAnswer = false;
            if (parry != null) parry.Ready = true;
            noneLast = runsWaived = false;
            // NewDecision keeps inWay, which a re-pick may still need.
            NewDecision(k);
            // While gone she is committed to the pick she comes back in with; Pick takes
            // TPOut.Next or rolls, and PickGo teleports her in for it.
            if (gone)
            {
                SomersaultMove.BrainWay = null;
                committed = true;
                k.Fsm.SendEvent(PickNew);
                return;
            }
            bool ultDue = UltDue(picks);
            if (ultDue && Usable(ult))
            {
                UltPlayed(k);
                k.Fsm.SendEvent(ult.Event);
                return;
            }
            // A due ultimate that cannot be played is still marked played, so in phased mode it is
            // rescheduled instead of being due on every pick.
            if (ultDue) UltPlayed(k);
            SomersaultMove.BrainWay = null;
            if (Usable(bind) && bind.Offered(k) && k.Allows(bind.Label, 1))
            {
                k.Fsm.SendEvent("LIST BIND");
                return;
            }
            k.Fsm.SendEvent(PickNew);
        }

        // Sends a way's event, or when the teleport is holding her down and the target does not
        // start crouched, parks the event in tele.RiseNext and goes through the rise state first.
        void Go(string ev, Move target)
        {
            if (tele != null && tele.RiseState != null && tele.RiseWaiting && !target.StartsCrouched)
            {
                tele.RiseNext = ev;
                k.Fsm.SendEvent(Rise);
                return;
            }
            k.Fsm.SendEvent(ev);
        }

        // Runs on entering MoveEnd; finds the ended move from the state that was active before it.
        void MoveEnded()
        {
            Move last = k.MoveOf.TryGetValue(k.Fsm.Fsm.PreviousActiveState?.Name ?? "", out string label) ? Find(label) : null;
            ended = last?.Label ?? "";
            // Only a move that does not attack, or a riposte that did not strike, may hand
            // straight over; attacks always rest first.
            goOn = last != null && (!last.Attacks || (last is Riposte riposte && !riposte.Struck)) && GoesOnNow(k);
            // Gone or waiting for a re-pick, she always skips the rest.
            if (TPOut.Gone) goOn = true;
            if (repick) goOn = true;
        }

        // Entering idle with goOn set sends Cut at once; otherwise cuts only when nothing is
        // queued and Hornet is far.
        bool CutNow(bool entering)
        {
            if (quiet())
            {
                // Clears goOn while quiet so it does not fire once the brain goes live again.
                if (entering) goOn = false;
                return false;
            }
            if (entering && goOn)
            {
                goOn = false;
                restAnswer = false;
                k.Fsm.SendEvent(Cut);
                return true;
            }
            if (k.ForcedNext != null) return false;
            if (FarNow(k))
            {
                k.Fsm.SendEvent(Cut);
                return true;
            }
            return false;
        }

        // The idle update: each frame it may cut, parry or evade; the dice for evade and parry are
        // rolled on the first live frame of each rest.
        void Rest()
        {
            if (TPOut.Gone || quiet() || CutNow(false)) return;
            if (k.ForcedNext != null) return;
            // The opener rest is never cut by parry or evade.
            if (Opening) return;
            if (!rested)
            {
                rested = true;
                rests++;
                int every = PhaseEvadeEvery;
                // With EvadeEvery 2, rests 2, 4, 6 and so on are evade turns; with 0 there are
                // none.
                evadeTurn = every > 0 && rests % every == 0;
                willParry = Random.value < parryChance.Value;
            }
            restT += Time.deltaTime;
            Vector2 pos = k.Self.transform.position;
            Vector2 hero = k.HeroPos;
            float feetUp = FeetUp(k);
            // The parry chance stays armed through the rest, so it can fire later once Hornet
            // walks within ParryAcross and her feet are no higher than ParryHigh.
            if (willParry && parry != null && parry.Ready && Usable(parry)
                && Mathf.Abs(hero.x - pos.x) <= parryAcross.Value
                && feetUp <= ParryHigh)
            {
                willParry = false;
                restAnswer = true;
                k.Fsm.SendEvent(parry.Event);
                return;
            }
            // The evade waits PhaseEvadeAfter seconds into the rest and needs Hornet inside the
            // box: within EvadeBoxAcross sideways, at or above k.FeetY and at most EvadeBoxUp
            // above her.
            if (evadeTurn && restT >= PhaseEvadeAfter
                && Usable(evade)
                && Mathf.Abs(hero.x - pos.x) <= evadeAcross.Value
                && hero.y >= k.FeetY
                && hero.y <= pos.y + evadeUp.Value)
            {
                // One try per rest: once Hornet is in the box the turn is spent, whatever she
                // does.
                evadeTurn = false;
                float room = Evade.RoomBehind(k);
                if (evade.HasRoom(k))
                {
                    restAnswer = true;
                    k.Fsm.SendEvent(evade.Event);
                    return;
                }
                // No room to evade: with enough room behind, or no teleport, she cuts to a
                // decision instead.
                if (room >= corneredPickFrom.Value || !Usable(tele))
                {
                    k.Fsm.SendEvent(Cut);
                    return;
                }
                // She teleports EvadeHopTo past Hornet when that lands inside the wall margins,
                // else the same distance on her own side; she at 10, Hornet at 12, hop 8: x 20 if
                // in bounds, otherwise 4.
                float dir = hero.x >= pos.x ? 1f : -1f;
                float away = hero.x + dir * evadeHopTo.Value;
                tele.Target = hero.x + (away >= k.Left + wall.Value && away <= k.Right - wall.Value ? dir : -dir) * evadeHopTo.Value;
                restAnswer = true;
                k.Fsm.SendEvent(tele.Event);
            }
        }

        FsmState list = k.Fsm.AddState("List");
        FsmState listBind = k.Fsm.AddState("List Mask Bind");
        decide.AddTransition(Event, list.Name);
        // The empty label matches the other brain actions; Decide runs on entry.
        list.AddAction(new Do { What = "", Enter = Decide });
        if (ult != null)
        {
            list.AddTransition(ult.Event, ult.First.Name);
        }
        if (bind != null)
        {
            // List Mask Bind only resends the bind's own event, which its transition carries to
            // the bind's first state.
            listBind.AddAction(new Do { What = "", Enter = () => k.Fsm.SendEvent(bind.Event) });
            listBind.AddTransition(bind.Event, bind.First.Name);
            list.AddTransition("LIST BIND", listBind.Name);
        }
        HashSet<string> riseTo = new HashSet<string>();
        // The queue action stores the move's event in k.ForcedNext, so the move follows whichever
        // way she uses to get into its band.
        BuildPick(k, list, idle, evade, step, tele, Go, m => k.ForcedNext = m.Event, riseTo);
        k.MoveEnd.AddAction(new Do { What = "", Enter = MoveEnded });
        quietNow = quiet;
        // On entering idle the rest timer and dice latch are reset, and a pending goOn cuts
        // straight through.
        idle.AddAction(new Do
        {
            What = "",
            Enter = () =>
            {
                restT = 0f;
                rested = false;
                CutNow(true);
            },
            Update = Rest
        });
        idle.AddTransition(Cut, decide.Name);
        if (parry != null)
        {
            idle.AddTransition(parry.Event, parry.First.Name);
        }
        if (evade != null)
        {
            idle.AddTransition(evade.Event, evade.First.Name);
        }
        if (tele != null)
        {
            idle.AddTransition(tele.Event, tele.First.Name);
        }
        VespaPlugin.Log.LogInfo(phasesOn.Value
            ? string.Format("brain list: {0} moves on it; phases at {1:0.##} and {2:0.##}, her ultimate from phase {3}, then every {4}-{5} picks",
                Picks.Count, Brain.Gates.At(2), Brain.Gates.At(3), ultFrom.Value, ultMin.Value, ultMax.Value)
            : string.Format("brain list: {0} moves on it; one phase, her ultimate on pick {1}, then every {2}",
                Picks.Count, ultFirst.Value, ultEvery.Value));
    }

    /// <summary>
    /// Defaults by phase: idle 0.4, 0.2 and 0 s; evade every 2, 2 and 1 rests.
    /// </summary>
    private static void BindPhases(ConfigFile c)
    {
        phasesOn = c.Bind("6. Phase marks", "On", true, "");
        float[] idles = { 0f, 0.4f, 0.2f, 0f };
        int[] evades = { 0, 2, 2, 1 };
        for (int p = 1; p <= 3; p++)
        {
            restIn[p] = c.Bind("6. Phase marks", string.Format("Idle{0}", p), idles[p], Range(0f, 3f));
            evadeIn[p] = c.Bind("6. Phase marks", string.Format("EvadeEvery{0}", p), evades[p], Range(0, 10));
        }
        tpOutFrom = c.Bind("6. Phase marks", "TPOutFrom", 2, Range(1, 4));
        tpInFrom = c.Bind("6. Phase marks", "TPInFrom", 3, Range(1, 4));
        tpInEvery = c.Bind("6. Phase marks", "TPInEveryMove", false, "");
        ultFrom = c.Bind("6. Phase marks", "UltimateFrom", 3, Range(1, 4));
        ultOpens = c.Bind("6. Phase marks", "UltimateOpensPhase", true, "");
        ultMin = c.Bind("6. Phase marks", "UltimateGapMin", 5, Range(1, 99));
        ultMax = c.Bind("6. Phase marks", "UltimateGapMax", 5, Range(1, 99));
    }

    /// <summary>
    /// Whether she may teleport out: from TPOutFrom with phases on, else from PhaseStandIn 2.
    /// </summary>
    private static bool TPOutPhase => phasesOn.Value ? phase >= tpOutFrom.Value : phaseStandIn.Value >= 2;

    private static float PhaseRest => phasesOn.Value ? restIn[Mathf.Clamp(phase, 1, 3)].Value : rest.Value;

    private static int PhaseEvadeEvery => phasesOn.Value ? evadeIn[Mathf.Clamp(phase, 1, 3)].Value : evadeEvery.Value;

    /// <summary>
    /// In phase 2 with N18 on the rest evade may come at once; otherwise after EvadeAfter.
    /// </summary>
    private static float PhaseEvadeAfter
    {
        get
        {
            if (!phasesOn.Value || phase != 2 || !N18RestEvadeOpen.Value) return evadeAfter.Value;
            return 0f;
        }
    }

    /// <summary>
    /// A whole-number gap between the two settings in either order; the + 1 is there because the
    /// int Random.Range leaves out its upper end, so 5 and 5 gives 5.
    /// </summary>
    private static int UltGap()
    {
        return Random.Range(Mathf.Min(ultMin.Value, ultMax.Value), Mathf.Max(ultMin.Value, ultMax.Value) + 1);
    }

    /// <summary>
    /// Unphased: with first 8 and every 16 the ultimate is due on picks 8, 24, 40; every 0 gives
    /// only pick 8. Phased: due from UltimateFrom once n reaches ultAt.
    /// </summary>
    private static bool UltDue(int n)
    {
        if (!phasesOn.Value)
        {
            int first = ultFirst.Value;
            int every = ultEvery.Value;
            return first > 0 && (n == first || (every > 0 && n > first && (n - first) % every == 0));
        }
        return phase >= ultFrom.Value && ultAt > 0 && n >= ultAt;
    }

    private static void UltPlayed(Kit k)
    {
        // Unphased the schedule lives in the pick counts, so only phased mode stores a next pick.
        if (!phasesOn.Value) return;
        ultAt = picks + UltGap();
    }

    /// <summary>
    /// Updates k.Phase from health through the gates unless practice locks the phase, then mirrors
    /// it into phase clamped to 1..3 and adjusts the ultimate schedule on a change.
    /// </summary>
    private static void ReadPhase(Kit k, bool gone)
    {
        if (!phasesOn.Value) return;
        int full = Settings.Health.Value;
        int hp = k.Health != null ? k.Health.hp : full;
        if (Brain.Practice.PhaseLock == 0)
        {
            int due = Brain.Gates.Due(k.Phase, hp, full);
            if (due > 0) k.Phase = due;
        }
        if (k.Phase == phase) return;
        int was = phase;
        phase = Mathf.Clamp(k.Phase, 1, 3);
        if (phase >= ultFrom.Value && was < ultFrom.Value)
        {
            // Crossing into the ultimate's phase: when it opens the phase it is due now, or one
            // pick later when gone, since a pick made while gone is not counted; otherwise after a
            // random gap.
            ultAt = ultOpens.Value ? picks + (gone ? 1 : 0) : picks + UltGap();
            return;
        }
        // Falling back below the ultimate's phase clears the schedule.
        if (phase < ultFrom.Value) ultAt = 0;
    }

    private static bool Opening => picks == 0;

    /// <summary>
    /// Clears everything for a new fight, including a planned way and a pending re-pick.
    /// </summary>
    private static void ResetDecision(Kit k)
    {
        deciding = false;
        entries = 0;
        repick = false;
        placing = null;
        inWay = null;
    }

    /// <summary>
    /// Clears per-decision counters only; repick and inWay may carry a plan across.
    /// </summary>
    private static void NewDecision(Kit k)
    {
        deciding = false;
        entries = 0;
        placing = null;
    }

    /// <summary>
    /// One "move=count" pair per row from k.Owed.Missed.
    /// </summary>
    private static string Missed(Kit k)
    {
        return string.Join(", ", Picks.Select(r => string.Format("{0}={1}", r.Move, k.Owed.Missed(r.Move))));
    }

    /// <summary>
    /// Fills Picks with the six rows and binds each row's weight, run cap and owed count, its
    /// forms' bands and the single rule switches.
    /// </summary>
    private static void BindPick(ConfigFile c)
    {
        // Each row gets its own section with Weight, InARow (defaulting to run) and OwedAfter.
        PickRow Row(string move, int run, string about)
        {
            PickRow row = new PickRow(move, run);
            string section = "5. Brain pick: " + move;
            row.Weight = c.Bind(section, "Weight", 1f, Range(0f, 10f));
            row.InARow = c.Bind(section, "InARow", run, Range(1, 10));
            row.OwedAfter = c.Bind(section, "OwedAfter", 6, Range(1, 99));
            Picks.Add(row);
            return row;
        }

        // Binds a form's band as <name>From and <name>To in its row's section.
        Form Way(PickRow r, string name, float from, float to, string about)
        {
            Form form = new Form(name);
            string section = "5. Brain pick: " + r.Move;
            form.From = c.Bind(section, name + "From", from, Range(0f, 40f));
            form.To = c.Bind(section, name + "To", to, Range(0f, 40f));
            r.Forms.Add(form);
            return form;
        }

        openerRest = c.Bind("5. Brain pick", "OpenerRest", 1f, Range(NoneRest, 5f));
        highFeet = c.Bind("5. Brain pick", "HighFeet", 2.25f, Range(0f, 15f));
        highOn = c.Bind("5. Brain pick", "HighOn", false, "");
        phaseStandIn = c.Bind("5. Brain pick", "PhaseStandIn", 2, Range(1, 3));
        tpInGuard = c.Bind("5. Brain pick", "TPInGuard", 6f, Range(0f, 15f));
        brakedStop = c.Bind("5. Brain pick", "StepBrakedStop", 3.3f, Range(0f, 10f));
        n16CountAtPlay = c.Bind("5. Brain", "N16 CountAtPlay", true, "");
        n12FailMaxPlus = c.Bind("5. Brain", "N12 FailMaxPlus", 4f, Range(0f, 20f));
        n14VolleyStepFire = c.Bind("5. Brain", "N14 VolleyStepFireAnyway", true, "");
        n8DashCornered = c.Bind("5. Brain", "N8 DashCorneredFires", true, "");
        n17NeedleHopOnly = c.Bind("5. Brain", "N17 NeedleHopOnly", false, "");
        n3FollowUpEdges = c.Bind("5. Brain", "N3 FollowUpEdges", false, "");
        n19AirThrowCornered = c.Bind("5. Brain", "N19 AirThrowCornered", true, "");
        N5DoubleSlashLand = c.Bind("5. Brain", "N5 DoubleSlashLand", true, "");
        N6ChargeSure6 = c.Bind("5. Brain", "N6 ChargeSureAfter6", true, "");
        N18RestEvadeOpen = c.Bind("5. Brain", "N18 RestEvadeFromStart", true, "");
        VolleyOldRules = c.Bind("5. Brain", "Volley AerialOldRules", true, "");
        DashSameWayRoom = c.Bind("5. Brain", "Dash SameWayRoom", true, "");
        DashFlipWallCap = c.Bind("5. Brain", "Dash FlipWallCap", true, "");
        FarTPIn = c.Bind("5. Brain", "Far TPIn", false, "");
        VolleyTopIn4 = c.Bind("5. Brain", "Volley TopIn4", true, "");
        // Cleared before refilling so rows are never duplicated.
        Picks.Clear();

        PickRow dp = Row("DP", 2, "The DP: 0-6 u at once, farther a step in first.");
        Way(dp, "", 0f, 6f, "The DP").High = true;
        dp.Seams = new[] { "dp.crest" };
        // The DP never evades into its band.
        dp.NoEvade = () => true;

        PickRow slash = Row("Double Slash", 2, "The double slash: anywhere, as she stands (its own teleport to Hornet's far side).");
        slash.Forms.Add(new Form("") { Plain = true });
        slash.Seams = new[] { "ds.end" };
        // Plain forms fit any distance; with NoFailMax the row is never dropped for landing too
        // far.
        slash.NoFailMax = true;

        PickRow dash = Row("Dash", 2, "The dash: 6-17 u (was 2-17), with the room ahead for it; by a wall only her evade first makes that room.");
        // Besides the 6-17 band, the dash needs at least DashMove.WallRoom ahead from where she
        // would start.
        Way(dash, "", 6f, 17f, "The dash").Fits = (k, x) => DashMove.RoomAhead(k, x) >= DashMove.WallRoom;
        dash.Seams = new[] { "dd.gather", "dd.air" };

        PickRow volley = Row("Volley", 1, "The volley: grounded 3-7 u, aerial 0-6 u (the aerial's own way, a coin).");
        Form grounded = Way(volley, "Grounded", 3f, 7f, "The grounded volley");
        grounded.Floor = true;
        grounded.Set = () => Volley.Force("grounded", "Coin");
        Form air = Way(volley, "Aerial", 0f, 6f, "The aerial volley");
        air.High = true;
        air.Set = () => Volley.Force("aerial", VolleyOldRules.Value ? "Rules" : "Coin");
        // Under the old aerial rules the band's top is at least 8.99, whatever its setting.
        air.ToNow = () => VolleyOldRules.Value ? Mathf.Max(air.To.Value, 8.99f) : air.To.Value;
        air.StepOnlyOut = () => VolleyOldRules.Value;
        air.Seams = new[] { "som.top" };
        air.InKind = "air";
        air.InAcross = () => Volley.AirInAcross;
        air.InUp = () => Volley.AirInUp;
        air.InFrom = () => 0f;
        // Coming in from gone, the aerial volley lands anywhere from 0 to its top plus the
        // somersault's arc.
        air.InTo = () => air.To.Value + SomersaultMove.ArcAcross;
        air.InFits = (k, at) => VolleyReaches(k, at, out _);
        grounded.Seams = Array.Empty<string>();
        air.NoEvade = true;
        // Used when no evade or step fits: 7 u past Hornet when she has under 5 u behind her, else
        // 7 u on her own side; she at 10, Hornet at 14 gives 21 or 7.
        grounded.HopSpot = (k, x0, hx) =>
        {
            float dir = hx >= x0 ? 1f : -1f;
            bool cornered = Evade.RoomBehind(k) < 5f;
            return hx + (cornered ? dir : -dir) * 7f;
        };

        PickRow airThrow = Row(AirThrowRow, 1, "The air throw: back flip 1.7-13.9 u, front flip 10.5-22.7 u (where its throw's 25-55 degrees meet Hornet's feet, read from the flip's real top: a flip into a wall is cut short at its stop and has its own range); the brain forces the flip.");
        Form back = Way(airThrow, "Back", 1.7f, 13.9f, "Its back flip");
        back.High = true;
        // The flip's distance from x replaces the plain distance to Hornet when the band is
        // tested.
        back.Reach = (k, x) => SomersaultMove.WholeFlipDistance(k, x, false);
        back.Set = () => SomersaultMove.BrainWay = "Back";
        Form front = Way(airThrow, "Front", 10.5f, 22.7f, "Its front flip");
        front.High = true;
        front.Reach = (k, x) => SomersaultMove.WholeFlipDistance(k, x, true);
        front.Set = () => SomersaultMove.BrainWay = "Forward";
        // Lets SomersaultMove ask whether a flip from x lands in its band; the 0 is ignored
        // because Reach is set.
        SomersaultMove.BrainAims = (k, x, fwd) => (fwd ? front : back).InBandFrom(k, x, 0f);
        airThrow.Seams = new[] { "som.top" };
        foreach (Form f in airThrow.Forms)
        {
            f.InKind = "air";
            f.InAcross = () => SomersaultMove.HopInAcross;
            f.InUp = () => SomersaultMove.HopInUp;
            f.InFrom = () => 0f;
            f.InTo = () => 40f;
            f.InFits = (k, at) => ThrowInAngles(k, at, out _);
        }

        PickRow needle = Row("Needle Throw", 1, "The needle (ground) throw: 13.5-30 u; nearer, her hop out first.");
        // The band's lower end is rebound as NearFrom, so the effective band is 13.5-30 by
        // default.
        Way(needle, "", 15f, 30f, "The needle throw").From = c.Bind("5. Brain pick: Needle Throw", "NearFrom", 13.5f, Range(0f, 40f));
        needle.HopTo = c.Bind("5. Brain pick: Needle Throw", "HopTo", 22f, Range(5f, 30f));
        needle.NoStep = () => true;
        // The needle throw never steps in; it evades only when N17 is off, otherwise it only hops.
        needle.NoEvade = () => n17NeedleHopOnly.Value;
        needle.NoFailMax = true;
    }

    private static bool HornetOnWall()
    {
        HeroController hero = HeroController.instance;
        // True while sliding a wall, or touching either wall off the ground.
        return hero != null && (hero.cState.wallSliding || ((hero.touchingWallL || hero.touchingWallR) && !hero.cState.onGround));
    }

    /// <summary>
    /// A row's weight for this pick, or 0 when it is dropped, unusable, at its run cap, barred
    /// after a DP top throw, lacking a high form on a high pick, or outside the opening pool while
    /// opening in.
    /// </summary>
    private static float PickWeight(Kit k, PickRow r)
    {
        if (dropped.Contains(r.Move) || !Usable(Find(r.Move)) || (!runsWaived && !k.Allows(r.Move, r.InARow.Value)))
            return 0f;
        if (!runsWaived && r.Move == AirThrowRow && topThrew && r.InARow.Value <= 1)
            return 0f;
        if (pickHigh && !r.Forms.Any(f => f.High))
            return 0f;
        if (openingIn && TPOut.Gone && !OpeningPool.Contains(r.Move))
            return 0f;
        return Mathf.Max(0f, r.Weight.Value);
    }

    /// <summary>
    /// Picks by three passes: past the re-pick cap the first plain row, then the most overdue row,
    /// then a weighted roll; null when nothing is offered.
    /// </summary>
    private static PickRow Roll(Kit k, out string why)
    {
        List<PickRow> offer = Picks.Where(r => PickWeight(k, r) > 0f).ToList();
        why = "";
        if (offer.Count == 0) return null;
        PickRow pick = null;
        if (entries > MaxRepicks + 1)
        {
            pick = offer.FirstOrDefault(r => r.Forms.Any(f => f.Plain));
            if (pick != null)
                why = string.Format("past {0} re-picks, the double slash (it fits anywhere)", MaxRepicks);
        }
        if (pick == null)
        {
            int most = int.MinValue;
            foreach (PickRow r in offer)
            {
                // Overdue means missed at least OwedAfter times; Dash missed 8 with owed 6 (over
                // 2) beats Volley missed 7 (over 1), and a tie keeps the earlier row.
                int over = k.Owed.Missed(r.Move) - r.OwedAfter.Value;
                if (over >= 0 && over > most)
                {
                    most = over;
                    pick = r;
                }
            }
            if (pick != null)
                why = string.Format("overdue, skipped {0} (owed after {1})", k.Owed.Missed(pick.Move), pick.OwedAfter.Value);
        }
        if (pick == null)
        {
            // Weights 1, 2, 1 make bands 0-1, 1-3 and 3-4; a roll of 2.5 lands in the second.
            float total = offer.Sum(r => PickWeight(k, r));
            float roll = Random.value * total;
            float sum = 0f;
            foreach (PickRow r in offer)
            {
                sum += PickWeight(k, r);
                if (roll < sum)
                {
                    pick = r;
                    break;
                }
            }
            // Random.value can return 1, making roll equal total with no band above it, so the
            // last row is taken.
            if (pick == null) pick = offer[offer.Count - 1];
            why = string.Format("rolled, 1 of {0} on offer ({1})", offer.Count, string.Join(", ", offer.Select(r => r.Move)));
        }
        // With N16 off the owed counts move when the row is rolled rather than when it is played.
        if (!n16CountAtPlay.Value)
        {
            foreach (PickRow r in Picks) k.Owed.Skipped(r.Move);
            k.Owed.Began(pick.Move);
        }
        return pick;
    }

    /// <summary>
    /// When a listed move is played after a rolled pick, every other row is marked skipped once; a
    /// set or re-picked row counts nothing.
    /// </summary>
    internal static void Played(Kit k, string label)
    {
        openingIn = false;
        if (!deciding) return;
        PickRow played = Picks.FirstOrDefault(r => r.Move == label);
        if (played == null) return;
        deciding = false;
        if (!n16CountAtPlay.Value) return;
        foreach (PickRow r in Picks)
        {
            if (r != played) k.Owed.Skipped(r.Move);
        }
    }

    /// <summary>
    /// Runs once when the placed move is about to be forced; measures from where she now stands and
    /// returns false after dropping the row and setting repick when the placement missed too badly.
    /// </summary>
    internal static bool Remeasure(Kit k, string forced)
    {
        Placing p = placing;
        placing = null;
        // Only the move this placement was made for is checked; any other forced event passes.
        if (p == null || forced != p.Move.Event) return true;
        float x = k.Self.transform.position.x;
        float d = Mathf.Abs(k.HeroPos.x - x);
        Form f = p.Form;
        float reach = f.Reach != null ? f.Reach(k, x) : d;
        if (f.In(reach)) return true;
        bool over = !f.Plain && reach > f.Top;
        float plus = n12FailMaxPlus.Value;
        float max = f.Plain ? 0f : f.Top + plus;
        bool stepMissed = p.Row.Move == "Volley" && p.Via == "step" && !n14VolleyStepFire.Value;
        // Dash top 17 with FailMaxPlus 4: a reach of 20 still fires, 22 drops the dash for another
        // pick.
        bool tooFar = over && plus > 0f && !p.Row.NoFailMax && reach > max;
        if (stepMissed || tooFar)
        {
            dropped.Add(p.Row.Move);
            repick = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Chooses the DP or the dash as a follow-up from Hornet's distance, by the split, coin or
    /// reach rule, and with N3 on swaps a blocked choice for the other or returns null.
    /// </summary>
    internal static string FollowUp(Kit k, float d, bool air, out string why)
    {
        bool dp;
        string rule;
        if (NeedleThrow.FollowSplit)
        {
            float close = air ? NeedleThrow.SplitAirClose : NeedleThrow.SplitFloorClose;
            float share = NeedleThrow.SplitShare;
            bool near = d <= close;
            bool main = Random.value < share;
            // Share 0.7, close 5: at 4 u a roll under 0.7 gives the DP; at 8 u the same roll gives
            // the dash.
            dp = near ? main : !main;
            rule = string.Format("{0} ({1} {2:0.#} u), {3} {4:0}%: {5}",
                near ? "close" : "far", near ? "within" : "past", close, near ? "DP" : "dash", share * 100f, main ? "the main pick" : "the other");
        }
        else if (NeedleThrow.FollowCoin)
        {
            float from = air ? NeedleThrow.CoinAirFrom : NeedleThrow.CoinFloorFrom;
            float to = air ? NeedleThrow.CoinAirTo : NeedleThrow.CoinFloorTo;
            if (d < from)
            {
                dp = true;
                rule = string.Format("under {0:0.#} u", from);
            }
            else if (d <= to)
            {
                dp = Random.value < 0.5f;
                rule = string.Format("the coin {0:0.#}-{1:0.#} u, {2}", from, to, dp ? "heads" : "tails");
            }
            else
            {
                dp = false;
                rule = string.Format("past {0:0.#} u", to);
            }
        }
        else
        {
            dp = d <= NeedleThrow.MissDPReach || (air && d <= NeedleThrow.MissDPReachAir);
            rule = string.Format("MissDPReach {0:0.#} u", air ? NeedleThrow.MissDPReachAir : NeedleThrow.MissDPReach);
        }
        string pick = dp ? "dp" : "dash";
        string read = string.Format("Hornet {0:0.0} u across, {1}, {2}", d, air ? "in the air" : "on the floor", rule);
        if (!n3FollowUpEdges.Value)
        {
            why = read + ": the follow-up rule, the " + (dp ? "DP" : "dash") + " (N3 off)";
            return pick;
        }
        PickRow dpRow = Picks.FirstOrDefault(r => r.Move == "DP");
        PickRow dashRow = Picks.FirstOrDefault(r => r.Move == "Dash");
        float room = DashMove.RoomAhead(k, k.Self.transform.position.x);
        float dpReach = dpRow?.Forms[0].To?.Value ?? 6f;
        bool roomAhead = room >= DashMove.WallRoom;
        bool dashFree = dashRow == null || k.Allows("Dash", dashRow.InARow.Value);
        // A DP the rule chose counts as in reach; otherwise Hornet must be within the DP row's
        // top, 6 if it has none.
        bool inReach = dp || d <= dpReach;
        bool dpFree = dpRow == null || k.Allows("DP", dpRow.InARow.Value);
        string dashNo = !roomAhead ? string.Format("the wall {0:0.0} u ahead, under its {1:0.0}", room, DashMove.WallRoom)
            : !dashFree ? string.Format("the dash at its cap {0} running", dashRow.InARow.Value) : "";
        string dpNo = !inReach ? string.Format("past the DP's reach {0:0.#} u", Mathf.Max(dpReach, air ? NeedleThrow.MissDPReachAir : NeedleThrow.MissDPReach))
            : !dpFree ? string.Format("the DP at its cap {0} running", dpRow.InARow.Value) : "";
        bool dpOk = dpNo == "";
        bool dashOk = dashNo == "";
        if (pick == "dp" && dpOk)
        {
            why = read + ": the follow-up rule, the DP";
            return "dp";
        }
        if (pick == "dash" && dashOk)
        {
            why = read + ": the follow-up rule, the dash";
            return "dash";
        }
        if (pick == "dp" && dashOk)
        {
            why = read + ": the rule's DP, but " + dpNo + ": the dash (N3)";
            return "dash";
        }
        if (pick == "dash" && dpOk)
        {
            why = read + ": the rule's dash, but " + dashNo + ": the DP (N3)";
            return "dp";
        }
        why = read + ": " + (pick == "dp" ? dpNo : dashNo) + ", and " + (pick == "dp" ? dashNo : dpNo) + ": no follow-up (N3)";
        return null;
    }

    /// <summary>
    /// The DP's top throw counts as the air throw begun, and bars an air throw capped at 1 in a row
    /// until the next move begins.
    /// </summary>
    internal static void DPTopThrew(Kit k)
    {
        k.Owed.Began(AirThrowRow);
        topThrew = true;
    }

    internal static void MoveBeganClearsTopThrow()
    {
        topThrew = false;
    }

    internal static void FollowedUp(Kit k, string which, string why)
    {
        string move = which == "dp" ? "DP" : "Dash";
        k.Began(move);
        MoveBeganClearsTopThrow();
        MoveBeganForTP(move);
    }

    /// <summary>
    /// Lands her back in for a row picked while gone: one candidate spot per form, at most one of
    /// them aerial, each within its band but no nearer than TPInGuard and no farther than the arena
    /// allows.
    /// </summary>
    private static void ComeIn(Kit k, PickRow row, Move m, Action<string, Move> go, bool airOnly)
    {
        float guard = tpInGuard.Value;
        // The widest gap the arena allows between two points inside both wall margins.
        float span = k.Right - k.Left - 2f * wall.Value;
        var spots = new List<(Form, TPOut.Way, TPSpot.Got)>();
        foreach (Form f in row.Forms)
        {
            if (pickHigh && !f.High) continue;
            if (airOnly && f.InKind != "air") continue;
            // The aerial volley cannot open the fight from gone.
            if (openingIn && row.Move == "Volley" && f.InKind == "air") continue;
            TPOut.Way way = new TPOut.Way { Move = row.Move, Kind = f.InKind };
            TPSpot.Ask ask;
            if (f.InKind == "air")
            {
                if (spots.Any(s => s.Item2.Kind == "air")) continue;
                float up = f.InUp();
                float from = Mathf.Max(guard, f.InFrom?.Invoke() ?? f.InAcross());
                float to = Mathf.Min(span, f.InTo?.Invoke() ?? f.InAcross());
                // The 0.001 slack keeps a band whose ends meet exactly.
                if (from > to + 0.001f) continue;
                ask = Ask(row.Move + " from gone (its top, its range)", from, to, TPOut.LeftX, false);
                if (f.InFits != null)
                    ask.Fits = x => f.InFits(k, new Vector2(x, k.Floor + up));
                way.Up = up;
            }
            else
            {
                // Needle throw with guard 6: asks for a spot 13.5-30 u from Hornet; a plain form
                // asks guard to span.
                float from = Mathf.Max(guard, f.Plain ? guard : f.From.Value);
                float to = f.Plain ? span : f.Top;
                if (from > to + 0.001f) continue;
                ask = Ask(row.Move + (f.Name == "" ? "" : " " + f.Name.ToLowerInvariant()) + " from gone (floor, its distance)", from, to, TPOut.LeftX, false);
                if (f.Fits != null)
                    ask.Fits = x => f.Fits(k, x);
            }
            TPSpot.Got got = TPSpot.Find(k, ask);
            way.X = got.X;
            spots.Add((f, way, got));
        }
        // No form has a possible spot: the row is dropped and Pick rolls again.
        if (spots.Count == 0)
        {
            dropped.Add(row.Move);
            k.Fsm.SendEvent(Again);
            return;
        }
        // Spots not marked Terminal by TPSpot are preferred; only when all are does she take one
        // of those.
        var open = spots.Where(s => !s.Item3.Terminal).ToList();
        var pool = open.Count > 0 ? open : spots;
        var (form, chosen, _) = pool[Random.Range(0, pool.Count)];
        form.Set?.Invoke();
        if (chosen.Kind == "land")
        {
            k.PlaceOnFloor(chosen.X);
        }
        TPOut.SetIn(chosen);
        // Records the band so AfterIn can check it once she is in.
        CheckAfterIn(k, row, new[] { form });
        go(m.Event, m);
    }

    /// <summary>
    /// Adds Pick and one Pick Go state per row, each able to go to its move or to the evade, step,
    /// teleport or rise that places her first.
    /// </summary>
    private static void BuildPick(Kit k, FsmState list, FsmState idle, Evade evade, StepForward step, Tele tele, Action<string, Move> go, Action<Move> queue, HashSet<string> riseTo)
    {
        evadeMove = evade;
        stepMove = step;
        FsmState pick = k.Fsm.AddState("Pick");
        list.AddTransition(PickNew, pick.Name);
        pick.AddAction(new Do { What = "", Enter = () => PickNow(k) });
        pick.AddTransition(None, idle.Name);
        pick.AddTransition("FINISHED", idle.Name);
        foreach (PickRow row in Picks)
        {
            Move m = Find(row.Move);
            // A row whose move is missing gets no Pick Go state; PickWeight never offers it since
            // Usable fails.
            if (m == null)
            {
                VespaPlugin.Log.LogWarning("brain pick: no move called " + row.Move);
                continue;
            }
            FsmState goState = k.Fsm.AddState("Pick Go " + row.Move);
            goState.AddAction(new Do { What = "", Enter = () => PickGo(k, row, m, evade, step, tele, go, queue) });
            goState.AddTransition(m.Event, m.First.Name);
            if (evade != null)
            {
                goState.AddTransition(evade.Event, evade.First.Name);
            }
            if (step != null)
            {
                goState.AddTransition(step.Event, step.First.Name);
            }
            if (tele != null)
            {
                goState.AddTransition(tele.Event, tele.First.Name);
            }
            if (tele?.RiseState != null)
            {
                goState.AddTransition(Rise, tele.RiseState.Name);
                // The rise state is shared by every row, so each event gets only one transition
                // from it.
                foreach (Move way in new Move[] { m, evade, step, tele }.Where(x => x != null))
                {
                    if (riseTo.Add(way.Event))
                        tele.RiseState.AddTransition(way.Event, way.First.Name);
                }
            }
            // Again sends Pick back to roll without the dropped row.
            goState.AddTransition(Again, pick.Name);
            pick.AddTransition("PICK GO " + row.Move.ToUpperInvariant(), goState.Name);
        }
        VespaPlugin.Log.LogInfo(string.Format("brain pick: {0} moves on its list; her first rest {1:0.##} s; N16 {2}, N12 +{3:0.#}, N14 {4}, N8 {5}, N17 {6}, N3 {7}",
            Picks.Count, openerRest.Value, n16CountAtPlay.Value ? "count at play" : "count at the roll (TC)", n12FailMaxPlus.Value,
            n14VolleyStepFire.Value, n8DashCornered.Value, n17NeedleHopOnly.Value, n3FollowUpEdges.Value));
    }

    /// <summary>
    /// Pick's enter action: sets the high pick, waives run caps when nothing passes them, and
    /// chooses the row.
    /// </summary>
    private static void PickNow(Kit k)
    {
        entries++;
        pickHigh = highOn.Value && (FeetUp(k) > highFeet.Value || HornetOnWall());
        if (!Picks.Any(r => PickWeight(k, r) > 0f) && !runsWaived)
        {
            runsWaived = true;
        }
        // A planned way from AfterIn comes first, then the row routed for while gone, if not
        // dropped or switched off; otherwise the roll.
        PickRow set = inWay != null ? inWay.Row
            : TPOut.Gone && TPOut.Next != null ? Picks.FirstOrDefault(r => r.Move == TPOut.Next && !dropped.Contains(r.Move) && Usable(Find(r.Move)))
            : null;
        PickRow chosen = set ?? Roll(k, out _);
        if (chosen == null)
        {
            noneLast = true;
            deciding = false;
            k.Fsm.SendEvent(None);
            return;
        }
        deciding = set == null;
        k.Fsm.SendEvent("PICK GO " + chosen.Move.ToUpperInvariant());
    }

    /// <summary>
    /// Pick Go's enter action: gets her into the row's band and queues its move, or drops the row.
    /// </summary>
    private static void PickGo(Kit k, PickRow row, Move m, Evade evade, StepForward step, Tele tele, Action<string, Move> go, Action<Move> queue)
    {
        InWay planned = inWay;
        // Replays the evade or step that AfterIn found, with a placing so Remeasure checks it.
        if (planned != null && planned.Row == row)
        {
            inWay = null;
            planned.Form.Set?.Invoke();
            placing = new Placing { Row = row, Form = planned.Form, Move = m, Via = planned.Way == evade ? "evade" : "step" };
            queue(m);
            go(planned.Way.Event, planned.Way);
            return;
        }
        inWay = null;
        if (TPOut.Gone)
        {
            committedFor = row.Move;
            // She comes in aerial-only when the row has an aerial form open to this pick, except
            // the volley on the opening.
            bool airOnly = row.Forms.Any(f => f.InKind == "air" && (!pickHigh || f.High)) && (!openingIn || row.Move != "Volley");
            ComeIn(k, row, m, go, airOnly);
            return;
        }
        float x = k.Self.transform.position.x;
        float hx = k.HeroPos.x;
        float d = Mathf.Abs(hx - x);
        float dir = hx >= x ? 1f : -1f;
        bool evadeRoom = Usable(evade) && evade.HasRoom(k);
        bool canEvade = evadeRoom && !row.NoEvade();
        bool canStep = step != null && step.On.Value && d > StepForward.Guard && !row.NoStep();
        float evadeDist = evade != null ? evade.Distance : 0f;
        // A full step ends 6.5 u short of Hornet; d 12 leaves her 5.5 u off. When that is under
        // the guard, both the near end (braked stop, at most the guard) and far end (the guard)
        // must fit.
        float stepNear = d - 6.5f >= StepForward.Guard ? d - 6.5f : Mathf.Min(brakedStop.Value, StepForward.Guard);
        float stepFar = d - 6.5f >= StepForward.Guard ? d - 6.5f : StepForward.Guard;
        var ways = new List<(Form, Move, string)>();
        var hops = new Dictionary<Form, float>();
        foreach (Form f in row.Forms)
        {
            if (pickHigh && !f.High) continue;
            if (f.Floor && !k.Grounded) continue;
            bool FitsAt(float at) => f.Fits == null || f.Fits(k, at);
            int before = ways.Count;
            if (f.InBandFrom(k, x, d) && FitsAt(x))
            {
                ways.Add((f, null, "as she is"));
            }
            if (f.Plain) continue;
            // An evade takes her back from Hornet, so d 3 with a 5 u evade puts her 8 u off,
            // inside the dash's 6-17.
            if (canEvade && !f.NoEvade && f.InBandFrom(k, x - dir * evadeDist, d + evadeDist) && FitsAt(x - dir * evadeDist))
            {
                ways.Add((f, evade, string.Format("her evade back first (to about {0:0.0} u)", d + evadeDist)));
            }
            // A form with StepOnlyOut steps only when she is not already in its band.
            if (canStep && (!(f.StepOnlyOut?.Invoke() ?? false) || !f.InBandFrom(k, x, d))
                && f.InBandFrom(k, hx - dir * stepNear, stepNear) && f.InBandFrom(k, hx - dir * stepFar, stepFar)
                && FitsAt(hx - dir * stepNear) && FitsAt(hx - dir * stepFar))
            {
                ways.Add((f, step, "one step in first (to about " + (stepNear == stepFar ? string.Format("{0:0.0}", stepNear) : string.Format("{0:0.0}-{1:0.0}", stepNear, stepFar)) + " u)"));
            }
            // The hop is tried only for a form nothing else reached.
            if (ways.Count != before || f.HopSpot == null || !Usable(tele)) continue;
            float? spot = f.HopSpot(k, x, hx);
            if (!spot.HasValue) continue;
            float hop = spot.Value;
            List<string> misses = new List<string>();
            // Tries the hop spot, then its mirror about Hornet, keeping the first where the
            // teleport lands far enough from her and inside the band.
            foreach (float to in new[] { hop, 2f * hx - hop })
            {
                bool far = Mathf.Sign(to - hx) == Mathf.Sign(hx - x);
                string side = far ? "Hornet's far side" : "her own side";
                float? lands = tele.LandsAt(to, m.Event);
                if (!lands.HasValue)
                {
                    misses.Add(side + ": the hop can't be read");
                    continue;
                }
                float landX = lands.Value;
                float fromHer = Mathf.Abs(landX - x);
                float fromHornet = Mathf.Abs(landX - hx);
                if (fromHer < tele.MinHopU)
                {
                    misses.Add(string.Format("{0}: it lands {1:0.0} u from where she stands (her walls' cut included), under MinHop {2:0.#}", side, fromHer, tele.MinHopU));
                }
                else if (!f.InBandFrom(k, landX, fromHornet) || !FitsAt(landX))
                {
                    misses.Add(string.Format("{0}: it lands {1:0.0} u from Hornet, out of {2}", side, fromHornet, f.Band));
                }
                else
                {
                    hops[f] = to;
                    ways.Add((f, tele, string.Format("no evade or step puts her in {0} ({1}; {2}): her hop to {3:0.#} u, {4}{5}, landing {6:0.0} u from Hornet",
                        f.Band,
                        !canEvade || f.NoEvade ? (evadeRoom ? "no evade" : string.Format("no room behind for her evade, {0:0.0} u", Evade.RoomBehind(k))) : "her evade lands out of it",
                        !canStep ? (d <= StepForward.Guard ? string.Format("inside her step's guard {0:0.#} u", StepForward.Guard) : "no step") : "her step lands out of it",
                        7f,
                        side,
                        far && to == hop ? " (the wall under " + 5f.ToString("0.#") + " u behind her)" : to != hop ? " (" + misses[0] + ")" : "",
                        fromHornet)));
                    break;
                }
            }
        }
        if (ways.Count == 0)
        {
            Form first = row.Forms[0];
            // N8: a dash too close, with evade switched on but no room behind, fires as she stands
            // if its room check holds.
            if (n8DashCornered.Value && m is DashMove && !first.Plain && d < first.From.Value && Usable(evade) && !evadeRoom
                && (first.Fits == null || first.Fits(k, x)))
            {
                go(m.Event, m);
                return;
            }
            Form backFlip = row.Forms.FirstOrDefault(f => f.Name == "Back");
            Form frontFlip = row.Forms.FirstOrDefault(f => f.Name == "Front");
            // N19: with both flips present the air throw fires cornered, its flip left to the
            // move.
            if (n19AirThrowCornered.Value && m is SomersaultMove && backFlip != null && frontFlip != null
                && (!pickHigh || frontFlip.High))
            {
                SomersaultMove.BrainWay = null;
                go(m.Event, m);
                return;
            }
            // The needle throw hops out to HopTo when Hornet is nearer than its band.
            if (row.HopTo != null && tele != null && !first.Plain && d < first.From.Value)
            {
                float hopTo = row.HopTo.Value;
                float lo = k.Left + wall.Value;
                float hi = k.Right - wall.Value;
                float? target = null;
                if (n15NeedleSearch.Value)
                {
                    target = NeedleSpot(k, row.Move + " hop", Mathf.Max(first.From.Value, tpInGuard.Value), hopTo, x);
                }
                else
                {
                    // HopTo past Hornet first, then on her own side, each only inside the wall
                    // margins.
                    foreach (float side in new[] { dir, -dir })
                    {
                        float at = hx + side * hopTo;
                        if (at >= lo && at <= hi)
                        {
                            target = at;
                            break;
                        }
                    }
                }
                // Neither fits: both are clamped to the walls and the one in band closest to HopTo
                // wins; Hornet at 20, HopTo 22, walls 2 and 38: both give 18 u, and the tie keeps
                // 38.
                if (!target.HasValue)
                {
                    float best = float.MaxValue;
                    foreach (float side in new[] { dir, -dir })
                    {
                        float at = Mathf.Clamp(hx + side * hopTo, lo, hi);
                        float across = Mathf.Abs(at - hx);
                        if (first.In(across) && Mathf.Abs(across - hopTo) < best)
                        {
                            target = at;
                            best = Mathf.Abs(across - hopTo);
                        }
                    }
                }
                if (target.HasValue)
                {
                    queue(m);
                    tele.Target = target;
                    go(tele.Event, tele);
                    return;
                }
            }
            // Far TP in: when she is past a form's top and not committed, she teleports to a spot
            // inside that band.
            if (FarTPIn.Value && TPOutPhase && !committed && tele != null && Usable(tele))
            {
                List<Form> farForms = row.Forms.Where(f => (!pickHigh || f.High)
                    && !f.Plain && f.From != null && f.To != null && d > f.Top
                    && Mathf.Max(f.From.Value, tpInGuard.Value) <= f.Top + 0.001f).ToList();
                if (farForms.Count > 0)
                {
                    Form chosenForm = farForms[Random.Range(0, farForms.Count)];
                    TPSpot.Ask ask = Ask(Label(row, chosenForm) + " far TP in (floor, its distance)", Mathf.Max(chosenForm.From.Value, tpInGuard.Value), chosenForm.To.Value, x, false);
                    if (chosenForm.Fits != null)
                        ask.Fits = at => chosenForm.Fits(k, at);
                    // This ask's guard sits 0.01 u under TPInGuard.
                    ask.Guard -= 0.01f;
                    TPSpot.Got landing = TPSpot.Find(k, ask);
                    if (!landing.Terminal)
                    {
                        chosenForm.Set?.Invoke();
                        queue(m);
                        tele.Target = landing.X;
                        go(tele.Event, tele);
                        return;
                    }
                }
            }
            // No way at all: the row is dropped and Pick rolls again.
            dropped.Add(row.Move);
            k.Fsm.SendEvent(Again);
            return;
        }
        // Among every way that fits, each form and way is equally likely.
        var (form, way, _) = ways[Random.Range(0, ways.Count)];
        form.Set?.Invoke();
        if (way == null)
        {
            go(m.Event, m);
            return;
        }
        // Via records how she got there, which Remeasure reads to apply N14 to a stepped volley.
        placing = new Placing { Row = row, Form = form, Move = m, Via = way == evade ? "evade" : way == tele ? "hop" : "step" };
        if (way == tele)
        {
            tele.Target = hops[form];
        }
        queue(m);
        go(way.Event, way);
    }

    /// <summary>
    /// The row's move, with the form's name in brackets when it has one.
    /// </summary>
    private static string Label(PickRow row, Form f)
    {
        return f.Name == "" ? row.Move : row.Move + " (" + f.Name.ToLowerInvariant() + ")";
    }

    private static void BindTP(ConfigFile c)
    {
        n15NeedleSearch = c.Bind("5. Brain", "N15 NeedleHopSearch", true, "");
        tpSelf = c.Bind("5. Brain TP", "SelfMove", 4f, Range(0f, 15f));
        tpSelfLast = c.Bind("5. Brain TP", "SelfMoveLast", 3f, Range(0f, 15f));
        p3ForkFresh = c.Bind("5. Brain list", "P3ForkFreshPick", true, "");
        tpCommitFollowUps = c.Bind("5. Brain TP", "CommittedThroughFollowUps", true, "");
    }

    /// <summary>
    /// With CommittedThroughFollowUps off, beginning a move other than the one she came in for ends
    /// the commitment.
    /// </summary>
    internal static void MoveBeganForTP(string move)
    {
        tpMove = move;
        if (!tpCommitFollowUps.Value && committedFor != null && committedFor != move)
        {
            committed = false;
        }
    }

    /// <summary>
    /// Called from WireTP, so each fight starts uncommitted with no route pending.
    /// </summary>
    private static void ResetTP()
    {
        committed = false;
        committedFor = null;
        tpOuts = tpRoutes = 0;
        afterIn = null;
        TPOut.Next = null;
    }

    /// <summary>
    /// Live and in a phase that allows teleporting out.
    /// </summary>
    private static bool TPLive => quietNow != null && !quietNow() && TPOutPhase;

    /// <summary>
    /// A fair coin between the air throw and the volley.
    /// </summary>
    private static string ThrowOrVolley()
    {
        return Random.value < 0.5f ? AirThrowRow : "Volley";
    }

    /// <summary>
    /// Short text for the next pick: null means a fresh pick.
    /// </summary>
    private static string NextSay(string next)
    {
        if (next == null) return "fresh pick";
        if (next == AirThrowRow) return "air throw";
        if (next == "Volley") return "aerial volley";
        return next;
    }

    /// <summary>
    /// Counts each routing decision and each one that sends her out.
    /// </summary>
    private static void RouteNote(Kit k, string seam, string read, string coin, bool outNow, string next, string why)
    {
        tpRoutes++;
        if (outNow) tpOuts++;
    }

    /// <summary>
    /// Sends her out: the next pick is routed to next, or freshly rolled when null.
    /// </summary>
    private static bool Out(Kit k, string seam, string read, string coin, string next, string why)
    {
        TPOut.Next = next;
        RouteNote(k, seam, read, coin, true, next, why);
        return true;
    }

    private static bool Stay(Kit k, string seam, string read, string coin, string why)
    {
        RouteNote(k, seam, read, coin, false, null, why);
        return false;
    }

    /// <summary>
    /// At a seam her move reports, decides whether she teleports out (true) or stays (false), and
    /// what she picks when she comes back.
    /// </summary>
    private static bool RouteAt(Kit k, string seam, Flow.Now now)
    {
        // The DP crest is routed by DPTopRoute; the charge fall never routes out.
        if (seam == "dp.crest" || seam == "ds.chargefall") return false;
        if (quietNow == null || quietNow()) return false;
        if (!TPOutPhase) return Stay(k, seam, "-", "-", "phase-1");
        if (now.Hurt) return Stay(k, seam, "-", "-", "her-hit-landed");
        bool late = phase >= 3;
        switch (seam)
        {
            case "dd.gather":
            {
                float across = Mathf.Abs(k.DX);
                float above = DashMove.HornetAbovePath(k);
                string read = string.Format("hornet-{0:0.0}u-across-reach-17-{1:0.0}u-above-path-max-{2:0.#}", across, above, DashMove.AbandonAbove);
                // Out only when the air dash would not reach Hornet; committed she stays for the
                // shot.
                if (!DashMove.AirDashOut(k)) return Stay(k, seam, read, "-", "in-reach-air-dash");
                if (committed) return Stay(k, seam, read, "-", "committed-jump-shot");
                return Out(k, seam, read, "-", null, across > 17f ? "past-the-air-dash-reach" : "hornet-above-the-air-dash-path");
            }
            case "dd.air":
            case "ds.end":
            {
                string read = seam == "dd.air" ? "air-dash-missed" : "both-cuts-missed";
                if (committed) return Stay(k, seam, read, "-", "committed-shot");
                // In phase 3 a missed cut or air dash always goes out, to a fresh pick or a coin
                // between throw and volley.
                if (late && p3ForkFresh.Value) return Out(k, seam, read, "-", null, "phase-3-fresh-pick-experiment");
                if (late) return Out(k, seam, read, "throw-or-volley", ThrowOrVolley(), "phase-3-the-shot-becomes-a-tp-out");
                // Phase 2 flips a coin: half the time she stays for the shot.
                if (Random.value >= 0.5f) return Stay(k, seam, read, "shot", "phase-2-coin");
                return Out(k, seam, read, "tp-out", null, "phase-2-coin");
            }
            case "som.top":
            {
                Vector2 top = k.Self.transform.position;
                if (tpMove == "Volley")
                {
                    if (VolleyTopIn4.Value)
                    {
                        float across = Mathf.Abs(k.HeroPos.x - top.x);
                        string topRead = string.Format("top-{0:0.0}u-across-in-4", across);
                        // Within 4 u of Hornet at the top of a volley's arc she stays; past it she
                        // goes out and comes back with the volley.
                        if (across <= 4f) return Stay(k, seam, topRead, "-", "within-4u-at-the-top");
                        if (committed) return Stay(k, seam, topRead, "-", "committed-past-4u");
                        return Out(k, seam, topRead, "-", "Volley", "past-4u-at-the-top-reposition");
                    }
                    bool reaches = VolleyReaches(k, top, out float stingWants);
                    string stingRead = string.Format("stings-want-{0:0.#}deg-down-steepest-{1:0}", stingWants, NeedleThrow.AimSteepest);
                    if (reaches) return Stay(k, seam, stingRead, "-", "in-the-stings-reach");
                    if (committed) return Stay(k, seam, stingRead, "-", "committed-stings-clamped");
                    return Out(k, seam, stingRead, "-", "Volley", "past-the-stings-reach-reposition");
                }
                // Any other move at the top is treated as the air throw: outside its angles she
                // goes out and returns with it.
                bool inAngles = ThrowInAngles(k, top, out float wants);
                string throwRead = string.Format("throw-wants-{0:0.#}deg-band-{1:0}-{2:0}", wants, NeedleThrow.AimShallowest, NeedleThrow.AimSteepest);
                if (inAngles) return Stay(k, seam, throwRead, "-", "inside-the-throw-angles");
                if (committed) return Stay(k, seam, throwRead, "-", "committed-throw-clamped");
                return Out(k, seam, throwRead, "-", AirThrowRow, "outside-the-throw-angles-reposition");
            }
            default:
                return Stay(k, seam, "-", "-", "no-route-on-this-seam");
        }
    }

    /// <summary>
    /// Chooses at the DP's crest: null for no route, "out" to teleport, "shot" or "throw" to stay.
    /// </summary>
    private static string DPTopRoute(Kit k, bool inAngles, float wants, Flow.Now now)
    {
        if (quietNow == null || quietNow()) return null;
        if (!TPOutPhase) return null;
        string read = string.Format("throw-wants-{0:0.#}deg-{1}-its-angles", wants, inAngles ? "inside" : "outside");
        if (now.Hurt)
        {
            Stay(k, "dp.crest", read, "-", "her-hit-landed");
            return null;
        }
        // Phase 3 uncommitted always goes out; committed in phase 3 falls through to the phase 2
        // coin.
        if (phase >= 3 && !committed && p3ForkFresh.Value)
        {
            Out(k, "dp.crest", read, "-", null, "phase-3-charge-missed-fresh-pick-experiment");
            return "out";
        }
        if (phase >= 3 && !committed)
        {
            Out(k, "dp.crest", read, "throw-or-volley", ThrowOrVolley(), "phase-3-charge-missed");
            return "out";
        }
        if (Random.value >= 0.5f)
        {
            Stay(k, "dp.crest", read, "shot", committed ? "committed-coin" : "phase-2-coin");
            return "shot";
        }
        // On the throw side of the coin: the throw stays if it reaches or she is committed,
        // otherwise she goes out and returns with the air throw.
        if (inAngles)
        {
            Stay(k, "dp.crest", read, "throw", "phase-2-coin-throw-reaches");
            return "throw";
        }
        if (committed)
        {
            Stay(k, "dp.crest", read, "throw", "committed-throw-clamped");
            return "throw";
        }
        Out(k, "dp.crest", read, "throw", AirThrowRow, "phase-2-coin-throw-out-of-its-angles");
        return "out";
    }

    private static bool ThrowInAngles(Kit k, Vector2 top, out float wants)
    {
        // Aims at a point 0.3 u above the floor under Hornet, toward her, or by facing when she is
        // within 0.05 u.
        float dir = Mathf.Abs(k.HeroPos.x - top.x) > 0.05f ? Mathf.Sign(k.HeroPos.x - top.x) : k.Facing;
        NeedleThrow.AirAim(top, new Vector2(k.HeroPos.x, k.Floor + 0.3f), dir, out wants);
        // Half a degree of slack on both ends of the throw's angle band.
        return wants >= NeedleThrow.AimShallowest - 0.5f && wants <= NeedleThrow.AimSteepest + 0.5f;
    }

    private static bool VolleyReaches(Kit k, Vector2 at, out float wants)
    {
        // The volley aims StingAbove over Hornet, and only its steepest angle is checked.
        Vector3 sting = (Vector2)k.HeroPos + new Vector2(0f, Volley.StingAbove);
        SequenceLab.ShotLine(at, sting, k.Facing, out wants);
        return wants <= NeedleThrow.AimSteepest + 0.5f;
    }

    /// <summary>
    /// Every teleport ask shares the wall margin, TPInGuard and self-move settings.
    /// </summary>
    private static TPSpot.Ask Ask(string forWhat, float lo, float hi, float left, bool farFirst)
    {
        return new TPSpot.Ask
        {
            For = forWhat,
            Lo = lo,
            Hi = hi,
            Left = left,
            FarFirst = farFirst,
            Margin = wall.Value,
            Guard = tpInGuard.Value,
            Self = tpSelf.Value,
            SelfLast = tpSelfLast.Value
        };
    }

    private static float LandingSpot(Kit k, float left)
    {
        // A plain landing 7-9 u from Hornet, far side first, used when she comes in with no pick.
        TPSpot.Ask ask = Ask(string.Format("phase {0} landing (no pick while gone)", phase), 7f, 9f, left, true);
        return TPSpot.Find(k, ask).X;
    }

    private static float NeedleSpot(Kit k, string forWhat, float from, float to, float left)
    {
        TPSpot.Ask ask = Ask(forWhat, from, to, left, true);
        return TPSpot.Find(k, ask).X;
    }

    /// <summary>
    /// Records the forms' joined band, the first floor form and the last move and streak from
    /// before the teleport, for AfterIn.
    /// </summary>
    private static void CheckAfterIn(Kit k, PickRow row, IEnumerable<Form> forms)
    {
        List<Form> list = forms.ToList();
        // A plain or aerial form always passes AfterIn.
        bool plain = list.Any(f => f.Plain || f.InKind == "air");
        afterIn = new AfterInCheck
        {
            Move = row.Move,
            Plain = plain,
            NoFailMax = row.NoFailMax,
            From = plain ? 0f : list.Min(f => f.From.Value),
            To = plain ? 0f : list.Max(f => f.To.Value),
            Band = string.Join(" or ", list.Select(f => f.Band)),
            Row = row,
            Floor = plain ? null : list.FirstOrDefault(f => f.InKind == "land"),
            PrevLast = k.LastMove,
            PrevStreak = k.Streak
        };
    }

    /// <summary>
    /// The same evade and step tests PickGo makes, for one floor form; returns a random fitting
    /// way, its text and how many fitted, or null.
    /// </summary>
    private static (Move, string, int)? FloorWay(Kit k, PickRow row, Form f)
    {
        float x = k.Self.transform.position.x;
        float hx = k.HeroPos.x;
        float d = Mathf.Abs(hx - x);
        float dir = hx >= x ? 1f : -1f;
        var ways = new List<(Move, string)>();
        Evade evade = evadeMove;
        StepForward step = stepMove;
        bool FitsAt(float at) => f.Fits == null || f.Fits(k, at);
        if (Usable(evade) && evade.HasRoom(k) && !row.NoEvade() && !f.NoEvade)
        {
            float dist = evade.Distance;
            if (f.InBandFrom(k, x - dir * dist, d + dist) && FitsAt(x - dir * dist))
            {
                ways.Add((evade, string.Format("her evade back (to about {0:0.0} u)", d + dist)));
            }
        }
        if (step != null && step.On.Value && d > StepForward.Guard && !row.NoStep())
        {
            float near = d - 6.5f >= StepForward.Guard ? d - 6.5f : Mathf.Min(brakedStop.Value, StepForward.Guard);
            float far = d - 6.5f >= StepForward.Guard ? d - 6.5f : StepForward.Guard;
            if (f.InBandFrom(k, hx - dir * near, near) && f.InBandFrom(k, hx - dir * far, far) && FitsAt(hx - dir * near) && FitsAt(hx - dir * far))
            {
                ways.Add((step, "one step in (to about " + (near == far ? string.Format("{0:0.0}", near) : string.Format("{0:0.0}-{1:0.0}", near, far)) + " u)"));
            }
        }
        if (ways.Count == 0) return null;
        var (way, how) = ways[Random.Range(0, ways.Count)];
        return (way, how, ways.Count);
    }

    /// <summary>
    /// Runs once after she lands in: passes when she is in band; otherwise plans a way in, or drops
    /// a row she is too far past, and returns false with repick set.
    /// </summary>
    private static bool AfterIn(Kit k)
    {
        AfterInCheck check = afterIn;
        afterIn = null;
        if (check == null) return true;
        float d = Mathf.Abs(k.HeroPos.x - k.Self.transform.position.x);
        if (check.Plain || (d >= check.From && d <= check.To)) return true;
        if (check.Row != null && check.Floor != null && k.Grounded)
        {
            var found = FloorWay(k, check.Row, check.Floor);
            if (found.HasValue)
            {
                var way = found.Value;
                // Restores the last move and streak recorded before the teleport, then plans the
                // way so the re-pick takes this row.
                k.LastMove = check.PrevLast;
                k.Streak = check.PrevStreak;
                inWay = new InWay { Row = check.Row, Form = check.Floor, Way = way.Item1, How = way.Item2 };
                repick = true;
                return false;
            }
        }
        float plus = n12FailMaxPlus.Value;
        float max = check.To + plus;
        // Past the top by more than FailMaxPlus, unless NoFailMax, the row is dropped.
        if (d > check.To && plus > 0f && !check.NoFailMax && d > max)
        {
            dropped.Add(check.Move);
            repick = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Hooks this class's routing into TPOut and DPMove after clearing the route state.
    /// </summary>
    private static void WireTP(Kit k)
    {
        ResetTP();
        TPOut.RouteAt = RouteAt;
        TPOut.LandingSpot = LandingSpot;
        TPOut.AfterIn = AfterIn;
        DPMove.TopRoute = DPTopRoute;
    }

    /// <summary>One way of doing a list row: its distance band from Hornet and its conditions.</summary>
    private sealed class Form
    {
        public readonly string Name;
        public ConfigEntry<float> From, To;
        /// <summary>
        /// Matches any distance; band tests pass and no evade, step or hop is tried for it.
        /// </summary>
        public bool Plain;
        /// <summary>
        /// Offered only while she is grounded.
        /// </summary>
        public bool Floor = false;
        /// <summary>Picked only while the pick is high (Hornet high above the floor or on a wall).</summary>
        public bool High = false;
        /// <summary>A condition the way has that its band alone doesn't show.</summary>
        public Func<Kit, float, bool> Fits;
        /// <summary>
        /// When set, the distance from her x that decides the band, used in place of the distance
        /// to Hornet.
        /// </summary>
        public Func<Kit, float, float> Reach;
        /// <summary>
        /// Run when the form is chosen, to set the move's own way.
        /// </summary>
        public Action Set;
        public string[] Seams;
        /// <summary>
        /// Aerial come-in settings: sideways distance, height, and the range of distances from
        /// Hornet.
        /// </summary>
        public Func<float> InAcross;
        public Func<float> InUp;
        public Func<float> InFrom;
        public Func<float> InTo;
        /// <summary>
        /// Whether an aerial spot at this point suits the form.
        /// </summary>
        public Func<Kit, Vector2, bool> InFits;
        /// <summary>
        /// When set, the band's top read live instead of To.
        /// </summary>
        public Func<float> ToNow;
        /// <summary>
        /// When true she steps in only from outside the band.
        /// </summary>
        public Func<bool> StepOnlyOut;
        public bool NoEvade;
        /// <summary>
        /// From her x and Hornet's x, the spot a teleport hop aims at, or null for none.
        /// </summary>
        public Func<Kit, float, float, float?> HopSpot;
        /// <summary>
        /// "land" spots are placed on the floor; "air" spots use the In settings.
        /// </summary>
        public string InKind = "land";

        public Form(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The band's top, live when ToNow is set.
        /// </summary>
        public float Top => ToNow?.Invoke() ?? To.Value;

        public bool InBandFrom(Kit k, float x, float d)
        {
            return In(Reach != null ? Reach(k, x) : d);
        }

        /// <summary>
        /// Inclusive at both ends: a 6-17 band takes 6 and 17.
        /// </summary>
        public bool In(float d)
        {
            return Plain || (d >= From.Value && d <= Top);
        }

        /// <summary>
        /// The band as text for logs, such as "6-17 u".
        /// </summary>
        public string Band => Plain ? "anywhere" : string.Format("{0:0.#}-{1:0.#} u", From.Value, Top);
    }

    private sealed class PickRow
    {
        public readonly string Move;
        /// <summary>
        /// Only the default of InARow.
        /// </summary>
        public readonly int Run;
        public ConfigEntry<float> Weight;
        public ConfigEntry<int> InARow;
        public ConfigEntry<int> OwedAfter;
        /// <summary>
        /// Distance from Hornet a hop out aims for, on rows that hop instead of stepping.
        /// </summary>
        public ConfigEntry<float> HopTo;
        public bool NoFailMax;
        public readonly List<Form> Forms = new List<Form>();
        public string[] Seams = Array.Empty<string>();
        /// <summary>
        /// Row-wide bars on evading and stepping, read each time.
        /// </summary>
        public Func<bool> NoEvade = () => false;
        public Func<bool> NoStep = () => false;

        public PickRow(string move, int run)
        {
            Move = move;
            Run = run;
        }
    }

    private sealed class Placing
    {
        /// <summary>
        /// What Remeasure checks: the row, the form placed for, the move queued, and the way used.
        /// </summary>
        public PickRow Row;
        public Form Form;
        public Move Move;
        public string Via = "";
    }

    private sealed class AfterInCheck
    {
        /// <summary>
        /// The joined band of the forms she came in for, with the move, to compare once she lands.
        /// </summary>
        public float From;
        public float To;
        public bool Plain;
        public bool NoFailMax;
        public PickRow Row;
        public Form Floor;
        public int PrevStreak;
        public string Move = "";
        public string Band = "";
        public string PrevLast = "";
    }

    private sealed class InWay
    {
        /// <summary>
        /// A planned way into a floor band, replayed by PickGo on the re-pick.
        /// </summary>
        public PickRow Row;
        public Form Form;
        public Move Way;
        public string How = "";
    }
}
