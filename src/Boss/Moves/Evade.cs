/*
 * Her backstep move. Build puts an "Evade Room" state ahead of the move's first state: with enough
 * room behind her it carries on into the slide, otherwise it jumps straight to the move's end. The
 * static members hand the same script text and room check to other moves, using the last bound
 * instance's Push and Brake, or 75 and 0.8 before any binding. Distance predicts how long the
 * slide will be from those same two numbers.
 */
using System.Globalization;
using BepInEx.Configuration;
using BossKit;
using BossKit.Core;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using static Vespa.Boss.Kit;
using static Vespa.Boss.Moves.Move;

namespace Vespa.Boss.Moves;

/// The neutral backstep: a pushed slide away from the hero, braked each step, cancelled where
/// the room behind her is too short.
internal sealed class Evade : ScriptMove
{
  private ConfigEntry<float> push, brake;
  private const string Cancel = "EVADE CANCEL";
  public override string Label => "Evade";
  public override string Event => "EVADE";
  public override string Kind => "stock (neutral)";
  public override float StageAt => 3f;
  protected override bool IsAttack => false;

  /// The slide's numbers as the source addresses them, for whatever borrows the backstep.
  private const string Sfx = "CD_memory_disappear";
  private static ConfigEntry<float> magic;

  /// <summary>
  /// Before BindMore has run there is no bound instance, so the defaults stand in.
  /// </summary>
  internal static string Piece => bound == null ? Script(75f, 0.8f)
    : Script(bound.push.Value, bound.brake.Value);

  /// The same start, the wind-up's own word: the swap's backstep ends where its antic
  /// ends, no stand, no settle.
  internal static string PieceNoStand => bound == null ? Script(75f, 0.8f, "", stand: false)
    : Script(bound.push.Value, bound.brake.Value, "", stand: false);

  internal static string HopWindUp => bound == null ? WindUp(75f, 0.8f)
    : WindUp(bound.push.Value, bound.brake.Value);
  /// <summary>
  /// With no bound instance the room check always passes.
  /// </summary>
  internal static bool RoomFor(Kit k) => bound == null || bound.HasRoom(k);
  internal static float Reach => bound == null ? 6f : bound.Distance;
  private static Evade bound;

  protected override void BindMore(ConfigFile c)
  {
    base.BindMore(c);
    // The last Evade to bind is the one the static accessors read.
    bound = this;
    push = F(c, "Push", 75f, "Her backstep's speed, set at once (u/s). The brake bites before the first step, so it shows as Push x Brake: 60 at 75 and 0.8. Team Cherry's 22-90.");
    brake = F(c, "Brake", 0.8f, "Taken off it each physics step: distance = 0.02 x Push x Brake / (1 - Brake), 6 u at 75 and 0.8. Lace's 6 u.");
    magic = F(c, "MagicVolume", 0.2f, "The volume of the evade's magical layer, CD_memory_disappear (the Clover phantom's fade-away), played with her step. 0: none.");
  }

  /// <summary>
  /// Speed is multiplied by Brake before each 0.02 s step, so the steps form a geometric series:
  /// 0.02 x 75 x 0.8 / 0.2 = 6 units. At a Brake of 0.95 or more the divisor stays at 0.05, so a
  /// Brake of 1 at 75 predicts 30 units.
  /// </summary>
  internal float Distance => 0.02f * push.Value * brake.Value
    / Mathf.Max(0.05f, 1f - brake.Value);

  /// What stands behind her now, on the side away from the hero.
  internal static float RoomBehind(Kit k) => k.HeroSide > 0f
    ? k.Self.transform.position.x - k.Left
    : k.Right - k.Self.transform.position.x;
  /// <summary>
  /// A half-unit margin over the slide, 6.5 units at defaults.
  /// </summary>
  internal float RoomNeeded => Distance + 0.5f;
  public bool HasRoom(Kit k) => RoomBehind(k) >= RoomNeeded;

  public override void Build(Kit k)
  {
    // Runs first so that First already points at the move's opening state before the check is put
    // ahead of it.
    base.Build(k);
    FsmState first = First, room = S(k, "Evade Room");
    Code(room, "the room behind her (Karmelita's ray): enough, her backstep; blocked, cancelled", () =>
    {
      if (HasRoom(k)) k.Fsm.SendEvent("FINISHED");
      else k.Fsm.SendEvent(Cancel);
    });
    room.AddTransition("FINISHED", first.Name);
    room.AddTransition(Cancel, k.MoveEnd.Name);
    // Entry now goes through the room check before the slide starts.
    First = room;
  }

  protected override string Source(Kit k) => Script(push.Value, brake.Value);

  /// The backstep for any tuning: the slide, then optionally the stand that brakes and
  /// parks the drive under the antic.
  public static string Script(float push, float brake, string then = "", bool stand = true)
  {
    // The slide's first line is held 5 frames, then two evade frames, then any caller text, then
    // optionally the stand.
    string start = SlideStart(push, brake, 5) + $"evade0001!keep:5 evade0002!keep:5 {then}";
    return stand ? start + $"antic0000!keep+brake=0.6,1:4 antic0000+push=0,0,0:2" : start;
  }

  /// The slide's first line at any tuning, held for the given frames: the push, the trail,
  /// the step sound, the CD_memory_disappear layer where MagicVolume is above 0, and her voice.
  private static string SlideStart(float push, float brake, int hold)
  {
    // Before BindMore the volume setting is unbound, so 0.2 is used.
    float vol = magic?.Value ?? 0.2f;
    CultureInfo I = CultureInfo.InvariantCulture;
    // Invariant culture keeps the decimal point a dot in the script whatever the player's locale.
    // A volume of 0 leaves the layer out entirely.
    string fade = vol > 0f ? $"+sfx={Sfx},1,{vol.ToString("0.###", I)}" : "";
    // Push is written negated, with Brake as its third value.
    return $"evade0000+push={(-push).ToString("0.##", I)},0,{brake.ToString("0.###", I)}+trail=15+sfx=lace_back_or_forward_step_1,1.2,0.8{fade}+voice=evade.backstep:{hold} ";
  }

  /// The hop's run-up at any tuning: the backstep's start into the swap's antic (the
  /// neutral's open, minus the settle under the stand: the antic carries straight on).
  private static string WindUp(float push, float brake) =>
    SlideStart(push, brake, 4) + "evade0001!keep:4 antic0002!keep:3 ";
  /// <summary>
  /// Adds this move to her neutral list by label.
  /// </summary>
  protected override void Prepared(Kit k) => k.Neutral.Add(Label);
}
