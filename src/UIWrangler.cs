using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Master scene's UI, reached through the static ui. While the in-game menu or the dialogue box
/// is shown the game is paused: Game holds the scripts and stops time, so the UI counts its own
/// time with deltaTime.
/// </summary>
public class UIWrangler : MonoBehaviour {
    public DialogueBox dialogueBox;
    public Image fadeToBlack;
    public CinematicBars cinematicBars;
    public UIScreen hud;
    public UIScreen inGameMenu;
    // Entities make their speech bubbles under it.
    public RectTransform worldText;

    public static UIWrangler ui { get; private set; }
    public static float deltaTime { get { return Time.unscaledDeltaTime; } }
    // The item the player holds, and the player the HUD shows.
    public static Item selectedItem;
    public static PlayerControl target;

    public bool gamePaused { get { return inGameMenu.shown || dialogueBox.GetComponent<UIScreen>().shown; } }

    void Awake() {
        ui = this;
    }
}
