// Stand-in for the engine community's SceneReference (an inspector field that picks a scene
// asset, not served by NuGet): at run time it holds the scene's path.
using System;
using UnityEngine;

[Serializable]
public class SceneReference
{
    [SerializeField] string scenePath = "";

    /// <summary>The scene's path, "" when none is set.</summary>
    public string ScenePath
    {
        get { return scenePath; }
        set { scenePath = value ?? ""; }
    }
}
