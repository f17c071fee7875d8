/*
 * Asset listing the game's inventory Items in a reorderable list; Find does a linear search by
 * object name, logging an error and returning null when nothing matches.
 */
using UnityEngine;
using Malee;

[CreateAssetMenu(fileName = "Inventory", menuName = "Inventory Database")]
public class InventoryDatabase : ScriptableObject {
    [System.Serializable]
    public class ItemList : ReorderableArray<Item> {}

    [Reorderable("name")]
    public ItemList items;

    public Item Find(string id) {
        foreach (Item item in items) {
            if (item.name == id)
                return item;
        }
        Debug.LogError("Missing inventory item '" + id + "'.");
        return null;
    }
}
