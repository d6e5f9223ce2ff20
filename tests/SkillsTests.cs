/*
 * Runs the host with one setting per test and matches its log. With IdleOnly, a Thread Storm
 * beside her is answered 0.15 to 0.17 s after it starts, by Skill Leave then Tele Run. With the
 * Kneel ending, her talk follows Death Kneel, and the won run ends in Bellhart.
 */
using Xunit;

namespace Vespa.Tests;

/// <summary>The host run with a player's settings: her answer to a skill, and the Kneel ending.</summary>
public class SkillsTests
{
    [Fact]
    public void A_skill_used_while_she_rests_is_answered_after_the_read()
    {
        var log = HostRun.With("5. Sandbox/IdleOnly=true");
        Assert.Contains("host: the player uses Thread Storm beside her", log);
        Assert.Matches(@"skill reactions: Thread Storm answered 0\.1[5-7] s after it started: Skill Leave to \d+\.\d\d", log);
        Assert.Contains("host: her Control machine: Tele Run", log);
    }

    [Fact]
    public void The_kneel_ending_takes_her_talk_and_leads_out()
    {
        var log = HostRun.With("7. Ending/Ending=Kneel");
        Assert.Matches(@"Death Kneel\r?\nhost: the player talks to her at Vespa Talk\r?\nhost: she says: So\.\.\. the student strikes true at last\.(.|\n)*her Control machine: Death Fade(.|\n)*the fight is won(.|\n)*host: ends in Bellhart", log);
    }
}
