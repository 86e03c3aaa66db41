using System;
using System.Linq;
using UnityEngine;

// Builds the app's scene as the example does and drives it with the console's commands.
public abstract class SceneTest : TestHost
{
    protected GameObject Root;
    protected string Started;

    protected SceneTest()
    {
        Restart();
    }

    /// <summary>Unloads the scene and starts the app again on the same data folder; Started holds what it printed.</summary>
    protected void Restart()
    {
        Player.Reset();
        Started = Capture(() =>
        {
            Root = MobileAppScene.Build();
            Player.Frames(5);
        });
    }

    /// <summary>Runs one console command and returns everything printed meanwhile, app logs included.</summary>
    protected string Run(string command) => Capture(() => ConsoleHost.Execute(command));

    protected GameObject Find(string name) => Root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

    protected bool Shown(string name) => Find(name).activeInHierarchy;
}
