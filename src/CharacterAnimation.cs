using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

public class CharacterAnimation : MonoBehaviour
{
    // Positions and rotations of character animation bones are specified in local
    // space. For simple transforms, the goal is to write down animation values as
    // simply as possible (vectors or euler angles). Probably the two most complex
    // transforms in the character rig are the root (for spinning) and the thighs
    // (because the hierarchy means I think in terms of *offsets*).

    // The logic of the animation system is as follows: first, each frame
    // (well, each fixed update actually), we look at the Entity state, and set a
    // Goal. This goal is essentially exactly how we want the character to look
    // right now, in terms of angles of limbs etc. It will be equal to the last
    // goal plus some additional motion or inertia. (We do keep a state for spring
    // motion stuff but the spring stuff is built directly into the pose variable.)

    // Each frame, we look at the Pose. The pose responds to the Goal by moving
    // a fraction of the way toward it. The result is fluid and smooth pose blending
    // logic which doesn't require graph navigation or precondition checking.

    public float walkSwing = 45.0f;
    public float walkSpeed = 1.0f;
    public float rollTuck = 45.0f;
    public float rollRadius = 0.25f;

    public float swanDiveHeight = 1.5f;
    public float swanDiveRecoverDuration = 0.5f;

    public float rollBlendInTime = 1.0f;
    public float rollBlendInBounce = 0.9f;

    public float rollBlendOutTime = 1.0f;
    public float rollBlendOutBounce = 0.9f;

    public float wobbleTime = 1.0f;
    public float wobbleBounce = 0.5f;

    const float pi2 = Mathf.PI * 2.0f;

    Bind tfRoot;

    Bind tfHips;
    Bind tfChest;
    Bind tfFootL, tfFootR;
    Bind tfHandL, tfHandR;
    Bind tfHead;

    Bind tfCarrying;

    Vector3 lastPos = Vector3.zero;

    Entity entity;
    Rigidbody body;
    PlayerControl control;

    float walkCycle = 0.0f;
    float groundSpeed = 0.0f;

    SprungValue rollAngle, rollBlend, pivotHeight;

    Vector3 wobblePos;
    Vector3 wobbleVel;
    DampedSpring wobbleSpring;

    RollState _roll = RollState.None;
    float rollStateTime = 0.0f;

    RollState roll
    {
        get
        {
            return _roll;
        }

        set
        {
            _roll = value;
            rollStateTime = 0.0f;
        }
    }

    enum RollState
    {
        None,
        Rolling,
        SwanDive,
        ExitSwanDive,
        CleanFinish
    }

    struct Bone
    {
        public float x;
        public float y;
        public float z;
        public float scale;
    }

    struct Pose
    {
        public Bone lfoot;
        public Bone rfoot;
        public Bone lhand;
        public Bone rhand;
        public Bone hips;
        public Bone chest;
        public Bone head;
        public Bone carrying;
    }

    public bool didCleanlyExitRoll
    {
        get
        {
            return roll == RollState.CleanFinish && rollAngle.value >= 0.0f;
        }
    }

    public bool isRollingBackward
    {
        get
        {
            return Vector3.Dot(body.velocity, transform.forward) < 0.0f;
        }
    }

    void OnEnable()
    {
        entity = GetComponent<Entity>();
        body = GetComponent<Rigidbody>();
        control = GetComponent<PlayerControl>();
        tfRoot = Find("Root");

        tfHead = Find("Head");

        tfHips = Find("Hips");
        tfChest = Find("Chest");

        tfFootL = Find("Foot_L");
        tfFootR = Find("Foot_R");
        tfHandL = Find("Hand_L");
        tfHandR = Find("Hand_R");

        tfCarrying = new Bind { tf = null, initialRotation = Quaternion.identity };

        wobblePos = transform.position + Vector3.up;
        wobbleVel = Vector3.zero;

        OnValidate();
    }

