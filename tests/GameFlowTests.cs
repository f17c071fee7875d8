/*
 * Checks the game's start and frame loop through the GameTest harness. It covers making or loading
 * slot zero's save and going to the scene it names, and scene-start setup of camera, fade,
 * inventory and function zero. It also covers cutscene bars, menu pause, saving once no script
 * runs, encrypted and damaged saves, exits that carry the player to a named spot in another scene,
 * and the sticky-keys shortcut. Scenes come from Host.RegisterScene and load through the
 * SceneManager stub. There a load requested in one frame is listed at once but built only at the
 * start of the next frame, which several tests count frames around.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Op = ScriptData.Opcode;

public class GameFlowTests : GameTest
{
    const string garden = "Assets/Scenes/Garden.unity";

    [Fact]
    public void StartMakesANewSaveAndWakesTheFirstRoomOnceMasterIsLoaded()
    {
        script.Emit(Op.Return);
        Play(frames: 0);
        Assert.False(SaveGame.Exists(0));
        // After one frame two scenes are listed but the room's content is not built yet. One more
        // frame loads it and makes it active. Only the frame after that writes the save naming it.
        Frames(1);
        Assert.Null(GameObject.Find("DevSpawn"));
        Assert.Equal(2, SceneManager.sceneCount);
        Frames(1);
        Assert.NotNull(GameObject.Find("DevSpawn"));
        Assert.True(SceneManager.GetSceneByName("Master").isLoaded);
        Assert.Equal(Example.roomPath, SceneManager.GetActiveScene().path);
        Frames(1);
        Assert.Equal(Example.roomPath, SaveGame.Load(0).scenePath);
        Assert.Empty(errors);
    }

    [Fact]
    public void StartLoadsSlotZeroAndGoesToTheSceneItNames()
    {
        // A save in slot zero naming the garden makes Start go there instead of the default room.
        var save = SaveGame.New(0);
        save.scenePath = garden;
        save.Save();
        script.Emit(Op.Return);
        Play(path: garden);
        Assert.Equal("Garden", SceneManager.GetActiveScene().name);
        Assert.False(SaveGame.current.damaged);
    }

    [Fact]
    public void SceneStartSetsUpTheCameraFadesInFillsTheInventoryAndRunsFunctionZero()
    {
        ushort opened = Var("opened");
        script.Emit(Op.SetVar, opened);
        script.Emit(Op.Return);
        Play(() => new GameObject("Room Camera").AddComponent<Camera>());
        Assert.False(GameObject.Find("Room Camera").GetComponent<Camera>().enabled);
        Assert.Same(Game.camera, GameObject.Find("Game Camera").GetComponent<GameCamera>());
        Assert.NotNull(Game.camera.GetComponent<AudioListener>());
        // The fade overlay starts fully transparent. The empty inventory is filled with 3 hearts,
        // function zero sets "opened" to 1, and health follows the heart count.
        Assert.Equal(0, UIWrangler.ui.fadeToBlack.canvasRenderer.GetAlpha());
        Assert.Equal(3, SaveGame.current.inventory["Heart"].count);
        Assert.Equal(1, Saved("opened"));
        Assert.Equal(3, Player.health);
    }

    [Fact]
    public void SceneStartDropsSceneLocalItemsAndFillsOnlyAnEmptyInventory()
    {
        Example.coin.GetComponent<Item>().sceneLocal = true;
        var save = SaveGame.New(0);
        save.scenePath = Example.roomPath;
        // The scene-local coins are dropped on scene start. The heart count of 1 with capacity 3
        // is kept, not refilled, because the inventory was not empty.
        save.inventory["Coin"] = new Inventory { count = 4 };
        save.inventory["Heart"] = new Inventory { count = 1, capacity = 3 };
        save.Save();
        script.Emit(Op.Return);
        Play();
        Assert.False(SaveGame.current.inventory.ContainsKey("Coin"));
        Assert.Equal(1, SaveGame.current.inventory["Heart"].count);
    }

    [Fact]
    public void FrameLoopShowsBarsInCutscenesPausesOnMenuAndSavesOnceNoScriptRuns()
    {
        script.Emit(Op.Waits, player, 0.5f);
        script.Emit(Op.Return);
        Play();
        // A running Waits makes a cutscene: bars shown, HUD hidden and no save. Once the
        // half-second wait ends within 40 frames, these flip and the save is written. Each Menu
        // press takes effect a frame later, toggling the menu and a time scale of 0 or 1.
        Assert.True(UIWrangler.ui.cinematicBars.shown);
        Assert.False(UIWrangler.ui.hud.shown);
        Assert.False(SaveGame.Exists(0));
        Frames(40);
        Assert.False(UIWrangler.ui.cinematicBars.shown);
        Assert.True(UIWrangler.ui.hud.shown);
        Assert.True(SaveGame.Exists(0));
        Press("Menu");
        Frames(1);
        Assert.True(UIWrangler.ui.inGameMenu.shown);
        Assert.Equal(0, Time.timeScale);
        Press("Menu");
        Frames(1);
        Assert.False(UIWrangler.ui.inGameMenu.shown);
        Assert.Equal(1, Time.timeScale);
    }

    [Fact]
    public void TheGameSavesAnEncryptedFileThatTheNextStartLoads()
    {
        ushort met = Var("met"), coin = ItemNamed("Coin");
        script.Emit(Op.Receives, player, 2f, coin);
        script.Emit(Op.DefSaved, met);
        script.Emit(Op.SetVar, met);
        script.Emit(Op.Return);
        Play();
        // The saved variable name must not appear as plain text in the slot file.
        Assert.DoesNotContain("met", File.ReadAllText(Path.Combine(saveDir, "slot0.save")));
        Restart();
        Assert.Equal(1, Saved("met"));
        Assert.Equal(4, Coins(Player)); // two saved, two more from function 0 again
    }

    [Fact]
    public void ADamagedSaveOrOneOfAnotherVersionLoadsMarkedDamaged()
    {
        // Both a file of 40 zero bytes and a well-formed save with version set to 2 must load with
        // damaged set.
        File.WriteAllBytes(Path.Combine(saveDir, "slot0.save"), new byte[40]);
        Assert.True(SaveGame.Load(0).damaged);
        var save = SaveGame.New(0);
        save.version = 2;
        save.Save();
        Assert.True(SaveGame.Load(0).damaged);
    }

    [Fact]
    public void ThePlayerEnteringAnExitRaisesExitsSavesAndArrivesAtTheDoorOfTheNextScene()
    {
        ushort left = Var("left");
        script.Emit(Op.Return);
        ushort exits = script.Function("exits");
        script.Emit(Op.SetVar, left);
        script.Emit(Op.Return);
        // The Exits condition runs "exits" when the player leaves through an exit. After 45 frames
        // of walking right into the portal at x = 2, "left" is saved and the fade is fully black.
        // Forty frames later the garden is active, the save's checkpoint is "Gate", and the player
        // stands at the gate's position (5, 0, 5).
        script.Condition(Op.Exits, player, 0, exits);
        Host.RegisterScene(garden, () =>
        {
            Example.AddGame(script.data);
            Example.Floor();
            Example.Place(new GameObject("Gate"), new Vector3(5, 0, 5));
        });
        Play(() => Example.Portal("Exit", new Vector3(2, 0, 0), -90, garden, "Gate"));
        Walk("Horizontal", 1, 45);
        Assert.Equal(1, Saved("left"));
        Assert.Equal(1, UIWrangler.ui.fadeToBlack.canvasRenderer.GetAlpha());
        Frames(40);
        Assert.Equal("Garden", SceneManager.GetActiveScene().name);
        Assert.Equal("Gate", SaveGame.Load(0).checkPoint);
        Assert.Equal(new Vector3(5, 0, 5), Player.transform.position);
    }

    [Fact]
    public void AnExitIgnoresAPlayerThatAScriptWalksThroughIt()
    {
        ushort spot = Named("Spot");
        // A script walk to x = 4 crosses the portal at x = 2. The fade staying at 0 shows the exit
        // did not fire.
        script.Emit(Op.WalksTo, player, spot);
        script.Emit(Op.Return);
        Play(() =>
        {
            Example.Place(new GameObject("Spot"), new Vector3(4, 0, 0));
            Example.Portal("Exit", new Vector3(2, 0, 0), -90, garden, "Gate");
        });
        Frames(180);
        Assert.True(Player.transform.position.x > 3);
        Assert.Equal(0, UIWrangler.ui.fadeToBlack.canvasRenderer.GetAlpha());
    }

    [Fact]
    public void CinematicBarsSlideInDuringACutsceneAndOutAfter()
    {
        script.Emit(Op.Waits, player, 2f);
        script.Emit(Op.Return);
        Play(frames: 2);
        // The first child of the bars is the top bar, whose lower anchor slides from 1 down to
        // 0.85 and back. After 30 frames it is partway, between 0.86 and 0.99. It then settles at
        // 0.85 to three decimals and returns to 1 after the two-second wait.
        var top = (RectTransform)UIWrangler.ui.cinematicBars.transform.GetChild(0);
        Frames(30);
        Assert.InRange(top.anchorMin.y, 0.86f, 0.99f);
        Frames(60);
        Assert.Equal(0.85f, top.anchorMin.y, 3);
        Frames(120);
        Assert.Equal(1, top.anchorMin.y);
    }

    [DllImport("user32.dll")]
    static extern bool SystemParametersInfo(uint action, uint size, uint[] keys, uint update);

    /// <summary>
    /// On Windows the call reads the sticky-keys settings into keys, whose first entry holds the
    /// structure's size in bytes and whose second receives the flags. Elsewhere no call is made and
    /// 0 is returned.
    /// </summary>
    static uint StickyKeysFlags()
    {
        var keys = new uint[] { 8, 0 };
        if (OperatingSystem.IsWindows())
            SystemParametersInfo(0x3A, 8, keys, 0);
        return keys[1];
    }

    [Fact]
    public void TheStickyKeysShortcutIsOffWhileTheGameRunsAndBackOnQuit()
    {
        uint before = StickyKeysFlags();
        script.Emit(Op.Return);
        Play();
        // Only Windows has the shortcut; elsewhere the game runs and quits without touching it.
        uint expected = (before & 1) == 0 ? before & ~0xCu : before;
        Assert.Equal(expected, StickyKeysFlags());
        Application.Quit();
        Assert.Equal(before, StickyKeysFlags());
        Assert.Empty(errors);
    }
}
