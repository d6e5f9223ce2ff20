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
}
