/*
 * Binds the settings to a temp config, saves it, and checks that the sections are written in
 * numbered order with their defaults and range notes. It then edits the file and binds a fresh
 * ConfigFile over it. This shows that in-range values are kept and out-of-range values are
 * clamped. An unlisted choice falls to the first listed one and an unreadable value keeps its
 * default. LogHitches drives Clock.On both when bound and when changed later.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace Vespa.Tests;

public class SettingsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "vespa-tests-" + Guid.NewGuid().ToString("N"));
    string File_ => Path.Combine(dir, "vespa.cfg");

    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void Bind_writes_every_section_with_defaults_and_reads_edits_back_as_BepInEx_does()
    {
        // The false argument stops ConfigFile saving on creation, and with SaveOnConfigSet off,
        // the defaults Bind sets reach the file only through the explicit Save.
        var config = new ConfigFile(File_, false) { SaveOnConfigSet = false };
        Settings.Bind(config);
        config.Save();

        string text = File.ReadAllText(File_);
        int general = text.IndexOf("[1. General]"), arena = text.IndexOf("[2. Arena]"),
            boss = text.IndexOf("[3. Boss]"), dev = text.IndexOf("[9. Development]");
        // Each section must be present, and each must come after the one before it.
        Assert.True(general >= 0 && general < arena && arena < boss && boss < dev);
        Assert.Contains("Enabled = true", text);
        Assert.Contains("PlaceAt = 0.7", text);
        Assert.Contains("Light = OpenFull", text);
        Assert.Contains("HurtBoxMode = PerDrawing", text);
        Assert.Contains("FilmLeadIn = 0", text);
        Assert.Contains("# Acceptable value range: From 0.3 to 0.9", text);

        text = text.Replace("PlaceAt = 0.7", "PlaceAt = 0.5")      // in range: kept
                   .Replace("StartDelay = 0.6", "StartDelay = 9")  // past the top: clamped to 5
                   .Replace("FarBlur = 1", "FarBlur = 0")          // under the bottom: clamped to 1
                   .Replace("Light = OpenFull", "Light = Opne")    // not listed: the first listed
                   .Replace("LogHitches = false", "LogHitches = true")
                   .Replace("Enabled = true", "Enabled = maybe");  // unreadable: the default stays
        File.WriteAllText(File_, text);

        Settings.Bind(new ConfigFile(File_, false));

        Assert.Equal(0.5f, Settings.PlaceAt.Value);
        Assert.Equal(5f, Settings.StartDelay.Value);
        Assert.Equal(1, Settings.FarBlur.Value);
        // Opne matches no listed choice, so the first listed one, Memory, is taken.
        Assert.Equal("Memory", Settings.Light.Value);
        Assert.True(Settings.Enabled.Value);
        // LogHitches read as true turns the clock on at bind, and setting it false afterwards
        // turns it off.
        Assert.True(BossKit.Core.Clock.On);
        Settings.LogHitches.Value = false;
        Assert.False(BossKit.Core.Clock.On);
    }
}
