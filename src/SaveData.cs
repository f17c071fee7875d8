/*
 * Serializable save-state types: an item's count and capacity, and string-keyed dictionaries for
 * script variables and inventory.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;

[System.Serializable]
public class Inventory {
    public int count;
    public int capacity;
}

[System.Serializable] public class VarsDictionary : SerializableDictionary<string, float> { };
[System.Serializable] public class InventoryDictionary : SerializableDictionary<string, Inventory> { };
