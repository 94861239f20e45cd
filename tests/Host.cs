// Test helpers: the example (the host) started as a user starts it, in a private copy of its game
// folder; and the game started once inside the test process for the rule tests.
using System;
using System.Diagnostics;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

public static class Example
{
    static readonly string[] Files =
    {
        "Example.dll", "Example.runtimeconfig.json", "Example.deps.json", "ChaosCarnival.dll", "Stubs.dll",
        "0Harmony.dll", "JetBrains.Annotations.dll", "StbImageSharp.dll"
    };

    /// <summary>A fresh game folder whose config file holds the lines given.</summary>
    public static string Folder(string config = "")
    {
        string dir = Path.Combine(Path.GetTempPath(), "carnival-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        foreach (var f in Files) File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(dir, f));
        foreach (var sub in new[] { "sounds", "assets" })
            foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, sub), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        if (config != "") File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.chaoscarnival.repo.cfg"), config);
        return dir;
    }

    /// <summary>Starts the example with the arguments, types the commands and gives all it printed.</summary>
    public static string Run(string commands, string config = "", params string[] args)
    {
        string folder = Folder(config);
        try { return RunIn(folder, commands, args); }
        finally { Directory.Delete(folder, true); }
    }

    public static string RunIn(string folder, string commands, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        psi.ArgumentList.Add(Path.Combine(folder, "Example.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var stderr = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120000), "the example did not finish");
        return output + stderr.Result;
    }
}

[CollectionDefinition("in-process", DisableParallelization = true)]
public class InProcessCollection { }

/// <summary>The game with the plug-in, started once in the test process.</summary>
public static class InProcess
{
    static bool _started;

    public static void Start()
    {
        if (_started) return;
        _started = true;
        Capture(() =>
        {
            RunManager.Boot(0);
            Chainloader.Start(typeof(REPOLib.Plugin).Assembly, typeof(ChaosCarnival.Plugin).Assembly);
            RunManager.instance.StartRun();
        });
    }

    public static void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds * 30f); i++) Engine.Step(1f / 30f);
    }

    /// <summary>What the action printed (the log, chat and big messages).</summary>
    public static string Capture(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(previous); }
        return writer.ToString();
    }
}
