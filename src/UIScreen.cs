using UnityEngine;

/// <summary>
/// A screen of the UI. Showing it makes its object active and hiding it makes it inactive.
/// </summary>
public class UIScreen : MonoBehaviour {
    public bool shown {
        get { return gameObject.activeSelf; }
        set { gameObject.SetActive(value); }
    }
}
