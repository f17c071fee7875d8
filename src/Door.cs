/*
 * Slides a door one unit along its right axis as it opens. Moving entities open an unlocked door,
 * which closes again automatically, while a locked door opens once the player pays its key and
 * then stays open.
 */
using UnityEngine;

public class Door : MonoBehaviour
{
    public bool open = false;
    public bool locked = false;

    public Item key;

    public float openTime = 1.0f;
    public float autoCloseTime = 3.0f;

    private float openAmount = 0.0f;
    private float closeTimer = 0.0f;
    private Vector3 origin;

    // Remember position.
    void Awake()
    {
        // Awake records the closed position before anything can move the door.
        origin = transform.position;
    }

    void Start()
    {
        openAmount = open ? 1.0f : 0.0f;
    }

    // Move door along current axis.
    void Update()
    {
        if (!open) closeTimer = 0.0f;

        // A locked door that has been paid open never starts its close timer.
        if (open && !locked)
        {
            closeTimer += Time.deltaTime;
            // Touching the door doesn't reset this timer, so the door still starts closing after
            // autoCloseTime, and the next contact reopens it.
            if (closeTimer >= autoCloseTime) open = false;
        }

        if (open) openAmount = Mathf.Clamp01(openAmount + Time.deltaTime / openTime);
        else openAmount = Mathf.Clamp01(openAmount - Time.deltaTime / openTime);
        transform.position = origin + transform.right * openAmount;
    }

    void OnCollisionStay(Collision collision)
    {
        var other = collision.gameObject;

        var entity = other.GetComponent<Entity>();
        var control = other.GetComponent<PlayerControl>();

        if (!locked && entity && entity.canMove)
        {
            open = true;
        }

        // Only an enabled player controller can pay, and the key is spent once, because open then
        // stays true.
        if (locked && !open && control && control.enabled)
        {
            if (entity.Pay(key, 1)) open = true;
        }
    }

}
