using UnityEngine;

public struct DampedSpring
{
    // Construct a spring by specifying a specific period and a
    // *proportional* bounciness. The result is that springs with
    // the same period will take the same amount of time to reach
    // their goal (oscillation amount is irrelevant).
    public DampedSpring(float dt, float period, float bounce)
    {
        // Damping is clamped below 1 so omega_d stays nonzero for the division below; period is
        // clamped away from zero.
        period = Mathf.Max(period, 0.01f);
        float damping = Mathf.Clamp(1.0f - bounce, 0.01f, 0.99f);

        float omega_0 = 2.0f * Mathf.PI / period; // angular frequency
        float omega = omega_0 * damping; // decay rate
        float omega_d = omega_0 * Mathf.Sqrt(1.0f - damping * damping);  // damped frequency

        float exp = Mathf.Exp(-omega * dt);
        float cos = Mathf.Cos(omega_d * dt);
        float sin = Mathf.Sin(omega_d * dt);

        float invOmega_d = 1.0f / omega_d;
        float es = exp * sin;
        float ec = exp * cos;

        // Position from position/velocity
        pp = ec + omega * es * invOmega_d;
        pv = es * invOmega_d;

        // Velocity from position/velocity
        vp = -es * omega_d - omega * (exp * omega * sin * invOmega_d);
        vv = ec - omega * es * invOmega_d;
    }

    public void Apply(float target, ref float pos, ref float vel)
    {
        float p = pos - target;
        float v = vel;
        pos = p * pp + v * pv + target;
        vel = p * vp + v * vv;
    }

    public void Apply(Vector3 target, ref Vector3 pos, ref Vector3 vel)
    {
        Vector3 p = pos - target;
        Vector3 v = vel;
        pos = p * pp + v * pv + target;
        vel = p * vp + v * vv;
    }

    // Solution for positions by position and velocity.
    float pp;

    float pv;

    // Solution for velocity by position and velocity.
    float vp;

    float vv;
}
