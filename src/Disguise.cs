using UnityEngine;

public class Disguise : MonoBehaviour
{
    public GameObject disguiseAs;

    void OnFire(Entity owner)
    {
        // The inventory item is looked up by this object's name, so the GameObject name must match
        // a database entry.
        Item accessory = Game.game.inventoryDatabase.Find(name);

        // Turn back into the real thing!
        owner = owner.Undisguise();
        owner.RemoveItem(accessory);

        Game.DropObject(owner.gameObject, accessory.gameObject, 0);
    }

    void OnUseObject(Entity who)
    {
        Item item = Game.game.inventoryDatabase.Find(name);

        // Player picks up the worn thing.
        who.Award(item, 1);

        // Destroy this instance of ourself now.
        Destroy(gameObject);
    }
}
