using System.Collections.Generic;
using UnityEngine;

/*
 * Notes about how smooth camera tracking works.
 * 
 * We use followSpeed and rotSpeed to increment the camera a fraction of the way
 * toward a targetPos and a targetRot instead of copying them directly, which
 * tends to make the camera feel more "grounded" in its motion.
 * 
 * Because Time.deltaTime varies from frame to frame, we need to account for it
 * when moving the camera, changing in position proportional to the time elapsed.
 */

public class GameCamera : MonoBehaviour {
    public bool lockAngle = false;      // not orbitable (camera flick mode)

    public float distance = 5.0f;
    public float slack = 1.0f;
    public float height = 2.0f;

    public float followSpeed = 6.0f;
    public float rotSpeed = 3.0f;
    public float aimHeight = 0.5f;

    public float adjustSpeed = 100.0f;

    public List<Transform> targets = new List<Transform>();

    Vector3 targetPos;
    Vector3 velocity = Vector3.zero;

    Vector3 targetDir = Vector3.zero;
    bool firstTime = true;

    /// <summary>
    /// Places the goal on a horizontal ring height above the focus, with its x/z distance clamped
    /// to distance±slack: 5 and 1 keep it 4 to 6 units away. If the goal is directly above the
    /// focus, the offset normalizes to zero and the goal sits at the focus point.
    /// </summary>
    Vector3 Follow(Vector3 current, Vector3 goal) {
        // Raise the focus point or we will get weird camera flipping
        goal.y += height;

        // Compute x/z distance away from focus, within some distance
        Vector3 diff = current - goal;
        diff.y = 0;
        float newDist = Mathf.Clamp(diff.magnitude, distance - slack, distance + slack);
        
        // Combine the x/z position onto the new x/z distance
        return goal + diff.normalized * newDist;
    }

    /// <summary>
    /// Locked mode keeps the goal inside a box in a frame aligned to indoorAngle (0° is +x, 90° is
    /// +z). The box spans ±slack sideways, height±slack up and distance±slack along the locked
    /// axis.
    /// </summary>
    Vector3 LockedTracking(Vector3 current, Vector3 goal) {
        // Get the indoor angle from the game
        float turn = Game.game.indoorAngle * Mathf.Deg2Rad;
        Vector3 lockDir = new Vector3(Mathf.Cos(turn), 0, Mathf.Sin(turn));

        // We get the matrix that will bring us into target space.
        Matrix4x4 m = Matrix4x4.LookAt(goal, goal - lockDir, Vector3.up);

        // The inverse will be a matrix that brings objects from ourspace to their space.
        Matrix4x4 inverse = default(Matrix4x4);
        Matrix4x4.Inverse3DAffine(m, ref inverse);

        /*
         * Now we put our position into the target's space, which allows us to 
         * constrain it to walking within a rectangle of our distance.
         * We can then transform the point back into our space again.
         */
        Vector3 pt = inverse.MultiplyPoint(current);

        pt.x = Mathf.Clamp(pt.x, -slack, slack);
        pt.y = Mathf.Clamp(pt.y, height - slack, height + slack);
        pt.z = Mathf.Clamp(pt.z, distance - slack, distance + slack);

        current = m.MultiplyPoint(pt);

        return current;
    }

    static Vector3 RotateAroundOrigin(Vector3 origin, Vector3 pos, Quaternion rot) {
        return rot * (pos - origin) + origin;
    }

    Vector3 UpdateTarget() {
        // Update camera target to be an average of the tracked objects
        Vector3 avgPos = Vector3.zero;
        Vector3 avgDir = Vector3.zero;
        // Inactive targets are skipped. With no active target, the average stays at the origin.
        float count = 0;
        foreach (Transform target in targets) {
            if (!target.gameObject.activeInHierarchy)
                continue;

            // Accumulate the camera's target position and direction
            Vector3 pos = Vector3.up * aimHeight;
            Vector3 dir = Vector3.zero;

            Rigidbody body = target.GetComponent<Rigidbody>();
            if (body) {
                pos += body.worldCenterOfMass;
                dir = body.velocity;
            }
            else {
                pos += target.position;
            }

            avgPos += pos;
            avgDir += dir;
            count += 1;
        }
        if (count > 0) {
            avgPos /= count;
            avgDir /= count;
        }

        // Update position
        if (avgDir.magnitude > 0.5f)
            targetDir = avgDir.normalized;

        if (lockAngle) {
            targetPos = LockedTracking(targetPos, avgPos);
        }
        else {
            targetPos = Follow(targetPos, avgPos);
        }

        return avgPos;
    }

    void LateUpdate() {
        if (targets.Count <= 0)
            return;

        float deltaTime = UIWrangler.deltaTime;

        float horiz = Input.GetAxisRaw("Camera X");

        Vector3 targetAvgPos = UpdateTarget();

        // Fixes the massive sweep when scenes start
        if (firstTime) {
            transform.position = targetPos;
            transform.rotation = Quaternion.LookRotation(targetAvgPos - targetPos);
            firstTime = false;
        }

        // Smoothly approach target
        Vector3 delta = (targetPos - transform.position) * followSpeed;
        // Each frame the camera covers followSpeed × deltaTime of the remaining gap: 6 at 1/60 s
        // closes 10%.
        transform.position += delta * deltaTime;

        Quaternion rot = Quaternion.FromToRotation(transform.forward, targetAvgPos - transform.position);
        rot.ToAngleAxis(out float angle, out Vector3 axis);
        // Turns the same fraction of the remaining angle, capped at the whole angle so a long
        // frame cannot overshoot: rotSpeed 3 at 1/60 s turns 5%.
        rot = Quaternion.AngleAxis(angle * Mathf.Min(deltaTime * rotSpeed, 1.0f), axis);
        transform.rotation = rot * transform.rotation;

        // Update the camera's orbit motion around a fixed goal point when free
        if (!lockAngle) {
            // Camera X orbits the goal and the camera by the same angle about the aim point, so
            // the smoothing does not pull against the orbit. adjustSpeed is degrees per second at
            // full input.
            Quaternion adjRot = Quaternion.AngleAxis(-horiz * deltaTime * adjustSpeed, Vector3.up);
            targetPos = RotateAroundOrigin(targetAvgPos, targetPos, adjRot);
            transform.position = RotateAroundOrigin(targetAvgPos, transform.position, adjRot);
            transform.rotation = adjRot * transform.rotation;
        }

        // Allways keep the camera untilted
        transform.rotation = Quaternion.LookRotation(transform.forward);
    }
}
