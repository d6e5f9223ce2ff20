/*
 * Base for boss moves. Bind makes the Enabled entry, then the move's own keys through BindMore,
 * all under one section. A move's build adds states with S, fills them with Code, links them with
 * Then and closes with End, then sets First. Its enter code calls Begin to report the start.
 * Offered gates picking on the Enabled value.
 */
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using BossKit.Core;
using BossKit.Fight;
using BepInEx.Configuration;

namespace Vespa.Boss.Moves;

/// <summary>
/// One boss move: a FINISHED-linked run of states, with its own states, availability,
/// and config.
/// </summary>
internal abstract class Move : Part<Kit>
{
    public ConfigEntry<bool> On;

    /// <summary>The state the move starts in.</summary>
    public FsmState First;

    public override string Name => Label;

    /// <summary>The move's name, and the one its config section uses.</summary>
    public abstract string Label { get; }

    /// <summary>The event name the move goes by.</summary>
    public abstract string Event { get; }

    /// <summary>What the move is played from.</summary>
    public abstract string Kind { get; }

    /// <summary>Whether the move counts as an attack.</summary>
    public bool Attacks => IsAttack;

    /// <summary>Binds "Proto: {Label}" Enabled and calls <see cref="BindMore"/>.</summary>
    public override void Bind(ConfigFile config)
    {
        // The section is "Proto: " plus the label without apostrophes; for Ground Combo the entry
        // reads "Play the ground combo." Its default is DefaultOn.
        On = config.Bind(Section, "Enabled", DefaultOn,
            $"Play the {Label.ToLowerInvariant()}.");
        BindMore(config);
    }

    /// <summary>The menu section, and the prefix a move's own keys go under.</summary>
    protected string Section => $"Proto: {Label.Replace("'", "")}";

    /// <summary>Off by default for the moves that ship on hold.</summary>
    protected virtual bool DefaultOn => true;

    /// <summary>
    /// A float key under the move's section, with the label in front of its description.
    /// </summary>
    protected ConfigEntry<float> F(ConfigFile c, string key, float v, string what) => c.Bind(Section, key, v, $"{Label}: {what}");

    /// <summary>
    /// States are created under the move's label.
    /// </summary>
    protected FsmState S(Kit k, string name) => k.New(Label, name);

    /// <summary>FINISHED goes straight on to the next state.</summary>
    protected static void Then(FsmState from, FsmState to) => from.AddTransition("FINISHED", to.Name);


    /// <summary>
    /// One Do action carries the enter and optional exit callbacks.
    /// </summary>
    protected static void Code(FsmState s, string what, System.Action enter, System.Action exit = null) =>
        s.AddAction(new Do { What = what, Enter = enter, Exit = exit });

    /// <summary>FINISHED goes back to where the brain left off.</summary>
    protected static void End(Kit k, FsmState last) => last.AddTransition("FINISHED", k.MoveEnd.Name);


    public virtual void Wire(Kit k)
    {
    }

    protected virtual bool IsAttack => true;

    /// <summary>
    /// Reports the start in order to the kit, the attack flag, and the brain list; moves not in
    /// k.Neutral also call MoveBeganClearsTopThrow.
    /// </summary>
    protected void Begin(Kit k)
    {
        k.Began(Label);
        k.LastWasAttack = IsAttack;
        BrainList.Played(k, Label);
        BrainList.MoveBeganForTP(Label);
        if (!k.Neutral.Contains(Label))
        {
            BrainList.MoveBeganClearsTopThrow();
        }
    }

    /// <summary>
    /// The clip name is captured in a function; seconds is optional.
    /// </summary>
    protected static PlayClip Play(Kit k, string clip, System.Func<float> seconds = null, int from = 0) =>
        new PlayClip { K = k, Clip = () => clip, Seconds = seconds, From = from };

    /// <summary>A move's own settings, bound after Enabled.</summary>
    protected virtual void BindMore(ConfigFile config)
    {
    }

    public virtual bool StartsCrouched => false;

    /// <summary>The phase it opens in.</summary>
    public virtual float StageAt => 5;

    /// <summary>Whether it may be picked: by default, while it is enabled.</summary>
    public virtual bool Offered(Kit k) => On.Value;
}
