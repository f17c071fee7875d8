/*
 * Starts the game before any scene loads and then drives each scene through its script VM. It
 * opens the save in slot 0, or makes a new one aimed at a starting scene, and loads that scene.
 * Each loaded scene's active roots stay off until the "Master" scene has also been loaded
 * additively. When a scene's Game starts, it clears scene-local inventory, builds the game camera
 * and runs a single foreground script thread (the cutscene) plus background work each frame.
 * Static methods let objects raise events that start that thread, and let scripts act on the
 * world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class Game : MonoBehaviour {
    public ScriptData script;
    public InventoryDatabase inventoryDatabase;

    public bool outdoors = false;
    [RangeAttribute(0, 360)] public float indoorAngle = 0;

    /// <summary>
    /// Set in Awake; the static accessors give scripts and components reach to the current instance
    /// and its camera.
    /// </summary>
    public static Game game { get; private set; }
    public static GameCamera camera { get; private set; }
    /// <summary>
    /// A cutscene is any span in which a foreground VM thread is running; the HUD, player input and
    /// deferred saving all key off this.
    /// </summary>
    public static bool inCutscene { get { return running != null; } }
    /// <summary>
    /// Fraction of the way through the current physics step, read each frame from the interpolated
    /// dummy body.
    /// </summary>
    public static float physInterp { get; private set; }
    /// <summary>
    /// Anyone may raise this; Update writes the save only once no foreground thread runs, then
    /// clears it.
    /// </summary>
    public static bool saveRequested { get; set; }
    public static GameObject speaker { get { return ui.dialogueBox.speaker; } }

    public SaveGame save;

    /// <summary>
    /// Assigned in Start, so the static event methods need a started Game before they are called.
    /// </summary>
    static ScriptVM vm;
    /// <summary>
    /// The one foreground thread; null when no cutscene runs, and only then can an event start a
    /// new one.
    /// </summary>
    static ScriptVM.Thread running;
    static UIWrangler ui;

    /// <summary>
    /// Kinematic interpolated body that FixedUpdate moves between x=0 and x=1; its rendered x
    /// yields physInterp.
    /// </summary>
    Rigidbody dummyBody;
    bool dummyToggle;

    // New global scene transitioning logic

    static List<GameObject> toActivate = new List<GameObject>();

    /// <summary>
    /// Runs before the first scene loads, so the save decides which scene the game opens in, not
    /// the scene the player was started from.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Startup() {
        SceneManager.sceneLoaded += OnSceneLoaded;

        StickyKeys.Allow(false);
        Application.quitting += () => StickyKeys.Allow(true);

        // Load Master and active scene

        int slot = 0; // always slot 0
        // Without a save file a fresh one is made, pointed at the starting house, and flagged so
        // it is written once the first scene's script goes idle.
        if (SaveGame.Exists(slot))
            SaveGame.current = SaveGame.Load(slot);
        else {
            SaveGame.current = SaveGame.New(slot);
            SaveGame.current.scenePath = "Assets/Scenes/Tulip/Florin's House.unity";
            saveRequested = true;
        }

        Debug.Log("Loading initial scene " + SaveGame.current.scenePath + ".");
        SceneManager.LoadScene(SaveGame.current.scenePath);
    }
    
    /// <summary>
    /// Called for every load, including the additive Master load it requests itself.
    /// </summary>
    static void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        // Deactivate new scene
        bool master = false;
        // Detects Master among all scenes, even one still loading, so the additive load is
        // requested only once.
        for (int i = 0; i < SceneManager.sceneCount; ++i) {
            if (SceneManager.GetSceneAt(i).name == "Master")
                master = true;
        }

        Scene masterScene = SceneManager.GetSceneByName("Master");
        // Trace: loading a scene in single mode unloads Master, so its callback parks the scene's
        // active roots and adds Master; Master's own callback then finds Master loaded and
        // reactivates the parked roots.
        if (masterScene.isLoaded) {
            foreach (GameObject go in toActivate)
                go.SetActive(true);
            toActivate.Clear();
        }
        else {
            // disable all game objects
            foreach (GameObject root in scene.GetRootGameObjects()) {
                // Only roots that were active are parked, so objects authored as inactive stay
                // off.
                if (root.activeSelf) {
                    root.SetActive(false);
                    toActivate.Add(root);
                }
            }
            if (!master)
                SceneManager.LoadScene("Master", LoadSceneMode.Additive);
        }
    }

    void Awake() {
        Assert.IsNull(game, "Game is already created!");
        game = this;
    }

    void Start() {
        Debug.Log("Game startup (" + gameObject.scene.name + ").");

        // Records the scene actually running so that any later save resumes here.
        save = SaveGame.current;
        save.scenePath = SceneManager.GetActiveScene().path;

        // Remove local items from inventory
        foreach (Item item in game.inventoryDatabase.items) {
            // Scene-local items are dropped on every scene start, so they never carry over between
            // scenes.
            if (item.sceneLocal)
                save.inventory.Remove(item.name);
        }
        // First time scene entered
        if (save.inventory.Count == 0) {
            // An empty inventory counts as a first visit, checked after the removal above; each
            // startFull item gets count and capacity equal to its defaultLimit, e.g. 3 gives 3 of
            // 3.
            foreach (Item item in game.inventoryDatabase.items) {
                if (item.startFull)
                    save.inventory[item.name] = new Inventory() { count=item.defaultLimit, capacity=item.defaultLimit };
            }
        }
        
        // Turn off all non-UI cameras
        foreach (Camera camera in FindObjectsOfType<Camera>()) {
            // UI-layer cameras stay on; all others are disabled so the camera built below is the
            // only world view.
            if (camera.gameObject.layer != LayerMask.NameToLayer("UI"))
                camera.enabled = false;
        }

        // Create game camera

        string camPrefab = outdoors ? "Outdoor Camera" : "Indoor Camera";
        GameObject original = Resources.Load<GameObject>(camPrefab);
        GameObject instance = Instantiate(original);
        instance.name = "Game Camera";
        instance.tag = "MainCamera";
        instance.AddComponent<AudioListener>();

        // Exposed statically; PlayerControl reads its transform to make movement camera-relative.
        camera = instance.GetComponent<GameCamera>();

        // Misc

        ui = UIWrangler.ui;

        // Setup physics interpolation hack

        GameObject dummyObj = new GameObject("Dummy");
        dummyBody = dummyObj.AddComponent<Rigidbody>();
        dummyBody.interpolation = RigidbodyInterpolation.Interpolate;
        dummyBody.useGravity = false;
        dummyBody.isKinematic = true;
        dummyBody.drag = 0.0f;
        dummyBody.angularDrag = 0.0f;
        dummyBody.detectCollisions = false;
        dummyBody.freezeRotation = true;
        dummyToggle = false;

        // Screen transition

        ui.fadeToBlack.CrossFadeAlpha(0, 1, true);

        // Bytecode VM

        vm = new ScriptVM(script);

        // The first script function is the entry thread, so every scene opens as a cutscene until
        // it ends; its first step runs here, before the first Update.
        running = vm.Spawn(script.functions[0]);
        vm.Run(running);
    }
    
    void FixedUpdate() {
        if (dummyToggle)
            dummyBody.MovePosition(new Vector3(0, 0, 0));
        else
            dummyBody.MovePosition(new Vector3(1, 0, 0));
        // Flipping each step means the body is always interpolating toward the opposite end;
        // Update uses the flag to know which way it is heading.
        dummyToggle = !dummyToggle;
    }

    /// <summary>
    /// When the toggle is true the body heads toward x=1, so x itself runs 0 to 1 across the step;
    /// otherwise 1-x does. E.g. halfway through a step heading to x=0, x is 0.5 and physInterp is
    /// 0.5.
    /// </summary>
    void Update() {
        // physics interpolation hack cont.

        /*
		 * Physics interpolation hack to add motion blur effects to normal
		 * objects, since they only move in FixedUpdate() and not in Update().
		 */
        physInterp = dummyToggle ? dummyBody.transform.position.x : 1 - dummyBody.transform.position.x;

        // UI Updates

        ui.cinematicBars.shown = inCutscene;
        // The HUD hides during cutscenes and while paused; the cinematic bars show only in
        // cutscenes.
        ui.hud.shown = !inCutscene && !ui.gamePaused;

        // While paused, time stands still and no script runs; the only input handled is Menu to
        // close the open menu.
        if (ui.gamePaused) {
            // Cancel menu
            if (ui.inGameMenu.shown && Input.GetButtonDown("Menu"))
                ui.inGameMenu.shown = false;
            Time.timeScale = 0.0f;
        }
        else {
            // Open menu
            if (Input.GetButtonDown("Menu"))
                ui.inGameMenu.shown = true;

            // Update coroutine

            if (running != null) {

                // Steps the foreground thread; once it reports Ended, the slot is freed for the
                // next event.
                if (vm.Run(running) == ScriptVM.Status.Ended)
                    running = null;
            }
            // Background work runs every unpaused frame, whether or not a cutscene is active.
            vm.RunBackground();

            // A requested save is held back until the cutscene ends.
            if (saveRequested && running == null) {
                SaveGame.current.Save();
                saveRequested = false;
            }
            if (!ui.gamePaused)
                Time.timeScale = 1.0f;
        }
    }
    
    /// <summary>
    /// Events raised during a cutscene are dropped; otherwise whatever MatchCondition returns
    /// becomes the foreground thread.
    /// </summary>
    public static void UseEvent(GameObject who, GameObject what) {
        if (running == null)
            running = vm.MatchCondition(ScriptData.Opcode.Uses, who, what);
    }

    public static void SeeEvent(GameObject who, GameObject what) {
        if (running == null)
            running = vm.MatchCondition(ScriptData.Opcode.Sees, who, what);
    }

    public static void TootEvent(GameObject who, GameObject what) {
        if (running == null)
            running = vm.MatchCondition(ScriptData.Opcode.Toots, who, what);
    }

    public static void ExitEvent(GameObject who) {
        if (running == null)
            running = vm.MatchCondition(ScriptData.Opcode.Exits, who, null);
    }

    /// <summary>
    /// With background set the entity speaks on its own and nothing blocks; otherwise the shared
    /// dialogue box shows the text with who as speaker.
    /// </summary>
    public static void SayDialogue(GameObject who, string text, bool background) {
        if (background) {
            Entity entity = who.GetComponent<Entity>();
            if (!entity)
                Debug.LogError("Object " + who.name + " is not an entity.");
            entity.Say(text);
        }
        else {
            ui.dialogueBox.Say(text, who);
        }
    }

    public static void FollowEntity(GameObject who, bool follow) {
        Entity entity = who.GetComponent<Entity>();
        if (!entity)
            Debug.LogError("Object " + who.name + " is not an entity.");
        entity.cameraTarget = follow;
    }

    /// <summary>
    /// E.g. holding 2 with required 3 returns false; required 0 always passes.
    /// </summary>
    public static bool CheckInventory(GameObject who, Item item, int required) {
        Entity entity = who.GetComponent<Entity>();
        if (!entity)
            Debug.LogError("Object '" + who.name + "' is not an entity and cannot hold items.");
        int count = entity.GetItemCount(item);
        return count >= required;
    }

    public static void GiveObject(GameObject who, Item item, int value) {
        Entity entity = who.GetComponent<Entity>();
        if (!entity)
            Debug.LogError("Object '" + who.name + "' is not an entity and cannot hold items.");
        entity.Award(item, value);
    }

    /// <summary>
    /// Spawns at the horizontal centre of the first child collider's bounds, 70% of the way up;
    /// bounds from y=0 to y=2 give y=1.4. Without a collider, a zero-size box one unit along each
    /// axis from where is used.
    /// </summary>
    public static GameObject DropObject(GameObject where, GameObject what, int value=0) {
        Collider whereCollider = where.GetComponentInChildren<Collider>();
        Bounds bounds = new Bounds(where.transform.position + Vector3.one, Vector3.zero); // Tiny box far away by default
        if (whereCollider)
            bounds = whereCollider.bounds;
        Vector3 spawnPos = new Vector3(bounds.center.x, Mathf.Lerp(bounds.min.y, bounds.max.y, 0.7f), bounds.center.z);

        GameObject instance = Instantiate(what);
        instance.name = what.name;
        instance.transform.position = spawnPos;

        // A positive value turns the copy into a live pickup with that quantity; 0 leaves it
        // inert.
        if (value > 0) {
            Pickup pickup = instance.GetComponent<Pickup>();
            if (!pickup)
                Debug.LogError("Object '" + what.name + "' is not a pickup.");
            pickup.Spawn(value);
        }

        return instance;
    }

    public static void ChangeDoor(GameObject who, bool state) {
        Door door = who.GetComponent<Door>();
        if (!door)
            Debug.LogError("Object '" + who.name + "' is not a door.");
        door.open = state;
    }

    /// <summary>
    /// Only an enabled player prefab spawned at an ExitPortal is moved one unit along the portal's
    /// forward; anything else appears exactly at where, with its rotation.
    /// </summary>
    public static GameObject Spawn(GameObject prefab, GameObject where) {
        Vector3 spawnPos = where.transform.position;
        PlayerControl player = prefab.GetComponent<PlayerControl>();
        if (player && player.enabled) {
            // Spawn player one meter in front of portal or where they walk by looking forward
            if (where.GetComponent<ExitPortal>())
                spawnPos += where.transform.forward;
        }

        GameObject instance = Instantiate(prefab, spawnPos, where.transform.rotation);
        instance.name = prefab.name;
        return instance;
    }

    public static void Bind(GameObject oldObj, GameObject newObj) {
        vm.Bind(oldObj, newObj);
    }

    /// <summary>
    /// Only one transition runs at a time; calls while leaving is set are ignored. The door name is
    /// stored as the save's checkpoint.
    /// </summary>
    public static void GotoScene(string scenePath, string door) {
        if (game.leaving == null)
            game.leaving = game.StartCoroutine(game.LeavingScene(scenePath, door));
    }
    
    Coroutine leaving;
    /// <summary>
    /// Fades over 0.5 s of real time so a zero timeScale cannot stall it, then writes destination
    /// and checkpoint to disk before loading, after which OnSceneLoaded pairs the new scene with
    /// Master.
    /// </summary>
    IEnumerator LeavingScene(string scenePath, string checkPoint) {
        // Flash screen to black
        float fadeOut = 0.5f;
        ui.fadeToBlack.CrossFadeAlpha(1, fadeOut, true);

        yield return new WaitForSecondsRealtime(fadeOut);

        // Save load point data

        save.scenePath = scenePath;
        save.checkPoint = checkPoint;
        save.Save();

        // Change scene
        Debug.Log("Player exited for " + scenePath + " arriving via " + checkPoint + ".");
        SceneManager.LoadScene(scenePath);
    }
}
