/*
 * Where the kit's lab meets the fight: a lab run that sweeps through the boss's moves sets
 * Sweeping while it runs, and the parts that stage a real fight stand aside until it is cleared.
 */
namespace BossKit.Lab;

static class LabBridge
{
    /// <summary>True while a lab sweep runs: no room stages a fight meanwhile.</summary>
    public static bool Sweeping { get; set; }
}
