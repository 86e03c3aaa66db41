using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Gives each test a fresh data folder and an empty player.
public abstract class TestHost : IDisposable
{
    protected readonly string DataPath;

    protected TestHost()
    {
        DataPath = Path.Combine(Path.GetTempPath(), "selderex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataPath);
        Player.Reset();
        Environment.SetEnvironmentVariable("SELDEREX_DATA_PATH", DataPath);
    }

    public void Dispose()
    {
        Player.Reset();
        try { Directory.Delete(DataPath, true); } catch (IOException) { }
    }

    /// <summary>Frames with a little real time each, so ports and sockets move, until the condition holds
    /// (false after maxSeconds of simulated time or realSeconds of real time).</summary>
    protected static bool Until(Func<bool> condition, float maxSeconds, double realSeconds)
    {
        Stopwatch real = Stopwatch.StartNew();
        double end = Time.time + maxSeconds;
        while (!condition())
        {
            if (Time.time >= end || real.Elapsed.TotalSeconds > realSeconds)
            {
                return false;
            }

            Player.Frame();
            Thread.Sleep(1);
        }

        return true;
    }

    /// <summary>Runs the action and returns everything it printed, app logs included.</summary>
    protected static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString();
    }
}
