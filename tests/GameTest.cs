using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from a reset stand-in engine and a fresh save folder, with the start's
/// prefabs and Master UI registered.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly List<string> errors = new List<string>();
    protected readonly string saveDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid());

    protected GameTest()
    {
        Host.Reset();
        Host.dataPath = saveDir;
        Application.logMessageReceived += (text, stack, type) =>
        {
            if (type != LogType.Log && type != LogType.Warning)
                errors.Add(text);
        };
        Example.RegisterPrefabs();
        Example.RegisterMaster();
    }

    public void Dispose()
    {
        Host.Reset();
        Directory.Delete(saveDir, true);
    }

    /// <summary>Registers the room, starts the game and runs until the room's Game has started.</summary>
    protected void Play(Action buildRoom, int frames = 3)
    {
        Host.RegisterScene(Example.roomPath, buildRoom);
        Host.Start();
        Host.RunFrames(frames);
    }

    protected static void Frames(int count) { Host.RunFrames(count); }

    protected static void Press(string button)
    {
        Host.Press(button);
        Host.RunFrames(1);
    }

    protected static GameObject Find(string name) { return GameObject.Find(name); }
}
