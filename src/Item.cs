using UnityEngine;

public class Item : MonoBehaviour {
    public string label;

    // State informattion

    public int defaultLimit = 0;
    public bool randomDrop = false;
    public bool startFull = false;
    public bool shownInInventory = true;

    public enum CarryMode { NotCarried, OneHand, OneHandUpsideDown }

    public CarryMode carried = CarryMode.NotCarried; // what hand(s) we hold it in
    public bool sceneLocal = false;  // delete when scene is left
    public bool triggersSave = true; // causes a save when collected
    /// <summary>
    /// At 0 or below, the item fires as soon as charging starts. Otherwise chargeAmount grows by
    /// deltaTime/chargeTime each frame.
    /// </summary>
    public float chargeTime = 0;     // required charge time to launch potions
}
