/*
 * The kit's timing switch. Settings mirrors the LogHitches development entry into On, so the
 * kit's timing and gap logging run only while that entry is on.
 */
namespace BossKit.Core;

/// <summary>
/// Static, so one flag serves the whole process.
/// </summary>
static partial class Clock
{
    /// <summary>
    /// Mirrors Settings.LogHitches: set from its loaded value, then again on each change.
    /// </summary>
    public static bool On;
}
