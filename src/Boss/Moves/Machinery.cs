/*
 * The moves' shared machinery, brought in with `using static` by the files that drive her body
 * and her hits. It holds nothing of its own yet: those files reach the kit and the game directly.
 */
namespace Vespa.Boss.Moves;

/// <summary>
/// Shared helpers for the moves, imported with <c>using static</c>.
/// </summary>
internal static class Machinery
{
}
