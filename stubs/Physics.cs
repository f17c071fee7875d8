// Stand-in for the Unity engine (3D physics). It draws nothing and is a plain physics step of its
// own: axis-aligned boxes around each collider, no rotation from contacts, no solver beyond
// pushing dynamic bodies apart along the axis of least overlap.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        Vector3 acceleration, velocityChange, angularAcceleration, angularVelocityChange;
        Vector3? moveTo;

        [field: SerializeField] public float mass { get; set; } = 1;
        [field: SerializeField] public float drag { get; set; }
        [field: SerializeField] public float angularDrag { get; set; } = 0.05f;
        [field: SerializeField] public float maxDepenetrationVelocity { get; set; } = 10;
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool freezeRotation { get; set; }
        [field: SerializeField] public RigidbodyInterpolation interpolation { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        Vector3? setCenterOfMass;

        // Until the code sets it: the middle of the body's own solid colliders, each weighed by its volume.
        public Vector3 centerOfMass
        {
            get
            {
                if (setCenterOfMass.HasValue)
                    return setCenterOfMass.Value;
                var sum = Vector3.zero;
                float total = 0;
                foreach (var c in GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled || c.isTrigger || c.attachedRigidbody != this)
                        continue;
                    c.LocalBox(out var center, out _);
                    var scale = c.transform.lossyScale;
                    float volume = Mathf.Abs(c.LocalVolume() * scale.x * scale.y * scale.z);
                    sum += c.transform.TransformPoint(center) * volume;
                    total += volume;
                }
                return total > 0 ? transform.InverseTransformPoint(sum / total) : Vector3.zero;
            }
            set { setCenterOfMass = value; }
        }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) acceleration += force / mass;
            else if (mode == ForceMode.Acceleration) acceleration += force;
            else if (mode == ForceMode.Impulse) velocityChange += force / mass;
            else velocityChange += force;
        }

        // The body's inertia is taken as its mass about every axis.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) angularAcceleration += torque / mass;
            else if (mode == ForceMode.Acceleration) angularAcceleration += torque;
            else if (mode == ForceMode.Impulse) angularVelocityChange += torque / mass;
            else angularVelocityChange += torque;
        }

        public void MovePosition(Vector3 position)
        {
            moveTo = position;
        }

        internal void Integrate(float dt)
        {
            if (moveTo.HasValue)
                transform.position = moveTo.Value;
            moveTo = null;
            if (!isKinematic)
            {
                var a = acceleration + (useGravity ? Physics.gravity : Vector3.zero);
                velocity = (velocity + a * dt + velocityChange) * Mathf.Max(0, 1 - drag * dt);
                // freezeRotation is not read anywhere in this stub, so torque and angular velocity
                // still turn a body that has it set. Unity keeps such a body from being rotated by
                // physics.
                angularVelocity = (angularVelocity + angularAcceleration * dt + angularVelocityChange) * Mathf.Max(0, 1 - angularDrag * dt);
                transform.position += velocity * dt;
                float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
                if (turn > 0)
                    transform.rotation = Quaternion.AngleAxis(turn, angularVelocity) * transform.rotation;
            }
            acceleration = velocityChange = angularAcceleration = angularVelocityChange = Vector3.zero;
        }
    }

    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var body = t.GetComponent<Rigidbody>();
                    if (body)
                        return body;
                }
                return null;
            }
        }

        /// <summary>The world box around the collider, scale and rotation taken in.</summary>
        public Bounds bounds
        {
            get
            {
                LocalBox(out var center, out var size);
                var m = transform.localToWorldMatrix;
                var box = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
                for (int i = 0; i < 8; ++i)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    box.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(corner, size)));
                }
                return box;
            }
        }

        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        internal virtual float LocalVolume() { return 0; }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = this.size;
        }

        internal override float LocalVolume() { return size.x * size.y * size.z; }
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = Vector3.one * radius * 2;
        }

        internal override float LocalVolume() { return 4 / 3f * Mathf.PI * radius * radius * radius; }
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2;
        [field: SerializeField] public int direction { get; set; } = 1;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = Vector3.one * radius * 2;
            size[direction] = Mathf.Max(height, radius * 2);
        }

        internal override float LocalVolume() { return Mathf.PI * radius * radius * (Mathf.Max(height, radius * 2) - radius * 2 / 3f); }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint contact;

        public Collider collider { get; internal set; }
        public GameObject gameObject { get { return collider.gameObject; } }
        public Vector3 impulse { get; internal set; }
        public int contactCount { get; internal set; }
        /// <summary>
        /// The index is ignored, and the one contact stored for the pair always comes back. Unity
        /// returns the contact at that index of the collision's contact list.
        /// </summary>
        public ContactPoint GetContact(int index) { return contact; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // Boxes closer than this stay in contact.
        const float contactOffset = 0.01f;

        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        static Dictionary<(Collider, Collider), Collision[]> touching = new Dictionary<(Collider, Collider), Collision[]>();
        static HashSet<(Collider, Collider)> triggering = new HashSet<(Collider, Collider)>();

        static List<Collider> ActiveColliders()
        {
            var found = new List<Collider>();
            foreach (var go in Engine.objects)
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is Collider coll && coll.enabled && !coll.destroyed)
                            found.Add(coll);
            return found;
        }

        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var go in Engine.objects.ToArray())
                if (go.activeInHierarchy && go.GetComponent<Rigidbody>() is Rigidbody body)
                    body.Integrate(dt);

            var colliders = ActiveColliders();
            var present = new HashSet<Collider>(colliders);
            var bodies = colliders.ConvertAll(c => c.attachedRigidbody);
            var nowTouching = new Dictionary<(Collider, Collider), Collision[]>();
            var nowTriggering = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; ++i)
                for (int j = i + 1; j < colliders.Count; ++j)
                {
                    Collider a = colliders[i], b = colliders[j];
                    Rigidbody bodyA = bodies[i], bodyB = bodies[j];
                    // Layers play no part in pairing here, so every pair of active colliders is
                    // tested. Unity skips pairs whose layers are switched off in the collision
                    // matrix or by Physics.IgnoreLayerCollision.
                    if (bodyA == bodyB || (bodyA && !bodyA.detectCollisions) || (bodyB && !bodyB.detectCollisions))
                        continue;
                    if (!Overlap(a.bounds, b.bounds, out int axis, out float depth, out float sign))
                        continue;
                    // A trigger overlap is reported even when neither collider has a Rigidbody.
                    // Unity sends trigger messages only when at least one of the two has a
                    // Rigidbody.
                    if (a.isTrigger || b.isTrigger)
                        nowTriggering.Add((a, b));
                    else if (Dynamic(bodyA) || Dynamic(bodyB))
                        nowTouching[(a, b)] = Resolve(a, b, bodyA, bodyB, axis, depth, sign);
                }

            foreach (var pair in nowTriggering)
                Report(pair.Item1, pair.Item2, triggering.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            // A collider that was switched off, deactivated or destroyed gets no exit.
            foreach (var pair in triggering)
                if (!nowTriggering.Contains(pair) && present.Contains(pair.Item1) && present.Contains(pair.Item2))
                    Report(pair.Item1, pair.Item2, "OnTriggerExit");
            foreach (var pair in nowTouching)
            {
                string message = touching.ContainsKey(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Engine.Send(pair.Key.Item1.gameObject, message, pair.Value[0]);
                Engine.Send(pair.Key.Item2.gameObject, message, pair.Value[1]);
            }
            foreach (var pair in touching)
                if (!nowTouching.ContainsKey(pair.Key) && present.Contains(pair.Key.Item1) && present.Contains(pair.Key.Item2))
                {
                    Engine.Send(pair.Key.Item1.gameObject, "OnCollisionExit", pair.Value[0]);
                    Engine.Send(pair.Key.Item2.gameObject, "OnCollisionExit", pair.Value[1]);
                }
            triggering = nowTriggering;
            touching = nowTouching;
        }

        static bool Dynamic(Rigidbody body)
        {
            return body && !body.isKinematic;
        }

        static void Report(Collider a, Collider b, string message)
        {
            Engine.Send(a.gameObject, message, b);
            Engine.Send(b.gameObject, message, a);
        }

        // The axis of least overlap, its depth, and the side of b on which a lies.
        static bool Overlap(Bounds a, Bounds b, out int axis, out float depth, out float sign)
        {
            axis = 0;
            depth = float.MaxValue;
            sign = 1;
            for (int k = 0; k < 3; ++k)
            {
                float overlap = Mathf.Min(a.max[k], b.max[k]) - Mathf.Max(a.min[k], b.min[k]);
                if (overlap < -contactOffset)
                    return false;
                if (overlap < depth)
                {
                    depth = overlap;
                    axis = k;
                    sign = a.center[k] >= b.center[k] ? 1 : -1;
                }
            }
            return true;
        }

        // Pushes the dynamic bodies apart and takes away their velocity into each other; returns
        // the collision as each side sees it.
        static Collision[] Resolve(Collider a, Collider b, Rigidbody bodyA, Rigidbody bodyB, int axis, float depth, float sign)
        {
            var normal = Vector3.zero;
            normal[axis] = sign;
            bool both = Dynamic(bodyA) && Dynamic(bodyB);
            var impulseA = Push(bodyA, normal, depth, both);
            var impulseB = Push(bodyB, -normal, depth, both);
            if (!Dynamic(bodyA)) impulseA = -impulseB;
            if (!Dynamic(bodyB)) impulseB = -impulseA;

            Bounds boxA = a.bounds, boxB = b.bounds;
            var point = Vector3.zero;
            for (int k = 0; k < 3; ++k)
                point[k] = (Mathf.Max(boxA.min[k], boxB.min[k]) + Mathf.Min(boxA.max[k], boxB.max[k])) / 2;
            point[axis] = sign > 0 ? boxA.min[axis] : boxA.max[axis];
            return new[]
            {
                new Collision { collider = b, impulse = impulseA, contactCount = 1, contact = new ContactPoint { point = point, normal = normal } },
                new Collision { collider = a, impulse = impulseB, contactCount = 1, contact = new ContactPoint { point = point, normal = -normal } },
            };
        }

        static Vector3 Push(Rigidbody body, Vector3 normal, float depth, bool shared)
        {
            if (!Dynamic(body))
                return Vector3.zero;
            if (depth > 0)
                body.transform.position += normal * (shared ? depth / 2 : depth);
            float into = Vector3.Dot(body.velocity, normal);
            if (into >= 0)
                return Vector3.zero;
            body.velocity -= normal * into;
            return -normal * into * body.mass;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            direction = direction.normalized;
            bool hit = false;
            foreach (var c in ActiveColliders())
            {
                // UseGlobal is treated like Collide here, so triggers are hit. In Unity, UseGlobal
                // follows Physics.queriesHitTriggers.
                if ((c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) || (layerMask & (1 << c.gameObject.layer)) == 0)
                    continue;
                var box = c.bounds;
                // The ray is tested against the collider's world bounds, so a sphere or capsule is
                // hit on the face of its box. Unity tests against the collider's real shape.
                if (box.Contains(origin) || !Enter(box, origin, direction, out float distance, out int axis))
                    continue;
                if (distance > maxDistance || (hit && distance >= hitInfo.distance))
                    continue;
                var normal = Vector3.zero;
                normal[axis] = direction[axis] > 0 ? -1 : 1;
                hitInfo = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = c };
                hit = true;
            }
            return hit;
        }

        // Slab test: the distance at which the ray enters the box, and the axis of the face.
        static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float enter, out int axis)
        {
            enter = 0;
            axis = 0;
            float exit = float.MaxValue;
            for (int k = 0; k < 3; ++k)
            {
                if (Mathf.Abs(direction[k]) < 1e-8f)
                {
                    if (origin[k] < box.min[k] || origin[k] > box.max[k])
                        return false;
                    continue;
                }
                float t1 = (box.min[k] - origin[k]) / direction[k];
                float t2 = (box.max[k] - origin[k]) / direction[k];
                if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                if (t1 > enter) { enter = t1; axis = k; }
                exit = Mathf.Min(exit, t2);
            }
            return enter <= exit;
        }
    }
}