    /// <summary>
    /// Builds the upright walk pose; arm and leg swing share one sine so opposite limbs always move
    /// in anti-phase, scaled down to zero when standing still.
    /// </summary>
    Pose CalcWalk()
    {
        var pose = Empty();

        // 0..1, how close we are to full walking speed.
        float walkAmount = Mathf.Clamp01(groundSpeed / entity.walkSpeed);

        float swing = Mathf.Sin(walkCycle) * walkSwing * walkAmount;
        pose.lhand.x = swing;
        pose.rhand.x = -swing;
        pose.lfoot.x = -swing;
        pose.rfoot.x = swing;

        pose.carrying.z = 180.0f;

        Item item = entity.carrying;
        if (item && item.carried == Item.CarryMode.OneHandUpsideDown)
        {
            pose.carrying.x = 180.0f;
        }

        return pose;
    }

    Pose CalcRoll()
    {
        var pose = Empty();
        pose.head.x = rollTuck;
        pose.lfoot.x = pose.rfoot.x = -rollTuck;
        return pose;
    }

    Pose CalcCharge()
    {
        var pose = Empty();
        pose.chest.x = -45.0f;
        pose.rhand.x = -140.0f;
        pose.carrying.x = 180.0f + 45.0f;
        pose.carrying.z = -180.0f;
        return pose;
    }

    /// <summary>
    /// A clean exit needs the character grounded and past rollMaxTime both on the ground and in the
    /// roll, moving forward, with the wheel angle in the last quarter turn before upright (-pi/2 to
    /// 0 radians).
    /// </summary>
    bool CanCleanlyExitRoll()
    {
        return entity.onGround &&
            entity.groundTime > entity.rollMaxTime &&
            entity.rollTime > entity.rollMaxTime &&
            !isRollingBackward &&
            rollAngle.value > -Mathf.PI/2.0f && 
            rollAngle.value <= 0.0f;
    }

    /// <summary>
    /// Runs once per fixed step. Setting roll resets rollStateTime, so every state sees time since
    /// it was entered.
    /// </summary>
    void UpdateRollState(float dt)
    {
        switch (roll)
        {
            case RollState.None:
                rollBlend.goalOut = 0.0f;
                // Past 1.5 pi the angle springs on to a full turn rather than back to zero, so the
                // body finishes the spin instead of unwinding it.
                rollAngle.goalOut = rollAngle.value > Mathf.PI * 1.5f ? pi2 : 0.0f;
                pivotHeight.goalOut = 0.0f;

                if (entity.isRolling)
                {
                    // Rolling while higher than swanDiveHeight above the ground starts a dive
                    // instead of a ground roll.
                    roll = entity.groundDist > swanDiveHeight ? RollState.SwanDive : RollState.Rolling;
                }

                break;

            case RollState.SwanDive:
            {
                var localVel = transform.InverseTransformVector(body.velocity);
                // The body's pitch follows the direction of travel; Atan2(z, y) is zero when
                // moving straight up in local space. The goal is taken the short way round from
                // the current angle, so the wrap below can't turn it into a full turn.
                rollAngle.goal = rollAngle.value + Mathf.Repeat(Mathf.Atan2(localVel.z, localVel.y) - rollAngle.value + Mathf.PI, pi2) - Mathf.PI;
                rollBlend.goal = 0.0f;
                pivotHeight.goal = body.centerOfMass.y;
                if (entity.groundDist < 0.2f || !entity.isRolling)
                {
                    roll = RollState.ExitSwanDive;
                }
                break;
            }

            case RollState.Rolling:
            case RollState.ExitSwanDive:
            {
                float goalVelocity = groundSpeed / rollRadius;

                // Speed of rolling animation itself.
                float rollAnimSpeed = entity.rollSpeed / rollRadius;
                if (isRollingBackward) goalVelocity = -goalVelocity;
                // After a swan dive the spin speed is held for swanDiveRecoverDuration, so the
                // landing does not snap straight into a fast roll.
                if (roll == RollState.Rolling ||
                    rollStateTime > swanDiveRecoverDuration)
                {
                    // Acceleration is capped so reaching the full roll speed takes
                    // swanDiveRecoverDuration seconds.
                    rollAngle.velocity = Mathf.MoveTowards(
                        rollAngle.velocity, goalVelocity, dt * rollAnimSpeed / swanDiveRecoverDuration);
                }
                rollAngle.Integrate();
                rollBlend.goal = 1.0f;
                pivotHeight.goal = rollRadius;

                // Dropping below rollExitSpeed ends the roll; this check comes before the
                // clean-exit test and wins over it.
                if (groundSpeed < entity.rollExitSpeed)
                {
                    roll = RollState.None;
                }
                else if (CanCleanlyExitRoll())
                {
                    roll = RollState.CleanFinish;
                }

                break;
            }

            case RollState.CleanFinish:
            {
                rollAngle.velocity = entity.rollSpeed / rollRadius;
                rollAngle.Integrate();
                rollBlend.goalOut = 0.0f;
                pivotHeight.goalOut = 0.0f;
                if (!entity.isRolling) roll = RollState.None;
                break;
            }
        }

        // Wraps the angle into [-pi, pi), so the pi/2 range checks in CanCleanlyExitRoll and the
        // 1.5 pi check in state None stay meaningful. Example: 3.5 becomes 3.5 - 2 pi = about
        // -2.78.
        rollAngle.value = Mathf.Repeat(rollAngle.value + Mathf.PI, pi2) - Mathf.PI;
    }

