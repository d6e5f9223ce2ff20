/*
 * Loads recipes from a temporary folder and plays them by name, with a null result for an unknown
 * name. With live recipes switched on, Tick rereads a changed file, keeps the last good recipe
 * when the new text fails to parse, and reads a file added later.
 */
using System;
using System.IO;
using System.Threading;
using BossKit;
using BossKit.Core;
using UnityEngine;
using Xunit;

namespace Vespa.Tests;

public class RecipeTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "vespa-recipes-" + Guid.NewGuid().ToString("N"));
    string File_(string name) => Path.Combine(dir, Recipe.Folder, name + ".json");

    /// <summary>
    /// Live recipes are turned back off because the test turns them on, then the temp folder is
    /// deleted with its contents.
    /// </summary>
    public void Dispose() { Kit.LiveRecipes = () => false; if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void Live_recipes_reread_a_changed_file_and_a_broken_one_keeps_what_it_had()
    {
        Directory.CreateDirectory(Path.Combine(dir, Recipe.Folder));
        File.WriteAllText(File_("puff"), "{ \"life\": 1, \"parts\": [] }");
        Recipe.Load(dir);
        var at = new GameObject("at").transform;
        Assert.NotNull(Recipe.Play("puff", at, true));
        Assert.Null(Recipe.Play("crack", at, true));

        Kit.LiveRecipes = () => true;
        File.WriteAllText(File_("puff"), "{ \"life\": ");             // broken: the old recipe stays
        File.SetLastWriteTimeUtc(File_("puff"), DateTime.UtcNow.AddSeconds(5));
        Recipe.Tick();
        Assert.NotNull(Recipe.Play("puff", at, true));

        File.WriteAllText(File_("crack"), "{ \"life\": 1, \"parts\": [] }"); // new while live: read on a later look
        // The 600 ms wait comes before the next Tick, so the added file is looked at on a later
        // pass.
        Thread.Sleep(600);
        Recipe.Tick();
        Assert.NotNull(Recipe.Play("crack", at, true));
    }
}
