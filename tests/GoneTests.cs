using Xunit;

namespace Vespa.Tests;

public class GoneTests
{
    /// <summary>The ordinary fight: the challenge opens it from gone; her first move's hop brings her in, so her brain counts its picks to her ultimate, and no move of hers stalls on the way.</summary>
    [Fact]
    public void Her_ultimate_is_sent_in_phase_3_once_her_hop_brought_her_in()
    {
        Assert.Contains("host: her List sends QUEENS VERDICT", HostRun.With());
    }

    /// <summary>Her ultimate open from phase 1, the phase she starts in: due with no phase to cross into.</summary>
    [Fact]
    public void Her_ultimate_from_phase_1_is_sent_with_no_phase_to_cross()
    {
        Assert.Contains("host: her List sends QUEENS VERDICT", HostRun.With("6. Phase marks/UltimateFrom=1"));
    }
}
