// Stand-in for the engine community's TagSelectorAttribute (an inspector drop-down of tags, not
// served by NuGet): at run time it only marks the field.
using UnityEngine;

public class TagSelectorAttribute : PropertyAttribute { }
