// Stand-in for Malee's ReorderableList library (an inspector extension for reorderable arrays,
// not served by NuGet): at run time a ReorderableArray is a plain list, and the attribute only
// marks the field.
using System;
using System.Collections.Generic;

namespace Malee
{
    [Serializable]
    public class ReorderableArray<T> : List<T> { }

    [AttributeUsage(AttributeTargets.Field)]
    public class ReorderableAttribute : UnityEngine.PropertyAttribute
    {
        public ReorderableAttribute(string elementNameProperty) { }
    }
}