    void FixedUpdate()
    {
        // Time.deltaTime inside FixedUpdate returns the fixed step, which matches the
        // fixedDeltaTime baked into the springs.
        float dt = Time.deltaTime;

        // Always subtract the component of the velocity which is along the ground
        // normal. (This moves us to a 2D space we can easily work in.)
        Vector3 groundVel = Vector3.ProjectOnPlane(body.velocity, Vector3.up);

        // Run motion.
        groundSpeed = groundVel.magnitude;
        walkCycle += dt * walkSpeed;
        walkCycle = Mathf.Repeat(walkCycle, pi2);

        rollStateTime += dt;

        UpdateRollState(dt);
    }

    void Update()
    {
        // A move of more than 0.5 units in one frame is treated as a teleport; otherwise the
        // spring would swing the body toward the old spot.
        if (Vector3.Distance(lastPos, transform.position) > 0.5f)
        {
            // We shifted our root position. Stop wobbling.
            wobblePos = transform.position + Vector3.up;
        }

        lastPos = transform.position;

        wobbleSpring = new DampedSpring(Time.deltaTime, wobbleTime, wobbleBounce);
        wobbleSpring.Apply(
            transform.position + Vector3.up, ref wobblePos, ref wobbleVel);

        var wobbledLocal = transform.InverseTransformPoint(wobblePos);

        // The body leans toward the lagging wobble point above the root, which gives the upper
        // body its follow-through sway.
        var lookRotation = Quaternion.FromToRotation(Vector3.up, wobbledLocal);

        // Calculate the pose we should be in.
        var walkPose = CalcWalk();
        var rollPose = CalcRoll();
        var chargePose = CalcCharge();

        // LerpUnclamped lets spring overshoot push rollBlend past 0 or 1, which exaggerates the
        // pose instead of clamping it.
        var rollingPose = Blend(walkPose, rollPose, rollBlend.value);

        if (control)
        {
            // Blend in the stuff from charging up.
            rollingPose = Blend(rollingPose, chargePose, control.chargeAmount);
        }

        Apply(rollingPose);

        var rollRotation = Quaternion.Euler(rollAngle.value * Mathf.Rad2Deg, 0.0f, 0.0f);
        var pivot = new Vector3(0.0f, pivotHeight.value, 0.0f);
        // Rotates the root about a point pivotHeight above its origin rather than about the feet.
        // With pivotHeight 0 the offset is zero.
        var pivotOffset = pivot - (rollRotation * pivot);

        tfRoot.tf.localRotation = lookRotation * rollRotation;
        tfRoot.tf.localPosition = lookRotation * pivotOffset;
    }

