/*
 * Tests for the script interpreter. Each test builds bytecode through the shared script helper and
 * marks jump targets with Jump and Land. It then calls Play to run the scene, and checks saved
 * variables, dialogue UI, item counts or scene objects. Emit calls must come before Play, and
 * Function starts a new function, so later Emits go into that function. The tests expect Saved to
 * read -1 for a variable the script has not yet set.
 */
using UnityEngine;
using Xunit;
using Op = ScriptData.Opcode;

public class ScriptTests : GameTest
{
    [Fact]
    public void VariablesBranchesJumpsAndFunctionsRunAsWritten()
    {
        // Expected trace: l is set, so Not makes it false and JFalse skips setting u. s and t are
        // set, then t and l are cleared. JFalse on the cleared l skips clearing s. The final
        // ClearVar s is jumped over or lies after Return, so s stays 1.
        ushort s = Var("s"), u = Var("u"), t = Var("t"), h = Var("h"), l = Var("l");
        ushort helper = script.Symbol("Function", "helper", ScriptData.StorageFlags.Local);
        script.Emit(Op.DefSaved, s);
        script.Emit(Op.DefSaved, u);
        script.Emit(Op.DefLocal, l);
        script.Emit(Op.DefFn, helper, (ushort)1);
        script.Emit(Op.SetVar, l);
        script.Emit(Op.PushVar, l);
        script.Emit(Op.Not);
        int notL = script.Jump(Op.JFalse);
        script.Emit(Op.SetVar, u);
        script.Land(notL);
        script.Emit(Op.SetVar, s);
        script.Emit(Op.SetVar, t);
        script.Emit(Op.ClearVar, t);
        script.Emit(Op.ClearVar, l);
        script.Emit(Op.PushVar, l);
        int cleared = script.Jump(Op.JFalse);
        script.Emit(Op.ClearVar, s);
        script.Land(cleared);
        script.Emit(Op.Starts, helper);
        int over = script.Jump(Op.Jump);
        script.Emit(Op.ClearVar, s);
        script.Land(over);
        script.Emit(Op.Return);
        // Code after Return must never execute; if it did, s would read 0.
        script.Emit(Op.ClearVar, s);
        script.Function("helper");
        script.Emit(Op.SetVar, h);
        script.Emit(Op.Return);
        Play();
        Assert.Equal(new float[] { 1, 0, 0, 1 }, new[] { Saved("s"), Saved("u"), Saved("t"), Saved("h") });
    }

    [Fact]
    public void ARunawayScriptTimesOutAndAnInvalidOpcodeIsReported()
    {
        // The jump target is byte 3, so execution never reaches Return and must hit the timeout.
        script.Emit(Op.Jump, (ushort)3);
        Play();
        Assert.Contains(errors, e => e.Contains("Script timeout."));
        // Overwriting the byte at the jump target with 200 makes the restarted run reach an opcode
        // the interpreter does not know.
        script.data.functions[0].bytes[3] = 200;
        Restart();
        Assert.Contains(errors, e => e.Contains("Invalid opcode '200'."));
    }

    [Fact]
    public void JFalseReadsASavedVariableLoadedFromTheSave()
    {
        // The save is written before Play, so met already holds 1 when the script starts and
        // JFalse falls through to set again.
        var save = SaveGame.New(0);
        save.scenePath = Example.roomPath;
        save.vars["met"] = 1;
        save.Save();
        ushort met = Var("met"), again = Var("again");
        script.Emit(Op.PushVar, met);
        int skip = script.Jump(Op.JFalse);
        script.Emit(Op.SetVar, again);
        script.Land(skip);
        script.Emit(Op.Return);
        Play();
        Assert.Equal(1, Saved("again"));
        Assert.Empty(errors);
    }

