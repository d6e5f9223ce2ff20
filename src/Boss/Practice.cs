/*
 * Practice settings: Spam repeats one move on every pick, and PhaseLock holds her in one phase
 * whatever her health. Bind runs after the phase gates exist, so the lock's description can say
 * where each phase opens.
 */
using System.Linq;
using BepInEx.Configuration;

namespace Vespa.Boss;

/// <summary>
/// Practice picks: one move on repeat, and her phase held.
/// </summary>
internal sealed class Practice : Part<Kit>
{
    readonly string section;
    readonly (string label, string evt)[] moves;
    ConfigEntry<string> spam;
    ConfigEntry<int> phaseLock;

    /// <summary>Her phase marks, given by the brain before Bind.</summary>
    public PhaseGates Gates;

    public Practice(string section, (string label, string evt)[] moves)
    {
        this.section = section;
        this.moves = moves;
    }

    public override string Name => "Practice";

    /// <summary>The label of the move on repeat, or "Off".</summary>
    public string Spamming => spam != null ? spam.Value : "Off";

    /// <summary>The phase she is held in, or 0 when health decides.</summary>
    public int PhaseLock => phaseLock != null ? phaseLock.Value : 0;

    public override void Bind(ConfigFile config)
    {
        spam = config.Bind(section, "Spam", "Off", new ConfigDescription("Play only this move, on every pick.",
            new AcceptableValueList<string>(new[] { "Off" }.Concat(moves.Select(m => m.label)).ToArray())));
        string opens = Gates != null ? $" (phase 2 opens at {Gates.At(2):0.##}, phase 3 at {Gates.At(3):0.##} of her health)" : "";
        phaseLock = config.Bind(section, "PhaseLock", 0, new ConfigDescription(
            $"Hold her in this phase; 0 lets her health decide{opens}.", new AcceptableValueRange<int>(0, 3)));
    }

    /// <summary>A locked phase applies from the start.</summary>
    public override void Build(Kit k)
    {
        if (PhaseLock > 0) k.Phase = PhaseLock;
    }

    /// <summary>The event of the move on repeat, or null when none is.</summary>
    public string Pick()
    {
        string on = Spamming;
        if (on == "Off") return null;
        foreach (var m in moves)
        {
            if (m.label == on) return m.evt;
        }
        return null;
    }
}
