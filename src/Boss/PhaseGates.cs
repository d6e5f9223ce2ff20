/*
 * Her phase marks: each mark is a share of her full health, bound as a setting, at or under which
 * the next phase begins. Phase 1 runs from full health; phase n + 2 opens at mark n.
 */
using BepInEx.Configuration;

namespace Vespa.Boss;

/// <summary>
/// The health shares at which her phases open, one setting a mark.
/// </summary>
internal sealed class PhaseGates
{
    readonly ConfigEntry<float>[] marks;

    /// <summary>Binds "Phase 2", "Phase 3" … under the section, defaulting to the marks given.</summary>
    public PhaseGates(ConfigFile config, string section, float[] marks)
    {
        this.marks = new ConfigEntry<float>[marks.Length];
        for (int i = 0; i < marks.Length; i++)
        {
            this.marks[i] = config.Bind(section, $"Phase {i + 2}", marks[i], new ConfigDescription(
                $"Phase {i + 2} opens at or under this share of her health.", new AcceptableValueRange<float>(0f, 1f)));
        }
    }

    /// <summary>The health share phase opens at: 1 for phase 1 and below, 0 past the last mark.</summary>
    public float At(int phase)
    {
        if (phase <= 1) return 1f;
        int i = phase - 2;
        return i < marks.Length ? marks[i].Value : 0f;
    }

    /// <summary>
    /// The furthest phase past the current one that health hp of full has reached, else 0.
    /// </summary>
    public int Due(int phase, int hp, int full)
    {
        if (full <= 0) return 0;
        float share = (float)hp / full;
        int due = 0;
        for (int p = phase + 1; p <= marks.Length + 1; p++)
        {
            if (share <= At(p)) due = p;
        }
        return due;
    }
}