    [Fact]
    public void SaysTypesALineInTheBoxHoldsTheCutsceneUntilClosedAndCaptionsFade()
    {
        ushort neighbour = Named("Neighbour"), heard = Var("heard");
        // Flags 0 gives a line in the dialogue box that holds the script. The Caption flag gives a
        // world-space bubble instead.
        script.Emit(Op.Says, neighbour, script.String("Hello there"), (byte)0);
        script.Emit(Op.SetVar, heard);
        script.Emit(Op.Says, neighbour, script.String("Bye"), (byte)ScriptData.DlgFlags.Caption);
        script.Emit(Op.Return);
        Play(() => Example.Character("Neighbour", new Vector3(0, 0, 3), 180), frames: 2);
        var box = UIWrangler.ui.dialogueBox;
        // After 18 frames the box shows only part of the line, and the cutscene has paused time.
        Frames(18);
        Assert.Equal("Hel", box.textBox.text);
        Assert.Equal(0, Time.timeScale);
        // The first press completes the typing, and the second press closes the box.
        Press("Fire1");
        Assert.Equal("Hello there", box.textBox.text);
        Press("Fire1");
        // The script resumes on the frame after the box closes, so heard is still unset here.
        Assert.Equal(-1, Saved("heard"));
        Frames(1);
        Assert.False(box.gameObject.activeSelf);
        Assert.Equal(1, Saved("heard"));
        var bubble = UIWrangler.ui.worldText.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>();
        Assert.Equal("Bye", bubble.text);
        // The bubble stays fully opaque for at least 170 frames, is partly faded 20 frames later
        // and has been destroyed 20 frames after that.
        Frames(170);
        Assert.Equal(1, bubble.alpha);
        Frames(20);
        Assert.InRange(bubble.alpha, 0.1f, 0.9f);
        Frames(20);
        Assert.False(bubble);
    }

    [Fact]
    public void WalksToAndWaitsHoldTheScriptWhileHeadsForDoorsAndFocusDoNot()
    {
        ushort walker = Named("Walker"), spot = Named("Spot"), door = Named("Door");
        ushort arrived = Var("arrived"), waited = Var("waited"), headed = Var("headed");
        // WalksTo and Waits hold the script. Opens, StaysFocused and HeadsFor return at once, so
        // headed is set without waiting for the walk to the door.
        script.Emit(Op.WalksTo, walker, spot);
        script.Emit(Op.SetVar, arrived);
        script.Emit(Op.Waits, walker, 0.5f);
        script.Emit(Op.SetVar, waited);
        script.Emit(Op.Opens, door);
        script.Emit(Op.StaysFocused, walker);
        script.Emit(Op.HeadsFor, walker, door);
        script.Emit(Op.SetVar, headed);
        script.Emit(Op.Return);
        Play(() =>
        {
            Walker("Walker", new Vector3(-2, 0, 2));
            Example.Place(new GameObject("Spot"), new Vector3(2, 0, 2));
            Example.Door("Door", new Vector3(0, 0, -3));
        });
        Assert.True(Until(() => Saved("arrived") == 1, 300));
        Assert.InRange(Vector3.Distance(The("Walker").transform.position, new Vector3(2, 0, 2)), 0, 0.5f);
        // 25 frames are not yet enough for the 0.5 second wait, but 35 are.
        Frames(25);
        Assert.Equal(-1, Saved("waited"));
        Frames(10);
        Assert.Equal(1, Saved("headed"));
        Assert.True(GameObject.Find("Door").GetComponent<Door>().open);
        Assert.Contains(The("Walker").transform, Game.camera.targets);
    }

    [Fact]
    public void ReceivesHasAndDropsGiveThePlayerItems()
    {
        ushort neighbour = Named("Neighbour"), coin = ItemNamed("Coin"), rich = Var("rich");
        // The player gets 2 coins. Has then checks for 2 coins and leaves a true value for JFalse,
        // so rich is set.
        script.Emit(Op.Receives, player, 2f, coin);
        script.Emit(Op.PushVar, player);
        script.Emit(Op.Has, 2f, coin);
        int poor = script.Jump(Op.JFalse);
        script.Emit(Op.SetVar, rich);
        script.Land(poor);
        // Dropped coins land in the world rather than the player's inventory. The count reaches 5
        // only after pickup, and the Coin object is gone afterwards.
        script.Emit(Op.Drops, neighbour, 3f, coin);
        script.Emit(Op.Return);
        Play(() => Example.Character("Neighbour", new Vector3(0, 0, 2), 180));
        Assert.Equal(1, Saved("rich"));
        Assert.Equal(2, Coins(Player));
        Assert.True(Until(() => Coins(Player) == 5, 200));
        Assert.False(GameObject.Find("Coin"));
    }

