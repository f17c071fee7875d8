/*
 * Eases a float toward a goal through a damped spring, using separate springs for going in and
 * going out.
 */
using UnityEngine;

public struct SprungValue
{
    public float value;
    public float velocity;

    public float goal
    {
        set
        {
            // Each assignment advances the spring one fixed step, so the goal must be set once per
            // fixed update. Before Configure, the zeroed spring snaps the value straight to the
            // goal.
            springIn.Apply(value, ref this.value, ref velocity);
        }
    }

    public float goalOut
    {
        set
        {
            springOut.Apply(value, ref this.value, ref velocity);
        }
    }

    DampedSpring springIn, springOut;

    public void Integrate()
    {
        value += Time.fixedDeltaTime * velocity;
    }

    public void Configure(float period, float bounce, float p2 = -1.0f, float b2 = -1.0f)
    {
        // Allow springing out to take a different amount of time.
        if (p2 < 0) p2 = period;
        // Negative values fall back to the in-spring's settings.
        if (b2 < 0) b2 = bounce;

        springIn = new DampedSpring(Time.fixedDeltaTime, period, bounce);
        springOut = new DampedSpring(Time.fixedDeltaTime, p2, b2);
    }
}
