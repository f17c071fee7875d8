/*
 * Drops a collectible item in the world. Spawn gives it a quantity and flies it on a scripted
 * parabola toward the current player, or up and back down in place without one. It then becomes a
 * normal physics object, flashes and is destroyed after lifeTime. While touching an enabled player
 * it awards what the player's entity accepts. It destroys itself when empty, and otherwise bounces
 * at most every half second.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Pickup : MonoBehaviour {
    public float kickSpeed = 2.0f;
    public float ejectTime = 1.0f;
    public float lifeTime = 10.0f;
    public float flashTime = 2.0f;
    public float flashHZ = 12f;

    Rigidbody body;
    Renderer rend;
    Item item;
    int quantity;

    /// <summary>
    /// useGravity is false from Awake until Spawn, so it doubles as the spawned flag.
    /// </summary>
    public bool isSpawned { get { return body.useGravity; } }

    Vector3 initialSource;
    Vector3 initialTarget;
    float ejectYVel;
    /// <summary>
    /// Starts high so the very first contact can kick straight away.
    /// </summary>
    float kickTimer = 99f;

    void Awake() {
        body = GetComponent<Rigidbody>();
        rend = gameObject.GetComponentInChildren<Renderer>();
        item = GetComponent<Item>();
        if (!item)
            Debug.LogError("Pickup has no item to award.", gameObject);

        body.useGravity = false;
        quantity = 0;
    }

    public void Spawn(int value) {
        quantity = value;
        body.useGravity = true;
        body.isKinematic = true;
        body.detectCollisions = false;

        initialSource = initialTarget = transform.position;
        if (PlayerControl.current) {
            initialTarget = PlayerControl.current.transform.position;
            initialTarget += Vector3.right * 0.05f;
        }

        // Compute velocities
        float g = Physics.gravity.y;
        float dy = (initialTarget.y - initialSource.y);
        // Vertical launch speed so the arc reaches the target height exactly at ejectTime, from dy
        // = v*t + g*t*t/2.
        ejectYVel = (dy - 0.5f * g * ejectTime * ejectTime) / ejectTime;

        StartCoroutine(Eject());
    }

    IEnumerator Eject() {
        // Eject from spawn position
        float t = 0;
        while (t < ejectTime) {
            yield return null;
            t += Time.deltaTime;
            float mix = t / ejectTime;

            float g = Physics.gravity.y;

            transform.position = new Vector3(
                Mathf.Lerp(initialSource.x, initialTarget.x, mix),
                initialSource.y + ejectYVel*t + 0.5f * g * t * t,
                Mathf.Lerp(initialSource.z, initialTarget.z, mix)
            );
        }

        // Physics and collisions take over only after the scripted arc, so nothing can push the
        // pickup mid-flight.
        body.isKinematic = false;
        body.detectCollisions = true;

        if (lifeTime > 0) {
            // E.g. lifeTime 10, flashTime 2, flashHZ 12 waits 8 s, then blinks 24 times at 1/12 s
            // per off/on cycle.
            yield return new WaitForSeconds(lifeTime - flashTime);

            float cycle = 1.0f / flashHZ;
            for (int i = 0; i < flashTime / cycle; ++i) {
                rend.enabled = false;
                yield return new WaitForSeconds(cycle * 0.5f);
                rend.enabled = true;
                yield return new WaitForSeconds(cycle * 0.5f);
            }

            Destroy(this.gameObject);
        }
    }

    void OnCollisionStay(Collision coll) {
        if (!isSpawned)
            return;

        kickTimer += Time.deltaTime;

        PlayerControl player = coll.gameObject.GetComponent<PlayerControl>();
        if (player && player.enabled) {
            Entity entity = player.GetComponent<Entity>();
            // Award returns how many it took; the rest stays in the pickup for later contacts.
            quantity -= entity.Award(item, quantity);
            if (quantity <= 0) {
                Destroy(this.gameObject);
            } else {
                if (kickTimer > 0.5f) {
                    body.AddForce(Vector3.up * kickSpeed, ForceMode.Impulse);
                    kickTimer = 0f;
                }
            }
        }
    }
}