    [Fact]
    public void StartsRunsAFunctionInTheBackgroundUntilStops()
    {
        ushort walker = Named("Walker"), coin = ItemNamed("Coin");
        ushort loop = script.Symbol("Function", "loop", ScriptData.StorageFlags.Local);
        // loop runs alongside the main script. Each pass gives one coin, waits 0.25 seconds and
        // jumps back to offset 0 of loop.
        script.Emit(Op.DefFn, loop, (ushort)1);
        script.Emit(Op.Starts, loop);
        script.Emit(Op.Waits, player, 1f);
        script.Emit(Op.Stops, loop);
        script.Emit(Op.Return);
        script.Function("loop");
        script.Emit(Op.Receives, player, 1f, coin);
        script.Emit(Op.Waits, walker, 0.25f);
        script.Emit(Op.Jump, (ushort)0);
        Play(() => Walker("Walker", new Vector3(3, 0, 3)));
        Frames(30);
        // Thirty frames allow only a couple of passes, so the count sits between 2 and 3.
        Assert.InRange(Coins(Player), 2, 3);
        Frames(60);
        // Stops has run by now, so the count must not grow in the next 60 frames.
        int stopped = Coins(Player);
        Frames(60);
        Assert.Equal(stopped, Coins(Player));
    }

    [Fact]
    public void SeeingAndUsingStartTheirConditionsAndBindPointsTheScriptAtAnotherObject()
    {
        ushort neighbour = Named("Neighbour"), coin = ItemNamed("Coin"), seen = Var("seen");
        // The main script returns at once; all behaviour here comes from the two conditions
        // registered below.
        script.Emit(Op.Return);
        ushort sees = script.Function("sees");
        script.Emit(Op.SetVar, seen);
        script.Emit(Op.Return);
        ushort uses = script.Function("uses");
        script.Emit(Op.Receives, player, 1f, coin);
        script.Emit(Op.Return);
        // A Sees condition binds to sees, so sees runs as soon as the Neighbour, placed 1.2 units
        // from the player, sees the player.
        script.Condition(Op.Sees, neighbour, player, sees);
        script.Condition(Op.Uses, player, neighbour, uses);
        Play(() => Example.Character("Neighbour", new Vector3(0, 0, 1.2f), 180));
        Assert.Equal(1, Saved("seen"));
        Press("Fire1");
        Assert.Equal(1, Coins(Player));
        var impostor = new GameObject("Impostor");
        // After binding, a use event aimed at the impostor triggers the Uses condition for the
        // Neighbour.
        Game.Bind(GameObject.Find("Neighbour"), impostor);
        Game.UseEvent(Player.gameObject, impostor);
        Assert.Equal(2, Coins(Player));
    }

    [Fact]
    public void AConditionRunsOnlyForItsOwnVerbSubjectAndObjectAndNotDuringACutscene()
    {
        ushort neighbour = Named("Neighbour"), used = Var("used");
        // The one-second wait keeps a cutscene running. The use event sent right after Play is
        // therefore ignored.
        script.Emit(Op.Waits, player, 1f);
        script.Emit(Op.Return);
        ushort uses = script.Function("uses");
        script.Emit(Op.SetVar, used);
        script.Emit(Op.Return);
        script.Condition(Op.Uses, player, neighbour, uses);
        Play(() => Example.Character("Neighbour", new Vector3(0, 0, 3), 180));
        GameObject me = Player.gameObject, it = GameObject.Find("Neighbour");
        Game.UseEvent(me, it);
        Frames(70);
        // Each of these events has the wrong subject, verb or a null object, so none of them may
        // set used.
        Game.UseEvent(it, me);
        Game.TootEvent(me, it);
        Game.UseEvent(me, null);
        Assert.Equal(-1, Saved("used"));
        // Only the matching player, Uses and Neighbour event after the cutscene runs the function.
        Game.UseEvent(me, it);
        Assert.Equal(1, Saved("used"));
    }
}
