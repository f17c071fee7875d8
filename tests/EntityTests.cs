/*
 * Exercises entity behaviour by running whole scenes frame by frame through the GameTest harness:
 * inventory awards and payments, player input and use, ground contact and rolling, zones, pickups,
 * loot, disguises, doors, enemies, jumps, the outdoor camera, the animation rig and landing
 * squash. Each test first emits its script, mostly a bare Return so that function zero does
 * nothing, then calls Play with an optional builder that adds objects to the scene. It then
 * advances time with Frames, Walk, Press or Until and asserts on the state between steps. Until
 * takes a condition and a frame limit, so Assert.False(Until(...)) checks that something does not
 * happen within that limit.
 */
using UnityEngine;
using Xunit;
using Op = ScriptData.Opcode;

public class EntityTests : GameTest
{
    static Item Coin { get { return Game.game.inventoryDatabase.Find("Coin"); } }

    /// <summary>
    /// Passing false to SetParent leaves the new bone's local values as they start: zero position,
    /// identity rotation and unit scale relative to the parent. That keeps rig distances and angles
    /// measured from the bones easy to predict.
    /// </summary>
    static Transform Bone(Transform parent, string name)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        return bone;
    }

    [Fact]
    public void ThePlayersInventoryIsTheSavesAndTakesAwardsPaymentsAndHealth()
    {
        // Award returns how many were actually given and raises Game.saveRequested. Paying exactly
        // the 3 coins held removes the Coin entry outright rather than leaving a zero count.
        // Health set to 10 reads back as 3, so it is held to a ceiling. The one error that errors
        // must contain is left to the lookup of the unknown item "Nothing".
        script.Emit(Op.Return);
        Play();
        Assert.Same(SaveGame.current.inventory, Player.inventory);
        Game.saveRequested = false;
        Assert.Equal(3, Player.Award(Coin, 3));
        Assert.True(Game.saveRequested);
        Assert.True(Player.Pay(Coin, 3));
        Assert.False(Player.inventory.ContainsKey("Coin"));
        Player.health = 10;
        Assert.Equal(3, Player.health);
        Assert.Null(Game.game.inventoryDatabase.Find("Nothing"));
        Assert.Single(errors);
    }

    [Fact]
    public void AwardIsCutToTheFreeCapacityAndUnlimitedAtCapacityZeroAndPayNeedsEnough()
    {
        script.Emit(Op.Return);
        Play();
        var heart = Game.game.inventoryDatabase.Find("Heart");
        // Traced with a heart ceiling of 3: holding 1, an award of 5 is cut to the 2 free places,
        // and a further award of 1 gives 0. Coins have no limit, so all 1000 are given. Paying
        // 1001 coins or 4 hearts asks for more than is held and fails, and the final count of 1000
        // shows that a failed payment takes nothing.
        Player.health = 1;
        Assert.Equal(2, Player.Award(heart, 5));
        Assert.Equal(0, Player.Award(heart, 1));
        Assert.Equal(1000, Player.Award(Coin, 1000));
        Assert.False(Player.Pay(Coin, 1001));
        Assert.False(Player.Pay(Game.game.inventoryDatabase.Find("Heart"), 4));
        Assert.Equal(1000, Coins(Player));
    }

    [Fact]
    public void InputMovesThePlayerAlongTheCameraFire1UsesWhatIsInFrontAndTheSelectedItemIsCarried()
    {
        ushort neighbour = Named("Neighbour"), coin = ItemNamed("Coin");
        script.Emit(Op.Return);
        // Function "uses" gives the player one coin, and the Uses condition runs it when the
        // player uses the neighbour.
        ushort uses = script.Function("uses");
        script.Emit(Op.Receives, player, 1f, coin);
        script.Emit(Op.Return);
        script.Condition(Op.Uses, player, neighbour, uses);
        Play(() => Example.Character("Neighbour", new Vector3(0, 0, 3), 180));
        // A Vertical input of 1 for 60 frames moves the player along +z. It must end between 1.5
        // and 2.01 and within 0.1 of x = 0, short of the neighbour at z = 3.
        Walk("Vertical", 1, 60);
        Assert.InRange(Player.transform.position.z, 1.5f, 2.01f);
        Assert.InRange(Player.transform.position.x, -0.1f, 0.1f);
        // Fire1 uses what is in front, which runs "uses" and gives the one coin.
        Press("Fire1");
        Assert.Equal(1, Coins(Player));
        // Once the coin item can be carried one-handed and is selected, the next frame puts it in
        // the player's hand. Paying the only coin then empties the hand a frame later.
        Example.coin.GetComponent<Item>().carried = Item.CarryMode.OneHand;
        UIWrangler.selectedItem = Coin;
        Frames(1);
        Assert.Equal("Coin", Player.carrying.name);
        Assert.True(Player.Pay(Coin, 1));
        Frames(1);
        Assert.False(Player.carrying);
        Walk("Vertical", -1, 30);
        // Lifting the player two units off the ground must start a roll within two frames.
        Player.transform.position += Vector3.up * 2;
        Frames(2);
        Assert.True(Player.isRolling);
    }

    [Fact]
    public void AnEntityStandsOnTheGroundLooksAtThePlayerRollsAndDriftsBackHome()
    {
        script.Emit(Op.Return);
        Play(() => Walker("Walker", new Vector3(2, 0, 2)).lookAtPlayer = true);
        var walker = The("Walker");
        Frames(60);
        Assert.True(walker.onGround);
        // A dot product above 0.9 between the walker's forward and the direction from it to the
        // origin means it faces the origin within about 26 degrees.
        Assert.True(Vector3.Dot(walker.transform.forward, -walker.transform.position.normalized) > 0.9f);
        // A sideways push starts a roll. The roll must end within 180 frames, and the walker must
        // drift back to within 0.5 of its home at (2, 0, 2) within 240 frames.
        walker.Roll(Vector3.right * 4);
        Frames(5);
        Assert.True(walker.isRolling);
        Assert.True(Until(() => !walker.isRolling, 180));
        Assert.True(Until(() => Vector3.Distance(walker.transform.position, new Vector3(2, 0, 2)) < 0.5f, 240));
    }

    [Fact]
    public void ZonesNoticeAnEntityKeepItAsInterestAndOfferItForUse()
    {
        script.Emit(Op.Return);
        Play(() => Example.Character("Neighbour", new Vector3(0, 0, 5), 180));
        var neighbour = The("Neighbour");
        Assert.Null(neighbour.interest);
        // Walking 120 frames toward the neighbour at z = 5 brings the player into its zones. That
        // sets interest, makes it the use target and records the approach. Walking back 90 frames
        // clears both interest and the use target.
        Walk("Vertical", 1, 120);
        Assert.Same(Player, neighbour.interest);
        Assert.Same(neighbour, Player.FindUseTarget());
        Assert.Same(Player.GetComponent<PlayerControl>(), neighbour.playerApproached);
        Walk("Vertical", -1, 90);
        Assert.Null(neighbour.interest);
        Assert.Null(Player.FindUseTarget());
    }

    [Fact]
    public void APickupFliesToThePlayerGivesWhatFitsAndVanishesAfterItsLifetime()
    {
        Example.coin.GetComponent<Item>().defaultLimit = 2;
        script.Emit(Op.Return);
        Play();
        // Three coins are dropped at (0, 0, 3), but the item's limit of 2 caps what the player can
        // take. The pickup must rise above y = 1 within 30 frames while flying and leave the
        // player with 2 coins. Its renderer switches off within 600 frames while the object still
        // exists, and the object is destroyed within 150 frames after that.
        var pickup = Game.DropObject(Example.Place(new GameObject("Spot"), new Vector3(0, 0, 3)), Example.coin, 3);
        Frames(30);
        Assert.True(pickup.transform.position.y > 1);
        Assert.True(Until(() => Coins(Player) == 2, 60));
        Assert.True(Until(() => !pickup.GetComponent<Renderer>().enabled, 600));
        Assert.True(pickup);
        Assert.True(Until(() => !pickup, 150));
    }

    [Fact]
    public void UsingAnEntityThatDropsLootOnUseGivesItsCoinsOnce()
    {
        script.Emit(Op.Return);
        Play(() =>
        {
            var chest = Example.Character("Chest", new Vector3(0, 0, 1.2f), 180);
            // The chest sits 1.2 in front of the player, in reach of the first Fire1. Its 2 coins
            // arrive within 200 frames. A second use followed by 120 frames must leave the count
            // at 2, so the loot drops only once.
            chest.lootDropMode = Entity.LootDropMode.OnUse;
            chest.loot = 2;
        });
        Press("Fire1");
        Assert.True(Until(() => Coins(Player) == 2, 200));
        Press("Fire1");
        Frames(120);
        Assert.Equal(2, Coins(Player));
    }

    [Fact]
    public void WearingADisguiseSwapsThePlayerFiringTakesItOffAndUsingTheAccessoryWearsItAgain()
    {
        var hatted = Host.Prefab("Hatted Player", Example.BuildPlayer);
        var hat = Host.Prefab("Hat", go =>
        {
            go.AddComponent<Item>().carried = Item.CarryMode.OneHand;
            go.AddComponent<Disguise>().disguiseAs = hatted;
            go.AddComponent<Entity>();
        }).GetComponent<Item>();
        script.Emit(Op.Return);
        Play();
        // The hat is added to the database after Play so that item lookups during play can find
        // it.
        game.inventoryDatabase.items.Add(hat);
        var original = Player;
        original.Award(hat, 1);
        Frames(1);
        var worn = The("Hatted Player");
        // Awarding the hat swaps in a spawned "Hatted Player" carrying the hat and deactivates the
        // original player rather than destroying it. Fire2 reactivates the original, destroys the
        // disguise and drops the hat as a scene object named "Hat", leaving a count of 0.
        Assert.False(original.gameObject.activeSelf);
        Assert.Equal("Hat", worn.carrying.name);
        Press("Fire2");
        Assert.True(original.gameObject.activeSelf);
        Assert.False(worn);
        Assert.Equal(0, original.GetItemCount(hat));
        var dropped = GameObject.Find("Hat");
        original.transform.position += Vector3.back;
        Frames(2);
        // Using the dropped hat wears it again: the disguise returns, the saved inventory counts
        // one hat, and the dropped object is gone a frame later.
        Press("Fire1");
        Assert.True(The("Hatted Player").isDisguised);
        Assert.Equal(1, SaveGame.current.inventory["Hat"].count);
        Frames(1);
        Assert.False(dropped);
    }

    [Fact]
    public void ADoorOpensForAMovingEntitySlidesAlongItsRightAxisAndClosesItself()
    {
        script.Emit(Op.Return);
        Play(() => Example.Door("Door", new Vector3(0, 0, -1.5f)));
        var door = GameObject.Find("Door").GetComponent<Door>();
        // Walking 40 frames toward the door at z = -1.5 opens it. After the player steps away, the
        // door has slid exactly one unit along +x, its right axis under the default rotation. It
        // is back shut at its start 180 frames later.
        Walk("Vertical", -1, 40);
        Assert.True(door.open);
        Walk("Vertical", 1, 15);
        Frames(45);
        Assert.Equal(new Vector3(1, 0, -1.5f), door.transform.position);
        Frames(180);
        Assert.False(door.open);
        Assert.Equal(new Vector3(0, 0, -1.5f), door.transform.position);
    }

    [Fact]
    public void ALockedDoorStaysShutWithoutAKeyAndTakesOneToOpen()
    {
        script.Emit(Op.Return);
        Play(() =>
        {
            var locked = Example.Door("Door", new Vector3(0, 0, -1.5f));
            locked.locked = true;
            locked.key = Example.coin.GetComponent<Item>();
        });
        var door = GameObject.Find("Door").GetComponent<Door>();
        Walk("Vertical", -1, 60);
        Assert.False(door.open);
        // With no coins the door stays shut. With 2 coins the second approach opens it and spends
        // exactly one coin as the key, and the door is still open 300 frames later.
        Player.Award(Coin, 2);
        Walk("Vertical", -1, 60);
        Assert.True(door.open);
        Assert.Equal(1, Coins(Player));
        Frames(300);
        Assert.True(door.open);
    }

    [Fact]
    public void AnEnemyChasesThePlayerGivesUpOutsideItsHomeAndWalksBack()
    {
        script.Emit(Op.Return);
        // The enemy starts 2 units ahead and must move toward the player within 20 frames. After
        // the player is moved to z = -8, it must follow past z = -1.5, then give up and return to
        // within 0.5 of (0, 0, 2).
        Play(() => Walker("Enemy", new Vector3(0, 0, 2), 180).gameObject.AddComponent<Combat>().attackTag = "Player");
        var enemy = The("Enemy");
        Frames(20);
        Assert.True(enemy.transform.position.z < 1.9f);
        Player.transform.position = new Vector3(0, 0, -8);
        Assert.True(Until(() => enemy.transform.position.z < -1.5f, 300));
        Assert.True(Until(() => Vector3.Distance(enemy.transform.position, new Vector3(0, 0, 2)) < 0.5f, 400));
    }

    [Fact]
    public void JumpToArcsTheEntityToThePointAndEndsTheAction()
    {
        script.Emit(Op.Return);
        Play(() =>
        {
            var jump = Example.Character("Jumper", new Vector3(2, 0, 0), 0).gameObject.AddComponent<Jump>();
            jump.duration = 1;
            jump.enabled = false;
        });
        var jumper = The("Jumper");
        // The Jump component starts disabled, so only StartAction runs it. The jump goes from x =
        // 2 to x = 4 with a duration of 1. After 30 frames x must be near the midpoint 3 at a
        // height of about 1.2. The jump then finishes within 40 more frames and lands exactly on
        // the target.
        var action = jumper.StartAction<Jump>();
        action.JumpTo(new Vector3(4, 0, 0), Quaternion.identity);
        Frames(30);
        Assert.InRange(jumper.transform.position.y, 1.1f, 1.3f);
        Assert.InRange(jumper.transform.position.x, 2.9f, 3.1f);
        Assert.True(Until(() => action.finished, 40));
        Assert.Equal(new Vector3(4, 0, 0), jumper.transform.position);
    }

    [Fact]
    public void TheOutdoorCameraFollowsOnARingAndOrbitsWithCameraX()
    {
        script.Emit(Op.Return);
        Play(() =>
        {
            game.outdoors = true;
            GameObject.Find("DevSpawn").transform.position = new Vector3(0, 0, -3);
        });
        Walk("Vertical", 1, 60);
        Frames(60);
        // The offset is taken from a point 3.5 above the player. A horizontal length of 3.9 to 6.1
        // with a vertical part near 0 puts the camera on a ring at that height. Thirty frames of
        // Camera X input must turn the ring position by 40 to 60 degrees.
        var offset = Game.camera.transform.position - (Player.transform.position + Vector3.up * 3.5f);
        Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 3.9f, 6.1f);
        Assert.InRange(offset.y, -0.1f, 0.1f);
        Walk("Camera X", 1, 30);
        var turned = Game.camera.transform.position - (Player.transform.position + Vector3.up * 3.5f);
        Assert.InRange(Quaternion.Angle(Quaternion.identity, Quaternion.FromToRotation(new Vector3(offset.x, 0, offset.z), new Vector3(turned.x, 0, turned.z))), 40, 60);
    }

    [Fact]
    public void TheRigSwingsItsLimbsWhileWalkingAndTurnsOverInARoll()
    {
        ushort walker = Named("Walker"), spot = Named("Spot");
        script.Emit(Op.HeadsFor, walker, spot);
        script.Emit(Op.Return);
        Play(() =>
        {
            var body = Walker("Walker", new Vector3(-3, 0, 2), 90).transform;
            var root = Bone(body, "Root");
            var hips = Bone(root, "Hips");
            var chest = Bone(root, "Chest");
            Bone(hips, "Foot_L");
            Bone(hips, "Foot_R");
            Bone(chest, "Head");
            Bone(chest, "Hand_L");
            Bone(chest, "Hand_R");
            body.gameObject.AddComponent<CharacterAnimation>();
            Example.Place(new GameObject("Spot"), new Vector3(6, 0, 2));
        });
        var entity = The("Walker");
        Frames(60);
        // After 60 frames of heading for the spot, the left hand must swing 10 to 50 degrees from
        // rest. The roll must then turn the root bone past 90 degrees.
        Assert.InRange(Quaternion.Angle(Quaternion.identity, Utils.Find(entity.transform, "Hand_L").localRotation), 10, 50);
        entity.Roll(entity.transform.forward * 3);
        var rootBone = Utils.Find(entity.transform, "Root");
        Assert.True(Until(() => Quaternion.Angle(Quaternion.identity, rootBone.localRotation) > 90, 60));
        Assert.True(Until(() => !entity.isRolling, 240));
        // Rolling higher than swanDiveHeight dives: the rig pitches with the fall and doesn't spin.
        entity.transform.position += Vector3.up * 3;
        Frames(2);
        entity.Roll(entity.transform.forward * 3);
        var last = rootBone.localRotation;
        float fastest = 0;
        // The lambda records the largest per-frame angle change of the root bone into fastest and
        // moves last forward. Its >= 0 test always holds, so Until waits only for groundDist to
        // drop below 0.2. A peak of at most 30 degrees per frame means the rig pitched rather than
        // spun.
        Assert.True(Until(() => (fastest = Mathf.Max(fastest, Quaternion.Angle(last, last = rootBone.localRotation))) >= 0 && entity.groundDist < 0.2f, 120));
        Assert.InRange(fastest, 0, 30);
    }

    [Fact]
    public void ALandingSquashesTheModelAndItSpringsBack()
    {
        script.Emit(Op.Return);
        Transform model = null;
        Play(() =>
        {
            var entity = Walker("Bouncer", new Vector3(2, 3, 2));
            var bobs = entity.gameObject.AddComponent<Squishbobs>();
            bobs.model = model = Bone(entity.transform, "Model");
            bobs.walkSettings = new Squishbobs.Settings();
            bobs.rollSettings = new Squishbobs.Settings();
        }, frames: 1);
        // Height measures the world length of the model's unit up vector, which at rest is 1. The
        // landing must squash it below 0.9 within 120 frames and spring back to within 0.01 of 1
        // within 180 frames.
        float Height() { return (model.TransformPoint(Vector3.up) - model.position).magnitude; }
        Assert.True(Until(() => Height() < 0.9f, 120));
        // Measured from the capsule's middle, the landing squashes to about 0.6, not to the 0.3 floor.
        Assert.False(Until(() => Height() < 0.4f, 30));
        Assert.True(Until(() => Mathf.Abs(Height() - 1) < 0.01f, 180));
    }
}
