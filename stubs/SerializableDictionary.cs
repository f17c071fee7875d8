// Stand-in for the engine community's SerializableDictionary (not served by NuGet): a Dictionary
// that JsonUtility writes as a JSON object and reads back whole, and Instantiate copies deep.
using System;
using System.Collections.Generic;

[Serializable]
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }
