// The start: does the engine's part of starting the game and no more. It registers with the
// stand-in engine the scenes that Game loads (Master, the first room and the garden behind it,
// which the engine's editor would have made) and the Resources prefabs that the code loads by
// name, runs Game's startup and then frames, and turns typed lines into input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Op = ScriptData.Opcode;

public static class Example
{
    public const string roomPath = "Assets/Scenes/Tulip/Florin's House.unity";
    public const string gardenPath = "Assets/Scenes/Tulip/Garden.unity";

    public static GameObject player, coin, heart, speechBubble;

    /// <summary>Registers the prefabs, Master, the first room and the garden.</summary>
    public static void Register()
    {
        RegisterPrefabs();
        RegisterMaster();
        Host.RegisterScene(roomPath, BuildRoom);
        Host.RegisterScene(gardenPath, BuildGarden);
    }

    public static void RegisterPrefabs()
    {
        speechBubble = Host.Prefab("Speech Bubble", go => go.AddComponent<TextMeshProUGUI>());
        Host.Prefab("Indoor Camera", go =>
        {
            go.AddComponent<Camera>();
            go.AddComponent<GameCamera>().lockAngle = true;
        });
        Host.Prefab("Outdoor Camera", go =>
        {
            go.AddComponent<Camera>();
            go.AddComponent<GameCamera>();
        });
        heart = Host.Prefab("Heart", go =>
        {
            var item = go.AddComponent<Item>();
            item.label = "Heart";
            item.defaultLimit = 3;
            item.startFull = true;
            item.triggersSave = false;
        });
        coin = Host.Prefab("Coin", go =>
        {
            go.AddComponent<Item>().label = "Coin";
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>().radius = 0.25f;
            go.AddComponent<Renderer>();
            go.AddComponent<Pickup>();
        });
        player = Host.Prefab("Player", BuildPlayer);
    }

