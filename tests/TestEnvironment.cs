using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DCSCockpitLauncher.Services;

// The services keep their folders in static fields under one HOME: run the tests one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DCSCockpitLauncher.Tests;

/// <summary>
/// Points HOME (and so AppData, Documents and Saved Games) at a temporary folder before any
/// service is touched, and finds the repository's stand-ins.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// Each run gets its own folder, so leftovers from an earlier run cannot affect it.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "gonogo-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walk up from the build output until the solution file; past the root, Parent is null
            // and this throws.
            while (!File.Exists(Path.Combine(dir.FullName, "GoNoGo.slnx")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("GoNoGo.slnx not found above the test folder.");
            return dir.FullName;
        }
    }

    /// <summary>
    /// This runs before any test code, so the services' static fields capture the folders under
    /// Home.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialise()
    {
        // GetFolderPath answers "" for a folder that does not exist yet: make AppData, LocalAppData and Documents.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Home);
        // Set XDG variables would send config and data folders outside Home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        LogService.Initialise(Path.Combine(Home, "Logs"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Cleanup is best effort; a file still held open must not fail the run.
            try { Directory.Delete(Home, true); } catch { }
        };
    }

    public static string NewFolder(string name)
    {
        // The random suffix lets several tests use the same name ("DCS") without sharing a folder.
        var path = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>A stand-in process whose output lines are collected as they come.</summary>
internal sealed class StubProcess : IDisposable
{
    private readonly Process _process;
    public ConcurrentQueue<string> Lines { get; } = new();

    public StubProcess(string fileName, params string[] args)
    {
        var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        _process = Process.Start(info)!;
        // The handler is attached before BeginOutputReadLine so no line is missed. A null Data
        // marks the end of output.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
    }

    public string WaitForLine(Func<string, bool> match, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            // The whole queue is searched, so a line printed before the call also matches.
            var line = Lines.FirstOrDefault(match);
            if (line != null) return line;
            Thread.Sleep(20);
        }
        throw new TimeoutException("The stand-in printed no matching line.");
    }

    public void Dispose()
    {
        // Kill throws if the process has already exited, which is fine here.
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }
}
