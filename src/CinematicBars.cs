/*
 * Slides two black bars in from the top and bottom edges of the parent rect. Setting shown starts
 * a linear fade, Update moves it toward 0 or 1 each frame, and the fade scales how far each bar's
 * anchor reaches toward the centre.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class CinematicBars : MonoBehaviour
{
    [Range(0, 1)]
    public float size = 0.15f;

    public float time = 1.0f;

    RectTransform top, bottom;
    bool _shown;
    bool active;

    float fade;

    public bool shown
    {
        get
        {
            return _shown;
        }

        set
        {
            // Only a real change restarts the fade, and it continues from the current fade value,
            // so toggling mid-transition reverses smoothly.
            if (value != _shown)
            {
                _shown = value;
                active = true;
            }
        }
    }

    void Awake()
    {
        // Each bar starts with zero height, because its min and max anchors share one y and its
        // offsets are zero.
        var child = new GameObject("Top");
        child.transform.SetParent(transform, false);

        var image = child.AddComponent<Image>();
        image.color = Color.black;

        top = child.GetComponent<RectTransform>();
        top.offsetMin = Vector2.zero;
        top.offsetMax = Vector2.zero;
        top.anchorMin = new Vector2(0.0f, 1.0f);
        top.anchorMax = new Vector2(1.0f, 1.0f);

        child = new GameObject("Bottom");
        child.transform.SetParent(transform, false);

        image = child.AddComponent<Image>();
        image.color = Color.black;

        bottom = child.GetComponent<RectTransform>();
        bottom.offsetMin = Vector2.zero;
        bottom.offsetMax = Vector2.zero;
        bottom.anchorMin = new Vector2(0.0f, 0.0f);
        bottom.anchorMax = new Vector2(1.0f, 0.0f);

        active = false;
        _shown = false;
        fade = 0.0f;
    }

    void Update()
    {
        if (active)
        {
            // The fraction of the full transition covered this frame, so a full show or hide takes
            // time seconds.
            float dt = UIWrangler.deltaTime / time;
            if (_shown)
            {
                fade += dt;
                if (fade >= 1.0f)
                {
                    fade = 1.0f;
                    active = false;
                }
            }
            else
            {
                fade -= dt;
                if (fade <= 0.0f)
                {
                    fade = 0.0f;
                    active = false;
                }
            }
        }

        // With size 0.15 and fade 0.5, each bar covers 7.5% of the screen height.
        float progress = fade * size;

        top.anchorMin = new Vector2(0.0f, 1.0f - progress);
        bottom.anchorMax = new Vector2(1.0f, progress);
    }
}