    // Used to simplify code with less important bones in it.
    Pose Empty()
    {
        var empty = new Bone
        {
            x = 0,
            y = 0,
            z = 0,
            scale = 1
        };

        Pose pose;
        pose.lfoot = empty;
        pose.rfoot = empty;
        pose.lhand = empty;
        pose.rhand = empty;
        pose.hips = empty;
        pose.chest = empty;
        pose.head = empty;
        pose.carrying = empty;

        return pose;
    }

    Bone Blend(Bone a, Bone b, float t)
    {
        Bone result;
        result.x = Mathf.LerpUnclamped(a.x, b.x, t);
        result.y = Mathf.LerpUnclamped(a.y, b.y, t);
        result.z = Mathf.LerpUnclamped(a.z, b.z, t);
        result.scale = Mathf.LerpUnclamped(a.scale, b.scale, t);
        return result;
    }

    Pose Blend(Pose a, Pose b, float t)
    {
        Pose result;
        result.lfoot = Blend(a.lfoot, b.lfoot, t);
        result.rfoot = Blend(a.rfoot, b.rfoot, t);
        result.lhand = Blend(a.lhand, b.lhand, t);
        result.rhand = Blend(a.rhand, b.rhand, t);
        result.hips = Blend(a.hips, b.hips, t);
        result.chest = Blend(a.chest, b.chest, t);
        result.head = Blend(a.head, b.head, t);
        result.carrying = Blend(a.carrying, b.carrying, t);
        return result;
    }

    void Apply(Pose pose)
    {
        tfHandL.Set(pose.lhand);
        tfHandR.Set(pose.rhand);

        tfFootL.Set(pose.lfoot);
        tfFootR.Set(pose.rfoot);

        tfHead.Set(pose.head);

        tfHips.Set(pose.hips);
        tfChest.Set(pose.chest);

        // Find the carried item.
        Item carried = entity.carrying;
        if (carried)
        {
            tfCarrying.tf = carried.transform;
            // The carried item is snapped to its parent's origin every frame so only the pose
            // rotation places it.
            tfCarrying.tf.localPosition = Vector3.zero;
            tfCarrying.Set(pose.carrying);
        }
    }

    class Bind
    {
        public Transform tf;

        // Initial local rotation of tf.
        public Quaternion initialRotation;

        public void Set(Bone bone)
        {
            var rotation = Quaternion.Euler(bone.x, bone.y, bone.z);
            // Pose angles are offsets applied before the bone's rest rotation, so a Bone of all
            // zeros keeps the rig's rest pose.
            tf.localRotation = rotation * initialRotation;
        }
    }

    Bind Find(string name)
    {
        var bone = Utils.Find(transform, name);
        if (bone)
        {
            return new Bind { tf = bone, initialRotation = bone.localRotation };
        }
        else
        {
            Debug.LogError("Missing bone " + name + ".");
            // Returning null means Set on this bind throws later; the error log names which bone
            // was missing.
            return null;
        }
    }

    /// <summary>
    /// Also called from OnEnable, so the springs are configured at runtime and not only when the
    /// inspector changes.
    /// </summary>
    void OnValidate()
    {
        rollBlend.Configure(
            period: rollBlendInTime,
            bounce: rollBlendInBounce,
            p2: rollBlendOutTime,
            b2: rollBlendOutBounce);

        pivotHeight.Configure(
            period: rollBlendInTime,
            bounce: rollBlendInBounce);
        rollAngle.Configure(
            period: rollBlendInTime,
            bounce: rollBlendInBounce);
    }
}
