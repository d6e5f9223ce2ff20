/*
 * One piece of her fight that the brain visits in a fixed order: Bind makes its settings, Prepare
 * readies it on the built rig before any piece builds, and Build adds its states. Moves, the
 * conductor, stagger, practice, death and the specials all share this shape.
 */
using BepInEx.Configuration;

namespace Vespa.Boss;

/// <summary>
/// A piece of the fight, as the brain sees it: bound once, then prepared and built on each rig.
/// </summary>
internal interface IPart<in T>
{
    /// <summary>Makes the piece's settings.</summary>
    void Bind(ConfigFile config);

    /// <summary>Readies the piece on the rig; every piece prepares before any builds.</summary>
    void Prepare(T rig);

    /// <summary>Adds the piece's states to the rig's machine.</summary>
    void Build(T rig);
}

/// <summary>
/// Base for the pieces: each step does nothing until a piece overrides it.
/// </summary>
internal abstract class Part<T> : IPart<T>
{
    /// <summary>The piece's name; its states and log lines go under it.</summary>
    public virtual string Name => GetType().Name;

    public virtual void Bind(ConfigFile config)
    {
    }

    public virtual void Prepare(T rig)
    {
    }

    public virtual void Build(T rig)
    {
    }
}
