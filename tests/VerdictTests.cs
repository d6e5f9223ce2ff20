using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Vespa.Tests;

public class VerdictTests
{
    /// <summary>Spammed, her ultimate holds Verdict Clip its clip's 72 frames on a catch, and its hits take Hornet's health.</summary>
    [Fact]
    public void QueensVerdictLastsItsClipAndItsHitsLand()
    {
        var held = Regex.Matches(HostRun.With("0. Practice/Spam=Queen's Verdict"), @"host: Verdict Clip held (\d+) frames; Hornet's health (\d+) then (\d+)");
        Assert.Contains(held, m => int.Parse(m.Groups[1].Value) >= 72 && int.Parse(m.Groups[3].Value) < int.Parse(m.Groups[2].Value));
    }
}
