using System;
using System.IO;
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
}
