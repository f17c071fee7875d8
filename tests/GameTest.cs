using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using Op = ScriptData.Opcode;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from a reset stand-in engine and a fresh save folder, with the start's
/// prefabs and Master UI registered.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected const ScriptData.StorageFlags External = ScriptData.StorageFlags.External;
    protected readonly List<string> errors = new List<string>();
    protected readonly string saveDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid());
    protected readonly Example.ScriptWriter script = new Example.ScriptWriter();
    /// <summary>The player's symbol; function 0 begins by letting the player in.</summary>
    protected readonly ushort player;

    Action buildRoom;
    /// <summary>The room's Game, while the room is built and after.</summary>
    protected Game game;
    string roomPath;

    protected GameTest()
    {
        Reset();
        player = script.Symbol("GameObject", "Player", External | ScriptData.StorageFlags.Dynamic);
        script.Function("main");
        script.Emit(Op.Enters, player);
    }

    public void Dispose()
    {
        Host.Reset();
        Directory.Delete(saveDir, true);
    }

    /// <summary>Resets the engine, points the saves at the test's folder, collects the errors
    /// logged and registers the start's prefabs and Master UI.</summary>
    void Reset()
    {
        Host.Reset();
        Host.dataPath = saveDir;
        Directory.CreateDirectory(saveDir);
        Application.logMessageReceived += (text, stack, type) =>
        {
            if (type != LogType.Log && type != LogType.Warning)
                errors.Add(text);
        };
        Example.RegisterPrefabs();
        Example.RegisterMaster();
    }

    /// <summary>Starts the game in a room with the test's script, a floor and a DevSpawn at the
    /// origin, and runs until the room's Game has started.</summary>
    protected void Play(Action more = null, int frames = 3, string path = Example.roomPath)
    {
        roomPath = path;
        buildRoom = () =>
        {
            game = Example.AddGame(script.data);
            Example.Floor();
            new GameObject("DevSpawn");
            more?.Invoke();
        };
        Restart(frames, false);
    }

    /// <summary>Starts the game again on the same save, as a second run does.</summary>
    protected void Restart(int frames = 3, bool reset = true)
    {
        if (reset)
            Reset();
        Host.RegisterScene(roomPath, buildRoom);
        Host.Start();
        Host.RunFrames(frames);
    }

    protected ushort Named(string name) { return script.Symbol("GameObject", name, External); }
    protected ushort ItemNamed(string name) { return script.Symbol("Item", name, External); }
    protected ushort Var(string name) { return script.Symbol("Variable", name, ScriptData.StorageFlags.Local); }

    protected static float Saved(string name)
    {
        return SaveGame.current.vars.TryGetValue(name, out var value) ? value : -1;
    }

    /// <summary>An entity that walks and waits for the scripts.</summary>
    protected static Entity Walker(string name, Vector3 position, float yaw = 0)
    {
        var entity = Example.Character(name, position, yaw);
        entity.canMove = true;
        entity.gameObject.AddComponent<WalkToPoint>().enabled = false;
        entity.gameObject.AddComponent<WaitDuration>().enabled = false;
        return entity;
    }

    protected static Entity The(string name) { return GameObject.Find(name).GetComponent<Entity>(); }
    protected static Entity Player { get { return The("Player"); } }
    protected static int Coins(Entity entity) { return entity.GetItemCount(Game.game.inventoryDatabase.Find("Coin")); }

    protected static void Frames(int count) { Host.RunFrames(count); }

    /// <summary>Runs frames until the condition holds, at most max of them.</summary>
    protected static bool Until(Func<bool> condition, int max)
    {
        for (int i = 0; i < max && !condition(); ++i)
            Host.RunFrames(1);
        return condition();
    }

    protected static void Press(string button)
    {
        Host.Press(button);
        Host.RunFrames(1);
    }

    protected static void Walk(string axis, float value, int frames)
    {
        Host.SetAxis(axis, value);
        Host.RunFrames(frames);
        Host.SetAxis(axis, 0);
    }
}
