using Xunit;

namespace Vespa.Tests;

/// <summary>The host run with her dash on repeat, where Hornet's tools meet her lance and lie in her dash's path.</summary>
public sealed class DashRun
{
    public readonly string Log = HostRun.With("0. Practice/Spam=Dash");
}

public class ToolsTests : IClassFixture<DashRun>
{
    readonly string log;
    public ToolsTests(DashRun run) => log = run.Log;

    [Fact]
    public void A_pin_thrown_at_her_lit_blade_breaks_on_it_with_the_game_s_clash_and_does_her_no_damage() =>
        Assert.Matches(@"host: her Hit Lance broke the pin: its object off, the game's clash shown at \(.+\), the tink shake 1; her health (\d+) \(was \1\)", log);

    [Fact]
    public void Tacks_in_her_dash_s_path_are_swept_held_harmless_and_given_back_their_damage_once_gone()
    {
        Assert.Contains("host: her dash swept the tacks: their Control machines Tornado Blast Away, Tornado Blast Away, Tornado Blast Away; their damage 0, 0, 0", log);
        Assert.Contains("host: the tacks are gone; their damage given back: 7, 7, 7", log);
    }
}
