/*
 * Makes a sequence move that is on by default, runs under its label plus " Seq" and binds its
 * stage setting.
 */
using BepInEx.Configuration;

namespace Vespa.Boss.Moves;

/// A move played from a written sequence: its run named after its label, on by default.
internal abstract class ScriptMove : SequenceLab
{
  protected override string RunName => Label + " Seq";
  protected override bool DefaultOn => true;
  protected override void BindMore(ConfigFile c) => BindStage(c);
}