    /// <summary>The player: an entity that can move, controlled by input, holding the save's
    /// inventory, with templates for the scripts' walks and waits.</summary>
    public static void BuildPlayer(GameObject go)
    {
        go.tag = "Player";
        var entity = go.AddComponent<Entity>();
        entity.canMove = true;
        entity.speechPrefab = speechBubble;
        go.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);
        go.AddComponent<PlayerControl>().sharedInventory = true;
        go.AddComponent<WalkToPoint>().enabled = false;
        go.AddComponent<WaitDuration>().enabled = false;
    }

    public static void RegisterMaster()
    {
        Host.RegisterScene("Assets/Scenes/Master.unity", () =>
        {
            var ui = new GameObject("UI", typeof(RectTransform)).AddComponent<UIWrangler>();
            ui.gameObject.layer = LayerMask.NameToLayer("UI");

            var box = Child(ui.gameObject, "Dialogue Box");
            box.AddComponent<UIScreen>();
            ui.dialogueBox = box.AddComponent<DialogueBox>();
            ui.dialogueBox.textBox = Child(box, "Text").AddComponent<TextMeshProUGUI>();
            box.SetActive(false);

            ui.cinematicBars = Child(ui.gameObject, "Cinematic Bars").AddComponent<CinematicBars>();
            ui.hud = Child(ui.gameObject, "HUD").AddComponent<UIScreen>();
            ui.inGameMenu = Child(ui.gameObject, "Menu").AddComponent<UIScreen>();
            ui.inGameMenu.shown = false;
            ui.fadeToBlack = Child(ui.gameObject, "Fade").AddComponent<Image>();
            ui.worldText = (RectTransform)Child(ui.gameObject, "World Text").transform;
        });
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    public static InventoryDatabase Database()
    {
        var database = ScriptableObject.CreateInstance<InventoryDatabase>();
        database.items = new InventoryDatabase.ItemList { heart.GetComponent<Item>(), coin.GetComponent<Item>() };
        return database;
    }

    /// <summary>The room's Game, with the given script, or the room's own.</summary>
    public static Game AddGame(ScriptData script = null)
    {
        var game = new GameObject("Game").AddComponent<Game>();
        game.script = script ?? Script();
        game.inventoryDatabase = Database();
        game.indoorAngle = 90;
        return game;
    }

    /// <summary>A floor box on the Default layer, its top at y = 0.</summary>
    public static GameObject Floor()
    {
        var floor = new GameObject("Floor", typeof(BoxCollider));
        var box = floor.GetComponent<BoxCollider>();
        box.center = new Vector3(0, -0.5f, 0);
        box.size = new Vector3(40, 1, 40);
        return floor;
    }

    public static GameObject Place(GameObject go, Vector3 position, float yaw = 0)
    {
        go.transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
        return go;
    }

    /// <summary>An entity that can't move, standing where it is put.</summary>
    public static Entity Character(string name, Vector3 position, float yaw)
    {
        var go = Place(new GameObject(name), position, yaw);
        go.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);
        var entity = go.AddComponent<Entity>();
        entity.speechPrefab = speechBubble;
        return entity;
    }

    static void BuildRoom()
    {
        AddGame();
        Floor();
        Place(new GameObject("DevSpawn"), Vector3.zero);
        Character("Neighbour", new Vector3(0, 0, 3), 180);

        Door("Front Door", new Vector3(0, 0, -3));
        Portal("Garden Door", new Vector3(4, 0, 0), -90, gardenPath, "House Door");
    }

    /// <summary>The garden: outdoors, a floor and the way back into the house.</summary>
    static void BuildGarden()
    {
        var script = new ScriptWriter();
        ushort playerSym = script.Symbol("GameObject", "Player", ScriptData.StorageFlags.External | ScriptData.StorageFlags.Dynamic);
        script.Function("main");
        script.Emit(Op.Enters, playerSym);
        script.Emit(Op.Return);
        AddGame(script.data).outdoors = true;
        Floor();
        Portal("House Door", new Vector3(0, 0, 4), 180, roomPath, "Garden Door");
    }

    /// <summary>A door one unit wide that slides along its right axis.</summary>
    public static Door Door(string name, Vector3 position)
    {
        var door = Place(new GameObject(name, typeof(BoxCollider)), position);
        door.GetComponent<BoxCollider>().center = new Vector3(0, 1, 0);
        door.GetComponent<BoxCollider>().size = new Vector3(1, 2, 0.2f);
        return door.AddComponent<Door>();
    }

    /// <summary>An exit whose trigger spans six units across its forward axis.</summary>
    public static ExitPortal Portal(string name, Vector3 position, float yaw, string destination, string door)
    {
        var exit = Place(new GameObject(name, typeof(BoxCollider)), position, yaw);
        var trigger = exit.GetComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0, 1, 0);
        trigger.size = new Vector3(6, 2, 0.5f);
        var portal = exit.AddComponent<ExitPortal>();
        portal.destination = new SceneReference { ScenePath = destination };
        portal.door = door;
        return portal;
    }

    /// <summary>
    /// The room's script. Function 0 declares the symbols, lets the player in and has the
    /// neighbour greet the player once; using the neighbour runs function 1, a line and a coin.
    /// </summary>
    public static ScriptData Script()
    {
        var script = new ScriptWriter();
        ushort playerSym = script.Symbol("GameObject", "Player", ScriptData.StorageFlags.External | ScriptData.StorageFlags.Dynamic);
        ushort neighbour = script.Symbol("GameObject", "Neighbour", ScriptData.StorageFlags.External);
        ushort greeted = script.Symbol("Variable", "greeted", ScriptData.StorageFlags.Local);
        ushort coinSym = script.Symbol("Item", "Coin", ScriptData.StorageFlags.External);

        script.Function("main");
        script.Emit(Op.DefSaved, greeted);
        script.Emit(Op.Enters, playerSym);
        script.Emit(Op.PushVar, greeted);
        int skip = script.Jump(Op.JFalse);
        script.Emit(Op.Return);
        script.Land(skip);
        script.Emit(Op.Says, neighbour, script.String("Hello, neighbour! Come and see me."), (byte)0);
        script.Emit(Op.SetVar, greeted);
        script.Emit(Op.Return);

        ushort gift = script.Function("gift");
        script.Emit(Op.Says, neighbour, script.String("Here, take this coin."), (byte)0);
        script.Emit(Op.Drops, neighbour, 1f, coinSym);
        script.Emit(Op.Return);
        script.Condition(Op.Uses, playerSym, neighbour, gift);
        return script.data;
    }

    /// <summary>Writes ScriptData bytecode: ushort operands as 2 bytes, float as 16.16 fixed
    /// point, byte as itself, all little-endian.</summary>
    public class ScriptWriter
    {
        public ScriptData data = ScriptableObject.CreateInstance<ScriptData>();
        List<byte> bytes;

        public ScriptWriter()
        {
            Symbol("", "", ScriptData.StorageFlags.Local); // 0 stands for no object
        }

        public ushort Symbol(string type, string name, ScriptData.StorageFlags storage)
        {
            data.symbols.Add(new ScriptData.Symbol { type = type, name = name, storage = storage });
            return (ushort)(data.symbols.Count - 1);
        }

        public ushort String(string text)
        {
            data.strings.Add(text);
            return (ushort)(data.strings.Count - 1);
        }

        public ushort Function(string name)
        {
            var function = new ScriptData.Function { name = name };
            data.functions.Add(function);
            bytes = function.bytes;
            return (ushort)(data.functions.Count - 1);
        }

        public void Condition(Op verb, ushort subject, ushort obj, ushort function)
        {
            data.conditions.Add(new ScriptData.Condition { verb = verb, subject = subject, obj = obj, function = function });
        }

        public void Emit(Op opcode, params object[] operands)
        {
            bytes.Add((byte)opcode);
            foreach (var operand in operands)
            {
                if (operand is byte b)
                    bytes.Add(b);
                else if (operand is float f)
                    bytes.AddRange(BitConverter.GetBytes((int)(f * 65536)));
                else
                    bytes.AddRange(BitConverter.GetBytes(Convert.ToUInt16(operand)));
            }
        }

        /// <summary>Emits a jump whose target Land sets; returns where its target goes.</summary>
        public int Jump(Op opcode)
        {
            Emit(opcode, (ushort)0);
            return bytes.Count - 2;
        }

        public void Land(int jump)
        {
            bytes[jump] = (byte)bytes.Count;
            bytes[jump + 1] = (byte)(bytes.Count >> 8);
        }
    }

    static readonly string[] axes = { "Horizontal", "Vertical", "Camera X" };

    /// <summary>
    /// Lines on standard input: a button name (Fire1, Fire2, Menu) presses it for one frame; an
    /// axis name and a value holds the axis there; a number runs that many frames; look prints
    /// what the engine's scene view would show; quit quits.
    /// </summary>
    public static void Main(string[] args)
    {
        int option = Array.IndexOf(args, "--save-dir");
        Host.dataPath = option >= 0 && option + 1 < args.Length ? args[option + 1]
            : Environment.GetEnvironmentVariable("SAVE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".adventure-saves");
        Register();
        Host.Start();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            line = line.Trim();
            string axis = Array.Find(axes, a => line.StartsWith(a + " "));
            if (axis != null && float.TryParse(line.Substring(axis.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                Host.SetAxis(axis, value);
            else if (int.TryParse(line, out int frames))
                Host.RunFrames(frames);
            else if (line == "Fire1" || line == "Fire2" || line == "Menu")
            {
                Host.Press(line);
                Host.RunFrames(1);
            }
            else if (line == "look")
                Look();
            else if (line != "")
                Console.WriteLine("Type a button (Fire1, Fire2, Menu), an axis and a value (Vertical 1), a number of frames, look, or quit.");
        }
        Application.Quit();
    }

    /// <summary>Prints what is loaded: with no Master scene, no UI.</summary>
    static void Look()
    {
        foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            if (root.activeInHierarchy)
                Console.WriteLine("  " + root.name + " at " + root.transform.position);
        if (UIWrangler.ui && UIWrangler.ui.inGameMenu.shown)
            Console.WriteLine("  In-game menu shown: paused");
        if (UIWrangler.ui && UIWrangler.ui.dialogueBox.gameObject.activeSelf)
            Console.WriteLine("  Dialogue box: " + UIWrangler.ui.dialogueBox.textBox.text);
        foreach (var item in SaveGame.current.inventory)
            Console.WriteLine("  Inventory: " + item.Key + " " + item.Value.count);
    }
}
