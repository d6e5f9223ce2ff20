using System;
using System.Diagnostics;
using System.IO;

namespace Vespa.Tests;

/// <summary>The host example as a player starts it (`dotnet run --project host -- ...`), in its own process; its whole output.</summary>
static class HostRun
{
    public static string With(params string[] args)
    {
        var host = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../host/bin/Debug/net10.0/VespaHost.dll"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(host);
        foreach (var a in args) start.ArgumentList.Add(a);
        using var run = Process.Start(start);
        var err = run.StandardError.ReadToEndAsync();
        var log = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        return log + err.Result;
    }
}
