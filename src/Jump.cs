/*
 * Moves an entity along a ballistic arc to a given pose over duration seconds, then ends its
 * action.
 */
using UnityEngine;

public class Jump : EntityBehaviour {
    public float duration;

    bool jumping = false;

    Vector3 oldPos;
    Vector3 newPos;
    Quaternion oldRot;
    Quaternion newRot;
    Vector3 centerOfMass;

    float initVelocity;
    float time;

    public void JumpTo(Vector3 pos, Quaternion rot) {

        // Look at the center of mass values
        Rigidbody body = GetComponent<Rigidbody>();
        centerOfMass = body.centerOfMass;

        jumping = true;
        time = 0;
        oldPos = transform.TransformPoint(centerOfMass);
        oldRot = transform.rotation;
        // The arc tracks the centre of mass, not the pivot, so both ends are offset by the rotated
        // centre of mass, and the pivot is recovered each frame.
        newPos = pos + rot * centerOfMass;
        newRot = rot;

        // Compute velocities
        float dy = newPos.y - oldPos.y;
        float g = Physics.gravity.y;
        // Launch speed so the height lands on target at time duration, from dy = v*T + g*T*T/2;
        // e.g. dy=0, g=-9.81, T=1 gives v=4.905.
        initVelocity = (dy - 0.5f * g * duration * duration) / duration;
    }

    void Update() {
        if (jumping) {
            // move along jump path
            time += Time.deltaTime;
            // Clamping to duration makes the final frame land exactly on the target pose and ends
            // the jump.
            if (time >= duration) {
                time = duration;
                jumping = false;
            }

            float mix = time / duration;
            Vector3 pathPos = Vector3.Lerp(oldPos, newPos, mix);
            Quaternion pathRot = Quaternion.Slerp(oldRot, newRot, mix);

            float g = Physics.gravity.y;
            float height = initVelocity * time + 0.5f * g * time * time;
            pathPos.y = oldPos.y + height;

            // Apply angles along the path
            transform.SetPositionAndRotation(pathPos - pathRot * centerOfMass, pathRot);
        }

        // Any frame with no jump in progress hands control back through StopAction.
        if (!jumping) {
            StopAction();
        }
    }
}
