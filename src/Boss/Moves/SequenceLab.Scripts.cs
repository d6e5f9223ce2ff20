/*
 * Hands the dash and double-slash scripts, which SequenceLab keeps to itself for its strip, to
 * the moves that play them.
 */
namespace Vespa.Boss.Moves;

internal partial class SequenceLab : Move
{
    /// <summary>The dash's script as the strip reads it.</summary>
    protected static string DashSource => DashScript;

    /// <summary>The double slash's script as the strip reads it.</summary>
    protected static string DoubleSlashSource => DoubleSlashScript;
}
