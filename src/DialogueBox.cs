/*
 * Types out a line of dialogue one letter at a time and shows or hides its screen. The first press
 * of Fire1 shows the whole line, and a second press clears it and hides the box.
 */
using UnityEngine;
using TMPro;

public class DialogueBox : MonoBehaviour
{
    public TextMeshProUGUI textBox;
    public float letterDelay = 0.1f;

    // Public-ish fields.
    public string text { get; private set; } = "";

    public GameObject speaker { get; private set; } = null;
    UIScreen screen;

    // Private state.
    float timer = 0;
    int count = 0;

    void Awake()
    {
        textBox.text = "";
        screen = GetComponent<UIScreen>();
    }

    // Say a new text. The dialogue will fade up and letters will appear one at a time.
    public void Say(string _text, GameObject _speaker)
    {
        text = _text;
        speaker = _speaker;

        timer = 0;
        count = 0;

        // Re-activates the object in case it was disabled, so Update runs again.
        gameObject.SetActive(true);
        screen.shown = true;
    }

    void Update()
    {
        float dt = UIWrangler.deltaTime;

        // Input is ignored until at least one letter is visible, so the press that started the
        // dialogue isn't taken as a skip.
        if (count > 0)
        {
            if (Input.GetButtonDown("Fire1"))
            {
                if (count < text.Length)
                {
                    count = text.Length;
                }
                else
                {
                    text = "";
                    speaker = null;
                    count = 0;
                    screen.shown = false;
                }
            }
        }

        timer += dt;
        // A long frame can reveal several letters. For example, with a letterDelay of 0.1 and a dt
        // of 0.25, two letters appear and 0.05 carries over.
        while (timer >= letterDelay && count < text.Length)
        {
            timer -= letterDelay;
            count = Mathf.Min(count + 1, text.Length);
        }

        textBox.text = text.Substring(0, count);
    }
}
